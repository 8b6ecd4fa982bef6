/*
 * MEF-exported provider that gives every XML text buffer a completion source, ordered after the
 * default providers. It passes itself so each CompletionSource can reach the imported navigator
 * service for word extents.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Operations;

namespace BrariTro.Intellisense.Model
{
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("XML")]
    [Order(After = "default")]
    [Name("XML Intellisense Extension")]
    internal sealed class CompletionSourceProvider : ICompletionSourceProvider
    {
        /// <summary>
        /// Filled by MEF composition; CompletionSource.GetTextExtent uses it to find the word at
        /// the caret.
        /// </summary>
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService { get; private set; }
        internal IVsTextManager2 GlobalServiceProvider { get; private set; }

#pragma warning disable CS8613 // Nullability of reference types in return type doesn't match implicitly implemented member.
        /// <summary>
        /// Creates a fresh source on each call, so no instance is shared between buffers.
        /// </summary>
        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
#pragma warning restore CS8613 // Nullability of reference types in return type doesn't match implicitly implemented member.
        {
            return new CompletionSource(this, textBuffer);
        }
    }
}

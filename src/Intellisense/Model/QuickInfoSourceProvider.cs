/*
 * MEF-exported provider that creates a new QuickInfoSource for each XML text buffer, ordered after
 * the default sources. Both imported services are filled by composition, and each QuickInfoSource
 * keeps a reference to this provider.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Shell;

namespace BrariTro.Intellisense.Model
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [Name("ToolTip QuickInfo Source")]
    [Order(After = "default")]
    [ContentType("XML")]
    internal class QuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService { get; set; }

        [Import]
        internal ITextBufferFactoryService TextBufferFactoryService { get; set; }

        /// <summary>
        /// Called by the editor per buffer; nothing is cached.
        /// </summary>
        public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return new QuickInfoSource(this, textBuffer);
        }
    }
}

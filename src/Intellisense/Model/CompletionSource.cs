/*
 * Supplies completion lists for XML buffers. On each session it reads the context and relevant
 * text just before the caret, asks the shared EntityParser for completions and, if any come back,
 * works out the span a chosen entry replaces. The parse result is kept in a field because the span
 * calculation reads its ReplacePartLength, so completions must be computed before the span.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using BrariTro.Common;

namespace BrariTro.Intellisense.Model
{
    internal sealed class CompletionSource : ICompletionSource
    {
        private readonly CompletionSourceProvider m_sourceProvider;
        private readonly ITextBuffer m_textBuffer;
        private CompletionParseResults m_completionList;
        private bool m_isDisposed;
        /// <summary>
        /// The EntityParser.Instance object, which QuickInfoSource uses too.
        /// </summary>
        private EntityParser m_schemaParser;

        public CompletionSource(CompletionSourceProvider sourceProvider, ITextBuffer textBuffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            m_sourceProvider = sourceProvider;
            m_textBuffer = textBuffer;
            m_schemaParser = EntityParser.Instance;
        }

        /// <summary>
        /// Adds nothing when the parser returns null or an empty list, so this source then
        /// contributes no tab.
        /// </summary>
        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            m_completionList = GetCompletionSet(session);

            if (m_completionList != null && m_completionList.Completions.Any())
            {
                // Must run after m_completionList is set above, because GetSnapshotSpan reads its
                // ReplacePartLength.
                var spans = FindTokenAtPosition(session.GetTriggerPoint(m_textBuffer), session);
                completionSets.Add(
                    new CompletionSet(
                        "DynamicSchema",    //the non-localized title of the tab
                        "DynamicSchema",    //the display title of the tab
                        spans,              //the text extent to be replaced by a selected completion
                        m_completionList.Completions,   //the completions to be included in the completion set
                        null));             //the builders to be included in the completion set
            }
        }

        private CompletionParseResults GetCompletionSet(ICompletionSession session)
        {
            var snapshot = m_textBuffer.CurrentSnapshot;
            var currentPoint = session.TextView.Caret.Position.BufferPosition;

            // Steps back one character so the parser sees the character just typed rather than the
            // spot after it; caret 10 becomes 9, and position 0 stays 0.
            if (currentPoint > 0)
                currentPoint -= 1;

            var currentContext = ParserUtils.GetCurrentContext(snapshot, currentPoint);
            var relevantText = ParserUtils.FindRelevantText(snapshot, currentPoint, true);

            return m_schemaParser.GetCompletionSetForActiveEntity(relevantText, currentContext);
        }

        /// <summary>
        /// Works from the caret position, not from the point argument, and applies the same
        /// one-character step back as GetCompletionSet.
        /// </summary>
        private ITrackingSpan FindTokenAtPosition(ITrackingPoint point, ICompletionSession session)
        {
            var currentPoint = session.TextView.Caret.Position.BufferPosition;
            if (currentPoint > 0)
                currentPoint -= 1;

            var extent = GetTextExtent(currentPoint);

            // EdgeInclusive lets the span grow as the user keeps typing at either edge, so the
            // replaced range follows the typed word.
            return currentPoint.Snapshot.CreateTrackingSpan(extent.Span, SpanTrackingMode.EdgeInclusive);
        }

        /// <summary>
        /// Uses the navigator's word at the position unless that word contains the separation
        /// character or is a lone space or quote. In those cases GetSnapshotSpan rebuilds the span,
        /// and it is marked significant.
        /// </summary>
        private Microsoft.VisualStudio.Text.Operations.TextExtent GetTextExtent(SnapshotPoint currentPoint)
        {
            var extent = m_sourceProvider.NavigatorService
                .GetTextStructureNavigator(m_textBuffer).GetExtentOfWord(currentPoint);
            var text = extent.Span.GetText();
            if (
                text.Contains(ParserUtils.RelevantTextSubEntrySeparationCharacter) || 
                text.Equals(" ") || 
                text.Equals("\"")
            )
            {
                var span = GetSnapshotSpan(extent.Span);
                return new Microsoft.VisualStudio.Text.Operations.TextExtent(span, true);
            }
            else
            {
                return extent;
            }
        }

        private SnapshotSpan GetSnapshotSpan(SnapshotSpan span)
        {
            var text = span.GetText();
            // endOffset is the length of the first dot match; the lazy \w*? matches nothing, so it
            // is 1 when the text has a dot and 0 otherwise.
            var endOffset = System.Text.RegularExpressions.Regex.Match(text, @"\.(?:\w*?)").Value.Length;
            // A lone space or quote counts as one character, so the span ends just after it.
            if (" ".Equals(text) || "\"".Equals(text))
                endOffset = 1;

            // Reaches back ReplacePartLength characters from the word start. Example: start 40,
            // ReplacePartLength 5, endOffset 1 gives span 35..41.
            return new SnapshotSpan(span.Start - m_completionList.ReplacePartLength, span.Start + endOffset);
        }

        public void Dispose()
        {
            if (!m_isDisposed)
            {
                System.GC.SuppressFinalize(this);
                m_isDisposed = true;
            }
        }
    }
}

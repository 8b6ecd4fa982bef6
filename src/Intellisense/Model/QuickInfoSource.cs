/*
 * Produces hover tooltips for XML buffers. It finds the hovered position, skips positions where
 * ParserUtils reports no completion type, and otherwise asks the shared EntityParser for a tooltip
 * built from the context and relevant text there. The result's length decides the span the tooltip
 * is attached to.
 */
using BrariTro.Common;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrariTro.Intellisense.Model
{
    internal class QuickInfoSource : IAsyncQuickInfoSource
    {
        private readonly QuickInfoSourceProvider m_provider;
        private readonly ITextBuffer m_subjectBuffer;
        private bool m_isDisposed;
        private EntityParser m_parser;

        public QuickInfoSource(QuickInfoSourceProvider provider, ITextBuffer subjectBuffer)
        {
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            m_provider = provider;
            m_subjectBuffer = subjectBuffer;
            m_parser = EntityParser.Instance;
        }

        public Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            var snapshot = m_subjectBuffer.CurrentSnapshot;
            var triggerPoint = session.GetTriggerPoint(snapshot);
            // A session with no trigger point in this snapshot gets no tooltip.
            if (triggerPoint == null)
            {
                return Task.FromResult<QuickInfoItem>(null);
            }
            var position = triggerPoint.Value.Position;
            var completionType = ParserUtils.GetCompletionType(snapshot, position);
            // Positions outside any completion context get no tooltip.
            if (completionType != CompletionType.None)
            {
                var quickInfo = CreateQuickInfoItem(session, snapshot, position);
                // Both the result and its content must be present; otherwise no tooltip is shown.
                if (quickInfo != null && quickInfo.QuickInfo != null)
                {
                    // The span ends at the hovered position and reaches back QuickInfoPartLength
                    // characters, so position 120 with length 7 gives 113 to 120.
                    return Task.FromResult(new QuickInfoItem(m_subjectBuffer.CurrentSnapshot.CreateTrackingSpan(position - quickInfo.QuickInfoPartLength, quickInfo.QuickInfoPartLength, SpanTrackingMode.EdgeInclusive), quickInfo.QuickInfo));
                }
            }
            return Task.FromResult<QuickInfoItem>(null);
        }

        public void Dispose()
        {
            if (!m_isDisposed)
            {
                System.GC.SuppressFinalize(this);
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Unlike the completion path, this uses the position as given without stepping back one
        /// character, and it passes false to FindRelevantText.
        /// </summary>
        private QuickInfoParseResult CreateQuickInfoItem(IAsyncQuickInfoSession session, ITextSnapshot currentSnapshot, int bufferPosition)
        {
            var currentContext = ParserUtils.GetCurrentContext(currentSnapshot, bufferPosition);
            var relevantText = ParserUtils.FindRelevantText(currentSnapshot, bufferPosition, false);

            return m_parser.GetQuickInfoSuggestions(relevantText, currentContext);
        }
    }
}

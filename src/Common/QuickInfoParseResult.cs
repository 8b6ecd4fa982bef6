/*
 * Tooltip content plus the length of the text it covers, ending at the hovered position.
 */
using Microsoft.VisualStudio.Language.Intellisense;

namespace BrariTro.Common
{
    public class QuickInfoParseResult
    {
        public int QuickInfoPartLength { get; set; }

        public object QuickInfo { get; set; }
    }
}

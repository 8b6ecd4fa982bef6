using Microsoft.VisualStudio.Language.Intellisense;
using System.Collections.Generic;

namespace BrariTro.Common
{
    public class CompletionParseResults
    {
        // die Laenge des Texts der durch den ausgewaehlten Intellisense-Text ersetzt wird
        public int ReplacePartLength { get; set; }

        public List<Completion> Completions { get; set; }
    }
}

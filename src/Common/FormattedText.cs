/*
 * Named text template bound to an entity type and a feature; the static helper picks one by name
 * from any sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrariTro.Common
{
    public class FormattedText
    {
        public string Name { get; private set; }

        public string FeatureName { get; set; }

        public string EntityType { get; private set; }

        public string Text { get; private set; }

        public FileData DefinitionFile { get; set; }

        public FormattedText(string name, string entityType, string text)
        {
            Name = name;
            EntityType = entityType;
            Text = text;
        }

        /// <summary>
        /// Returns the first entry whose Name equals input exactly, or null when none matches or
        /// the sequence is empty.
        /// </summary>
        public static FormattedText GetFormattedTextOrNull(IEnumerable<FormattedText> formattedTexts, string input) 
        { 
            return formattedTexts.Where(f => f.Name == input).FirstOrDefault();
        }
    }
}

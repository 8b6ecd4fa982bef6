/*
 * Holds the parsed schema elements (features, entities, enumerations, formatted texts, views) in
 * string-keyed dictionaries and answers lookups over them. The feature-name and file-path queries
 * scan the dictionary values with exact, case-sensitive string comparison, while the feature
 * lookup goes by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrariTro.Common
{

    public class CompletionData
    {
        public Dictionary<string, Feature> Features { get; set; } = new Dictionary<string, Feature>();

        public Dictionary<string, Entity> Entities { get; set; } = new Dictionary<string, Entity>();

        public Dictionary<string, Enumeration> Enumerations { get; set; } = new Dictionary<string, Enumeration>();

        public Dictionary<string, FormattedText> FormattedTexts { get; set; } = new Dictionary<string, FormattedText>();

        public Dictionary<string, View> Views { get; set; } = new Dictionary<string, View>();

        /// <summary>
        /// Returns a new list, which is empty when no enumeration has this exact feature name; the
        /// two methods below behave the same way.
        /// </summary>
        public List<Enumeration> GetEnumerationsByFeatureName(string featureName)
        {
            return Enumerations.Values.Where(e => e.FeatureName == featureName).ToList();
        }

        public List<FormattedText> GetFormattedTextsByFeatureName(string featureName)
        {
            return FormattedTexts.Values.Where(f => f.FeatureName == featureName).ToList();
        }

        public List<View> GetViewsByFeatureName(string featureName)
        {
            return Views.Values.Where(v => v.FeatureName == featureName).ToList();
        }

        /// <summary>
        /// Returns the first view whose definition file path equals the argument, or null when none
        /// does.
        /// </summary>
        public View GetViewByFilePath(string path)
        {
            return Views.Values.Where(v => v.DefinitionFile.FilePath == path).FirstOrDefault();
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Feature GetFeatureByName(string name)
        {
            if (Features.ContainsKey(name))
                return Features[name];
            return null;
        }
    }
}

/*
 * Feature with a display name, a defining file and a parent given either by name or by object.
 */
namespace BrariTro.Common
{
    public class Feature
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public FileData DefinitionFile { get; set; }
        public string TextTemplateTarget { get; set; }

        public string ParentFeatureName { get; set; }

        public Feature ParentFeature { get; set; }

        public Feature(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Sets only the parent object, so ParentFeatureName stays null.
        /// </summary>
        public Feature(string name, Feature parentFeature)
        {
            Name = name;
            ParentFeature = parentFeature;
        }
    }
}

/*
 * One member of an entity, tagged with its kind (property, sub-entity, validator, order option,
 * filter and so on), its declared type, defining file, extension and feature. The static check
 * tells whether a type name belongs to any entity in a given sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrariTro.Common
{
    public class Property
    {
        public PropertyType PropertyType { get; set; }
        public string ElementType { get; private set; }
        public string Name { get; private set; }
        public string Type { get; private set; }
        public FileData DefinitionFile { get; set; }
        public bool IsEntity { get; set; }
        public string ExtensionName { get; set; }
        public string FeatureName { get; set; }

        public Property(string elementType, string name, string type, FileData file, PropertyType propertyType, string extensionName, string featureName)
        {
            ElementType = elementType;
            Name = name;
            Type = type;
            DefinitionFile = file;
            PropertyType = propertyType;
            ExtensionName = extensionName;
            FeatureName = featureName;
        }

        /// <summary>
        /// True when any entity's name equals type exactly; false for an empty sequence.
        /// </summary>
        public static bool IsEntityProperty(IEnumerable<Entity> entities, string type)
        {
            return entities.Any(e => e.Name == type);
        }

        /// <summary>
        /// Reads DefinitionFile.Name, so DefinitionFile must be set before this is called.
        /// </summary>
        public DescriptionInfo GetPropertyDescriptionInfo()
        {
            return new DescriptionInfo(ElementType, Name, DefinitionFile.Name, PropertyType.ToString(), Type);
        }
    }
}

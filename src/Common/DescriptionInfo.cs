/*
 * Plain record of the strings that describe one element. Property.GetPropertyDescriptionInfo fills
 * it with the file's short name in DefinitionFile, the enum name in PropertyType and the
 * property's type name in EntityType.
 */
namespace BrariTro.Common
{
    public class DescriptionInfo
    {
        public string ElementType { get; set; }
        public string Name { get; set; }
        public string DefinitionFile { get; set; }
        public string PropertyType { get; set; }
        public string EntityType { get; set; }

        public DescriptionInfo(string elementType, string name, string definitionFile, string propertyType, string entityType)
        {
            ElementType = elementType;
            Name = name;
            DefinitionFile = definitionFile;
            PropertyType = propertyType;
            EntityType = entityType;
        }
    }
}

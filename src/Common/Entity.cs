/*
 * Models a named entity with its properties, files and view files, and resolves a member name to
 * its properties. The lookups match names exactly and filter by PropertyType, so one name can
 * yield several entries when it is declared as different kinds.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrariTro.Common
{
    public class Entity
    {
        public string Name { get; private set; }

        public string BasedOn { get; set; }

        public FileData EntityFile { get; set; }

        public List<FileData> DefinitionFiles { get; private set; } = new List<FileData>();

        public List<string> ViewFiles { get; private set; } = new List<string>();

        public List<Property> Properties { get; private set; } = new List<Property>();

        /// <summary>
        /// The passed list is stored by reference, not copied, so later changes the caller makes to
        /// it show up here.
        /// </summary>
        public Entity(string name, List<Property> properties)
        {
            Name = name;
            Properties = properties;
        }

        public Entity(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Leaves Name null; only the property list is set.
        /// </summary>
        public Entity(List<Property> properties)
        {
            Properties = properties;
        }

        public Property GetPropertyOrNull(string property, PropertyType type)
        {
            return GetPropertyOrNull(property, new List<PropertyType>() { type });
        }

        /// <summary>
        /// Returns the first property whose name matches exactly and whose kind is in the list, or
        /// null when none does.
        /// </summary>
        public Property GetPropertyOrNull(string property, List<PropertyType> types)
        {
            return Properties.Where(x => x.Name == property && types.Contains(x.PropertyType)).FirstOrDefault();
        }

        /// <summary>
        /// Looks the name up once per kind in the fixed order Property, SubEntity, Validator,
        /// OrderOption, Filter. The result has at most five entries in that order and is empty when
        /// nothing matches.
        /// </summary>
        public List<DescriptionInfo> GetEntityDataOrNull(string data)
        {
            List<DescriptionInfo> descriptionInfo = new List<DescriptionInfo>();
            var property = GetPropertyOrNull(data, PropertyType.Property);
            var subentity = GetPropertyOrNull(data, PropertyType.SubEntity);
            var validator = GetPropertyOrNull(data, PropertyType.Validator);
            var order = GetPropertyOrNull(data, PropertyType.OrderOption);
            var filter = GetPropertyOrNull(data, PropertyType.Filter);

            if (property != null)
                descriptionInfo.Add(property.GetPropertyDescriptionInfo());
            if (subentity != null)
                descriptionInfo.Add(subentity.GetPropertyDescriptionInfo());
            if (validator != null)
                descriptionInfo.Add(validator.GetPropertyDescriptionInfo());
            if (order != null)
                descriptionInfo.Add(order.GetPropertyDescriptionInfo());
            if (filter != null)
                descriptionInfo.Add(filter.GetPropertyDescriptionInfo());

            if (descriptionInfo == null)
                return null;

            return descriptionInfo;
        }
    }
}

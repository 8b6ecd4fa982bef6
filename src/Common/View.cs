/*
 * View definition linked to a feature, an entity, a parent view and a ViewType.
 */
namespace BrariTro.Common
{
    public class View
    {
        public string Name { get; private set; }

        public string FeatureName { get; set; }

        public string ParentView { get; set; }

        public string EntityName { get; set; }

        public ViewType ViewType { get; set; }

        public FileData DefinitionFile { get; set; }

        public View(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Removes every occurrence of "Card", "Register" and "View", case-sensitively and anywhere
        /// in the name: "CustomerCardView" gives "Customer".
        /// </summary>
        public string GetPseudoEntityName()
        {
            return Name.Replace("Card", "").Replace("Register", "").Replace("View", "");
        }
    }
}

/*
 * Named enumeration tied to a feature by name and to the file that defines it.
 */
namespace BrariTro.Common
{
    public class Enumeration
    {
        public string Name { get; private set; }

        public string FeatureName { get; set; }

        public FileData DefinitionFile { get; set; }

        public Enumeration(string name)
        {
            Name = name;
        }
    }
}

/*
 * Pairs one defining file with its own CompletionData, created empty for each instance.
 */
namespace BrariTro.Common
{
    public class FileBase
    {
        public FileData DefinitionFile { get; set; }
        public CompletionData CompletionData { get; set; } = new CompletionData();

        public FileBase(FileData file)
        {
            DefinitionFile = file;
        }
    }
}

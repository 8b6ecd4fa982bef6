/*
 * Location of a definition: its path, short name and an optional line and column, which stay 0
 * when the one-argument constructor is used.
 */
using System.Linq;

namespace BrariTro.Common
{
    public class FileData
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
        public int LineNumber { get; set; }
        public int LinePosition { get; set; }

        public FileData(string filePath)
        {
            FilePath = filePath;
            Name = GetFileName(filePath);
        }

        public FileData(string filePath, int lineNumber, int linePosition) 
        { 
            FilePath = filePath;
            Name = GetFileName(filePath);
            LineNumber = lineNumber;
            LinePosition = linePosition;
        }

        public static string GetFileName(string path)
        {
            return ParserUtils.GetFileName(path);
        }

        /// <summary>
        /// Keeps ParserUtils.GetFileName's result up to its first dot, so a result of
        /// "Order.entity.xml" gives "Order".
        /// </summary>
        public static string GetName(string path)
        {
            return ParserUtils.GetFileName(path).Split('.').First();
        }

        /// <summary>
        /// Acts only when oldPath equals the stored path exactly (ordinal, case-sensitive), then
        /// recomputes Name from the new path.
        /// </summary>
        public void UpdateFileData(string oldPath, string newPath)
        {
            if (oldPath == FilePath)
            {
                FilePath = newPath;
                Name = GetFileName(newPath);
            }
        }
    }
}

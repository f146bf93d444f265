using System.IO;
using System.Linq;
using LorbeLia.Utils;

namespace LorbeLia.Entities
{
    /// <summary>
    /// A file chosen for import: its path, its extension in lower case with the dot, and whether it
    /// exists with a type that the open panel offers.
    /// </summary>
    public class FileToLoadInfo
    {
        public string FilePath { get; private set; }
        public string Extension { get; private set; }
        public bool CouldBeLoad => File.Exists(FilePath) && FileDialogs.allowedExtensions.Contains(Extension.TrimStart('.'));

        public FileToLoadInfo(string aPath)
        {
            FilePath = aPath;
            Extension = Path.GetExtension(aPath).ToLowerInvariant();
        }
    }
}

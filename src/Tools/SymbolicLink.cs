using System.IO;

namespace MELDEMEX.Tools
{
    /// <summary>
    /// Tells whether a path is a symbolic link, so folder deletes never follow one.
    /// </summary>
    static class SymbolicLink
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path) && (new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }

    /// <summary>
    /// Tells whether a folder is a junction point; junctions are reparse points like links.
    /// </summary>
    static class JunctionPoint
    {
        public static bool Exists(string path)
        {
            return SymbolicLink.Exists(path);
        }
    }
}

using System;
using System.IO;

namespace Obvolio.Utils
{
    /// <summary>
    /// Relative paths stored in songs, racks, set lists and recording sets, so that a folder of
    /// files can be moved as a whole. Paths in or below the folder start with "./", others go up
    /// with "../". A path on another root (drive) cannot be made relative and stays absolute.
    /// </summary>
    public static class RelativePath
    {
        /// <summary>
        /// The path of target relative to the folder that holds relativeToFile (the file being
        /// saved). Gives target unchanged when either is missing.
        /// </summary>
        public static string FindToFile(string relativeToFile, string target)
        {
            if (string.IsNullOrEmpty(relativeToFile))
                return target;
            return FindToFolder(Path.GetDirectoryName(Path.GetFullPath(relativeToFile)), target);
        }

        /// <summary>
        /// The path of target relative to folder
        /// </summary>
        public static string FindToFolder(string folder, string target)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(target) || !Path.IsPathRooted(target))
                return target;

            var fullFolder = Path.GetFullPath(folder);
            var fullTarget = Path.GetFullPath(target);
            if (!string.Equals(Path.GetPathRoot(fullFolder), Path.GetPathRoot(fullTarget), StringComparison.OrdinalIgnoreCase))
                return target;

            var rel = Path.GetRelativePath(fullFolder, fullTarget);
            if (Path.IsPathRooted(rel))
                return target;

            if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar))
                return rel;
            if (rel == ".")
                return "." + Path.DirectorySeparatorChar;
            return "." + Path.DirectorySeparatorChar + rel;
        }

        /// <summary>
        /// The absolute path of a path stored relative to the folder that holds relativeToFile.
        /// Separators of either kind are accepted, so files saved on another platform resolve.
        /// </summary>
        public static string ResolveFromFile(string relativeToFile, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return relativePath;

            if (Path.DirectorySeparatorChar == '/')
                relativePath = relativePath.Replace('\\', '/');

            if (Path.IsPathRooted(relativePath) || string.IsNullOrEmpty(relativeToFile))
                return relativePath;

            var folder = Path.GetDirectoryName(Path.GetFullPath(relativeToFile));
            return Path.GetFullPath(Path.Combine(folder, relativePath));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvolio.Utils
{
    /// <summary>
    /// File system queries that never throw: a folder that is missing, unreadable or not allowed
    /// reads as absent or empty.
    /// </summary>
    public static class SafeFileSystem
    {
        public static bool FileExists(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DirectoryExists(string path)
        {
            try
            {
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The files of path (not its subfolders) matching pattern.
        /// </summary>
        public static IEnumerable<string> EnumerateFiles(string path, string pattern)
        {
            try
            {
                return Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly).ToList();
            }
            catch (Exception)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// The folders of path (not their subfolders) matching pattern.
        /// </summary>
        public static IEnumerable<string> EnumerateDirectories(string path, string pattern)
        {
            try
            {
                return Directory.EnumerateDirectories(path, pattern, SearchOption.TopDirectoryOnly).ToList();
            }
            catch (Exception)
            {
                return Enumerable.Empty<string>();
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;


namespace Ease
{
	/// <summary>
	/// An interface to an abstraction for file access
	/// </summary>
	public interface IFileSystemProvider
	{
		/// <summary>
		/// Check if a path is a file in this file system
		/// </summary>
		/// <param name="path">The path to check</param>
		/// <returns></returns>
		bool IsFile(string path);

		/// <summary>
		/// Check if a path is a directory in this file system
		/// </summary>
		/// <param name="path">The path to check</param>
		/// <returns></returns>
		bool IsDirectory(string path);

		/// <summary>
		/// Get the last modified time of an item in this file system
		/// </summary>
		/// <param name="path">Path to check</param>
		/// <returns></returns>
		DateTime GetFileTime(string path);

		/// <summary>
		/// Open an existing file in this file system
		/// </summary>
		/// <param name="path">The path and name of the file</param>
		/// <returns></returns>
		Stream OpenFile(string path);
	}


	/// <summary>
	/// An implementation of IFileSystemProvider to serve files from a Zip File
	/// </summary>
	public class ZipFileSystemProvider : IFileSystemProvider
	{
		/// <summary>
		/// The name of the zip file
		/// </summary>
		private string _zipFileName;

		/// <summary>
		/// The opened zip archive
		/// </summary>
		private ZipArchive _zipFile;

		/// <summary>
		/// A cache of all the directory names in the zip file
		/// </summary>
		private HashSet<string> _directoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A dictionary of all the file entries in the zip file
		/// </summary>
		private Dictionary<string, ZipArchiveEntry> _files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Construct a ZipFileSystemProvider object to serve files from a zip file
		/// </summary>
		/// <param name="zipFileName">The name of the zip file</param>
		public ZipFileSystemProvider(string zipFileName)
		{
			// Save the file name
			_zipFileName = zipFileName;

			// Open it
			_zipFile = ZipFile.OpenRead(zipFileName);

			// Add root folder
			_directoryNames.Add($"{Path.DirectorySeparatorChar}");

			// Build lookup tables
			foreach (var i in _zipFile.Entries)
			{
				// Store file entry
				var fileName = i.FullName.Replace('/', Path.DirectorySeparatorChar);
				// Add throws ArgumentException if two entries differ only in case, because lookups
				// ignore case.
				if (!fileName.EndsWith(Path.DirectorySeparatorChar))
					_files.Add(fileName, i);

                // Extract and add folder names
                var folderNames = fileName.Split(Path.DirectorySeparatorChar);
				// Every directory level is recorded with leading and trailing separators. For
				// "a/b/c.txt" on Unix, "/a/" and "/a/b/" are added.
				if (folderNames.Length > 1)
				{
					string temp= $"{Path.DirectorySeparatorChar}";
					for (int j = 0; j < folderNames.Length - 1; j++)
					{
						temp = Path.Combine(temp, folderNames[j]);
						_directoryNames.Add($"{temp}{Path.DirectorySeparatorChar}");
					}
				}
			}
		}

		/// <summary>
		/// Locate the underlying ZipArchiveEntry object for a path
		/// </summary>
		/// <param name="path">The path to locate</param>
		/// <returns></returns>
		ZipArchiveEntry FindFile(string path)
		{
			if (_files.TryGetValue(path, out var file))
				return file;
			return null;
		}

		/// <summary>
		/// Get the last write time for a file in the archive
		/// </summary>
		/// <param name="path">The name and path of the file</param>
		/// <returns>The last write time</returns>
		public DateTime GetFileTime(string path)
		{
			lock (_zipFile)
			{
				// Throws NullReferenceException for an unknown path; check with IsFile first.
				return FindFile(path).LastWriteTime.DateTime;
			}
		}

		/// <summary>
		/// Check if the specified path is an existing folder within the zip file
		/// </summary>
		/// <param name="path">The path to check</param>
		/// <returns>True if path exists, false otherwise</returns>
		public bool IsDirectory(string path)
		{
			// The lock guards the shared ZipArchive, which does not allow concurrent access.
			lock (_zipFile)
			{
				// Ensure starts with and ends with directory separator
				var dirSep = $"{Path.DirectorySeparatorChar}";
				if (!path.StartsWith(dirSep))
					path = dirSep + path;
				if (!path.EndsWith(dirSep))
					path = path + dirSep;

				// Retrieve from dictionary
				return _directoryNames.Contains(path);
			}
		}


		/// <summary>
		/// Check if a file exists in the zip file
		/// </summary>
		/// <param name="path">The name of the file</param>
		/// <returns>True if path exists, false otherwise</returns>
		public bool IsFile(string path)
		{
			lock (_zipFile)
			{
				return FindFile(path)!=null;
			}
		}


		/// <summary>
		/// Open an existing file in for reading
		/// </summary>
		/// <param name="path">The name of the file</param>
		/// <returns>A read-only stream for reading the file or null if not found</returns>
		public Stream OpenFile(string path)
		{
			lock (_zipFile)
			{
				var file = FindFile(path);
				if (file != null)
				{
					// Copy it to memory.... ZipArchiveEntry does not appear to support seeking which is needed for sending correct ContentLength in HttpListenerResponse.
					MemoryStream ms = new MemoryStream((int)file.Length);
					using (var source = file.Open())
					{
						source.CopyTo(ms);
					}

					// Reset position of memory stream ready for copying
					ms.Position = 0;

					// Return it
					return ms;
				}
				return null;
			}
		}
	}
}

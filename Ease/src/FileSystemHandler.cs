using System;
using System.IO;
using System.Threading.Tasks;

namespace Ease
{
	/// <summary>
	/// Maps request paths onto files under one root folder and refuses any path that resolves
	/// outside it.
	/// </summary>
	public class FileSystemProvider : IFileSystemProvider
	{
		string _sourceFolder;
		public FileSystemProvider(string sourceFolder)
		{
			_sourceFolder = sourceFolder;
		}

        public string SourceFolder
        {
            get => _sourceFolder;
        }

		public virtual bool IsFile(string path)
        {
			var fullPath = MapPath(path);
			// A null path means the request escaped the root, which is reported as not a file
			// rather than as an error.
			return fullPath != null && File.Exists(fullPath);
        }

		public virtual bool IsDirectory(string path)
        {
			var fullPath = MapPath(path);
			return fullPath != null && System.IO.Directory.Exists(fullPath);
        		}
		public virtual Stream OpenFile(string path)
        {
			var fullPath = MapPath(path);
			// Paths outside the root are reported as missing, so callers cannot tell them apart
			// from absent files.
			if (fullPath == null)
				throw new FileNotFoundException("File not found", path);
			return File.OpenRead(fullPath);
        }
		public virtual DateTime GetFileTime(string path)
        {
			var fullPath = MapPath(path);
			if (fullPath == null)
				throw new FileNotFoundException("File not found", path);
			return File.GetLastWriteTime(fullPath);
        }

		// Map a relative path to a full path within the source folder, or null if it lies outside
		string MapPath(string path)
		{
			// An empty or null folder means the current working directory.
			var root = Path.GetFullPath(string.IsNullOrEmpty(_sourceFolder) ? "." : _sourceFolder);
			// GetFullPath collapses ".." segments, so a path like "../x" resolves above the root
			// and fails the prefix test below.
			var fullPath = Path.GetFullPath(Path.Combine(root, path));
			// Adding the separator keeps a sibling such as "/srv/site2" from passing as inside
			// "/srv/site".
			var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
			// Ordinal comparison is case-sensitive, so on case-insensitive file systems a
			// differently cased spelling of the root is rejected.
			if (string.Equals(fullPath, root, StringComparison.Ordinal) ||
				fullPath.StartsWith(rootPrefix, StringComparison.Ordinal))
				return fullPath;
			return null;
		}
	}

    /// <summary>
    /// FileSystemHandler provides a handler for serving content from the file system
    /// </summary>
    public class FileSystemHandler : IHttpRouterRequestHandler
    {
        IFileSystemProvider _provider;

        /// <summary>
        /// Create a new FileSystemHandler
        /// </summary>
        /// <param name="sourceFolder">The root folder of the files to be served</param> 
        public FileSystemHandler(string sourceFolder)
        {
			_provider = new FileSystemProvider(sourceFolder);
        }

        /// <summary>
        /// Create a new FileSystemHandler
        /// </summary>
        /// <param name="provider">The provider of the files to be served</param> 
        public FileSystemHandler(IFileSystemProvider provider)
        {
			_provider = provider;
        }

		/// <summary>
		/// An array of default file names.
		/// 
		/// If the URI maps to a folder, the handler will search for each of these filenames in the folder
		/// and serve the first one
		/// </summary>
        public string[] DefaultFileNames = { "index.html"};

 		/// <summary>
		/// An array of default file extensions.
		/// 
		/// If the URI specifies a partial filename (eg: it has no extension) the handler will search
		/// for each of these file extensions and serve the first one.
		/// </summary>
		public string[] DefaultExtensions = new string[] { ".html" };
        

        /// <summary>
        /// Process the request
        /// </summary>
        /// <param name="ctx">The request context</param>
        /// <remarks>Implements IHttpRouterRequestHandler</remarks>
        public async Task ProcessRequest(RouterContext ctx)
        {
            // Only interested in GET requests
            if (string.Compare("GET", ctx.Request.HttpMethod, true)!=0)
                return;

            // Resolve the path to a file
            var path = ResolvePath(ctx);
            // Returning without closing leaves the context open so later handlers in the router
            // can still answer.
            if (path == null)
            {
                // Not found, let it fall through
                return;
            }

            // Send it
            using var fs = _provider.OpenFile(path);
            await ctx.SendStreamAsync(fs, _provider.GetFileTime(path), MimeMapping.GetMimeMapping(path));
        }

        // Resolve a URI
        string ResolvePath(RouterContext ctx)
        {
            // Get the file path
            string path = ctx.Url;
            // The leading slash is removed so Path.Combine treats the URL as relative to the root
            // instead of as an absolute path.
            if (path.StartsWith("/"))
                path = path.Substring(1);

            // Convert any '/' to '\'
            if (Path.DirectorySeparatorChar != '/')
                path = path.Replace('/', Path.DirectorySeparatorChar);

            // Does a file exist with this name?
            if (_provider.IsFile(path))
            {
                // An exact file match wins over directory defaults and extension guessing.
                return path;
            }

			// Is it a directory?
			if (_provider.IsDirectory(path))
			{
				// Redirect to include a folder
				if (!ctx.OriginalUrl.EndsWith("/"))
				{
					// The trailing slash makes relative links in the default page resolve inside
					// the folder; null stops this handler after the redirect.
					ctx.Redirect(ctx.OriginalUrl + "/", true);
					return null;
				}

                // Search of default filenames
                foreach (var d in DefaultFileNames)
                {
                    // Does this one exist?
                    var filename = Path.Combine(path, d);
                    if (!_provider.IsFile(filename))
                        continue;

                    // Yes
                    return filename;
                }
            }
			else
			{
                // If no extension, try the default extensions
                if (String.IsNullOrEmpty(Path.GetExtension(path)))
                {
                    // The first extension in array order that exists is served, e.g. "about"
                    // becomes "about.html".
                    foreach (var d in DefaultExtensions)
                    {
                        if (_provider.IsFile(path + d))
                        {
                            return path + d;
                        }
                    }
                }
            }

            // Not found
            return null;
        }

    }
}

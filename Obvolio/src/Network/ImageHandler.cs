using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ease;
using System.Web;
using Topten.GuiKit;

namespace Obvolio.Network
{
    public class ImageHandler : IHttpRouterRequestHandler
    {
        // We can't just get the image by path & filename as it would allow
        // anyone to access any image on the system so we keep a map between a
        // random GUID and the file on disk
        static Dictionary<Guid, string> _imageUrlMap = new Dictionary<Guid, string>();
        /// <summary>
        /// This is the reverse map, so the same file always gets the same id. It is read and
        /// written under the lock on _imageUrlMap.
        /// </summary>
        static Dictionary<string, Guid> _imageFileMap = new Dictionary<string, Guid>();

        public async Task ProcessRequest(RouterContext ctx)
        {
            // Only interested in api/images/00000000-0000-0000-0000-000000000000
            if (!ctx.Url.StartsWith("/"))
                return;

            // Get image id
            if (!Guid.TryParse(ctx.Url[1..], out Guid id))
                return;

            // Find mapping
            string imageFile;
            lock (_imageUrlMap)
            {
                if (!_imageUrlMap.TryGetValue(id, out imageFile))
                    return;
            }

            // Serve the file
            await ctx.SendFileAsync(imageFile);
        }

        /// <summary>
        /// Creates a GUID the first time a file is seen. The returned URL stays valid for the life
        /// of the process, because entries are never removed.
        /// </summary>
        public static string UrlForImage(string imageFile)
        {
            if (string.IsNullOrWhiteSpace(imageFile))
                return null;

            Guid id;
            lock (_imageUrlMap)
            {
                if (!_imageFileMap.TryGetValue(imageFile, out id))
                {
                    id = Guid.NewGuid();
                    _imageFileMap.Add(imageFile, id);
                    _imageUrlMap.Add(id, imageFile);
                }
            }

            return $"/api/images/{id}";
        }

        static Dictionary<string, ImageSizeInfo> _imageSizeMap = new Dictionary<string, ImageSizeInfo>();

        class ImageSizeInfo
        {
            public SizeI Size;
            public DateTime ModTime;
        }

        /// <summary>
        /// Image sizes are cached per path and reloaded when the file's last-write time changes.
        /// Any failure, such as a missing or unreadable file, drops the cache entry and returns
        /// SizeI.Empty.
        /// </summary>
        public static SizeI SizeOfImage(string imageFile)
        {
            if (string.IsNullOrWhiteSpace(imageFile))
                return SizeI.Empty;

            try
            {
                var modTime = File.GetLastWriteTimeUtc(imageFile);

                if (!_imageSizeMap.TryGetValue(imageFile, out ImageSizeInfo existing) || existing.ModTime!=modTime)
                {
                    _imageSizeMap.Remove(imageFile);
                    existing = new ImageSizeInfo(); 
                    existing.ModTime = modTime;
                    using (var img = new Topten.GuiKit.Bitmap(imageFile))
                    {
                        existing.Size = img.PixelSize;
                    }
                    _imageSizeMap[imageFile] = existing;
                }

                return existing.Size;
            }
            catch
            {
                _imageSizeMap.Remove(imageFile);
                return SizeI.Empty;
            }
        }
    }
}

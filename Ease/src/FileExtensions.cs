using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Ease
{
    /// <summary>
    /// Ease.NET extension methods for the RouterContext class
    /// </summary>
    public static class FileExtensions
    {
        /// <summary>
        /// Send a file to the client using the filename extension the guess the MIME content type
        ///
        /// The MIME content type is guessed using the filename extension to send the
        /// appropriate content-type header to the client.  
        ///
        /// eg: a filename of *.png will have the content-type set to image/png
        ///
        /// </summary>
        /// <param name="ctx">This RouterContext instance</param>
        /// <param name="filename">The filename to return to the client</param>
        public static async Task SendFileAsync(this RouterContext ctx, string filename, bool withCacheControl = true)
        {
            using var fs = File.OpenRead(filename)!;
            await ctx.SendStreamAsync(fs, File.GetLastWriteTime(filename), MimeMapping.GetMimeMapping(filename), withCacheControl);
        }

        public static async Task SendStreamAsync(this RouterContext ctx, Stream fs, 
            System.DateTime lastWriteTime, string contentType, bool withCacheControl = true)
        {
            // With cache control off, no ETag is computed and every request gets the full body,
            // even on a conditional request.
            if (withCacheControl)
            {
                // Get a hash of the file to use as an ETag
                string etag = string.Format("\"{0}\"", HashOfStream(fs));

                // Write response headers
                ctx.Response.Headers["ETag"] = etag;
                // One day in seconds; clients may reuse the copy without revalidating for that
                // long.
                ctx.Response.Headers["Cache-Control"] = "public, max-age=86400";
                // The "r" format gives the RFC 1123 date form that HTTP headers expect; the time
                // is formatted as given, without conversion to UTC.
                ctx.Response.Headers["Last-Modified"] = lastWriteTime.ToString("r");

                // Check if the client already has a copy
                if (ctx.Request.Headers.Get("If-None-Match") == etag)
                {
                    // A 304 carries no body, so the content headers below are skipped and the
                    // context is closed here.
                    ctx.Response.StatusCode = (int)HttpStatusCode.NotModified;
                    ctx.Response.StatusDescription = "Not Modified";
                    ctx.Close();
                    return;
                }
            }

            // Write the response content
            ctx.Response.ContentType = contentType;
            // Requires a seekable stream, since Length is read up front; the hash step has already
            // rewound the stream to zero.
            ctx.Response.ContentLength64 = fs.Length;
            ctx.Response.StatusCode = (int)HttpStatusCode.OK;
            ctx.Response.StatusDescription = "OK";
            await fs.CopyToAsync(ctx.Response.OutputStream);
            await ctx.Response.OutputStream.FlushAsync();
            ctx.Close();
        }

        // Helper to hash file contents
        static string HashOfStream(Stream fs)
        {
            // Hashing reads the stream to its end, so it must start at zero and be rewound
            // afterwards or the body copy would send nothing.
            fs.Position = 0;
            using MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(fs);
            fs.Position = 0;
            // Two hex characters per byte, so a 16-byte MD5 digest gives a 32-character string.
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2"));

            return sb.ToString();
        }
    }
}

/*
 * Gzips byte arrays and restores them, passing null through unchanged in both directions; Compress
 * streams the input into memory and Decompress copies the decompressed stream into a new array.
 */
using System.IO;
using System.IO.Compression;

namespace Obvolio.Utils
{
    /// <summary>
    /// Compression of plugin bank data kept in songs and racks (gzip)
    /// </summary>
    public static class Compression
    {
        public static byte[] Compress(byte[] data)
        {
            if (data == null)
                return null;

            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms alive after the gzip stream is disposed, and that disposal
                // writes the final block, so ToArray must come after this using.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    gz.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            if (data == null)
                return null;

            using (var input = new MemoryStream(data))
            using (var gz = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gz.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}

/*
 * Round-trips text through UTF-8 and gzip: Compress returns the gzip bytes and Decompress turns
 * them back into the string.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Galroza.Util
{
    public static class Gzip
    {
        public static byte[] Compress(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using var output = new MemoryStream();
            // The gzip stream must be disposed before ToArray, since disposal writes its final
            // block; reading output earlier gives truncated data.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }

            return output.ToArray();
        }

        public static string Decompress(byte[] compressed)
        {
            using var input = new MemoryStream(compressed);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}

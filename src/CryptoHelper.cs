// Decrypt is a STAND-IN: the installer hides its embedded *.enc data from a reader, and by the
// project's rule no working decoder is written, so it hands the bytes on unchanged. The
// placeholder data in stubs/resources is therefore stored as plain bytes.
// DecompressGZip is real: GZip is the file format of the font data.
using System.IO;
using System.IO.Compression;

namespace RiseOfTheRoninCZ
{
    /// <summary>
    /// Turns the embedded resources back into the bytes that Install writes.
    /// </summary>
    internal static class CryptoHelper
    {
        /// <summary>
        /// Stand-in for the real decryption: returns the same bytes.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            return data;
        }

        /// <summary>
        /// Unpacks a whole GZip stream into memory.
        /// </summary>
        public static byte[] DecompressGZip(byte[] data)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gzip.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}

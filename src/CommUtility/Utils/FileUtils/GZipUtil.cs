/*
 * Gzip-compresses a byte array in memory and returns the compressed bytes.
 */
using System.Linq;
using System.IO;
using System.IO.Compression;


namespace CommUtility.Utils.FileUtils
{
    public class GZipUtil
    {
        public static byte[] Compress(byte[] rawData)
        {
            MemoryStream ms = new MemoryStream();

            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);

            compressedzipStream.Write(rawData, 0, rawData.Length);
            // Close flushes the gzip trailer; leaveOpen true keeps ms readable for ToArray.
            compressedzipStream.Close();

            return ms.ToArray();
        }
    }
}

/*
 * Wraps .NET's raw Deflate output in the zlib format that the PDF FlateDecode filter reads: a
 * two-byte header, then the Deflate data, then a big-endian Adler-32 checksum of the uncompressed
 * input.
 */
using System.IO;
using System.IO.Compression;

namespace DataMatrixGenerator.Pdf
{
    internal static class ZlibCompressor
    {
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // 0x78 0x9C is the usual zlib header for a 32 KB window at default compression; as
                // the header check requires, 0x789C (30876) is a multiple of 31.
                output.WriteByte(0x78);
                output.WriteByte(0x9C);

                // leaveOpen keeps output usable, and disposing the DeflateStream before the
                // checksum is written flushes its final block.
                using (DeflateStream deflateStream = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflateStream.Write(data, 0, data.Length);
                }

                uint adler32 = Adler32(data);
                output.WriteByte((byte)((adler32 >> 24) & 0xFF));
                output.WriteByte((byte)((adler32 >> 16) & 0xFF));
                output.WriteByte((byte)((adler32 >> 8) & 0xFF));
                output.WriteByte((byte)(adler32 & 0xFF));

                return output.ToArray();
            }
        }

        private static uint Adler32(byte[] data)
        {
            const uint modulo = 65521;
            uint a = 1;
            uint b = 0;

            for (int i = 0; i < data.Length; i++)
            {
                // For input {1, 2}: a becomes 2 then 4, b becomes 2 then 6, giving 0x00060004.
                a = (a + data[i]) % modulo;
                b = (b + a) % modulo;
            }

            return (b << 16) | a;
        }
    }
}

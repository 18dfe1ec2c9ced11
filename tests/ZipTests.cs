/*
 * Round-trips data through Zip.Compress and Zip.Decompress and checks how Decompress treats
 * trailing bytes and malformed input.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    public class ZipTests
    {
        [Fact]
        public void CompressThenDecompressGivesBackDataLargerThanOneBuffer()
        {
            byte[] data = new byte[100 * 1024];
            for (int i = 0; i < data.Length; i++)
            {
                // The bytes vary but repeat, so they compress. For example, i = 1500 gives 245 XOR
                // 1, which is 244.
                data[i] = (byte)(i % 251 ^ i / 1000);
            }
            MemoryStream compressed = new MemoryStream();
            Zip.Compress(new MemoryStream(data), compressed);
            compressed.Position = 0;
            MemoryStream decompressed = new MemoryStream();
            Zip.Decompress(compressed, decompressed);

            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, decompressed.ToArray());
        }

        [Fact]
        public void BytesAfterTheStreamAreIgnoredAndCorruptInputThrows()
        {
            MemoryStream compressed = new MemoryStream();
            Zip.Compress(new MemoryStream(Encoding.ASCII.GetBytes("saved logins")), compressed);
            compressed.Write(new byte[] { 1, 2, 3 }, 0, 3);
            MemoryStream decompressed = new MemoryStream();

            // The three trailing bytes are not read as data. Running under Task.Run with a
            // ten-second Wait makes a hang fail the assertion instead of stalling the run.
            Assert.True(Task.Run(() => Zip.Decompress(new MemoryStream(compressed.ToArray()), decompressed)).Wait(10000));
            Assert.Equal("saved logins", Encoding.ASCII.GetString(decompressed.ToArray()));
            // Four bytes that are not a compressed stream make Decompress throw, and Wait wraps
            // that exception in an AggregateException.
            Assert.Throws<AggregateException>(() => Task.Run(() => Zip.Decompress(new MemoryStream(new byte[] { 1, 2, 3, 4 }), new MemoryStream())).Wait(10000));
        }
    }
}

using System.IO;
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
    }
}

using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Lorvevex.Replicator.Utilities;
using Xunit;

namespace Brabefen.Replicator.Tests
{
    public class ZipHelperTests
    {
        /// <summary>A stream a writer can't go back in, so the zip's entry headers carry no sizes.</summary>
        private class ForwardOnlyStream : MemoryStream
        {
            public override bool CanSeek { get { return false; } }
        }

        [Fact]
        public void ArchiveWithoutSizesInItsEntryHeadersIsRecompressed()
        {
            ForwardOnlyStream written = new ForwardOnlyStream();
            using (ZipOutputStream zip = new ZipOutputStream(written))
            {
                zip.PutNextEntry(new ZipEntry("word/document.xml"));
                byte[] data = System.Text.Encoding.UTF8.GetBytes("<document>Hello</document>");
                zip.Write(data, 0, data.Length);
            }

            MemoryStream output = new MemoryStream();
            ZipHelper.RecompressFile(new MemoryStream(written.ToArray()), output, 9);

            output.Position = 0;
            ZipInputStream read = new ZipInputStream(output);
            Assert.Equal("word/document.xml", read.GetNextEntry().Name);
            Assert.Equal("<document>Hello</document>", new StreamReader(read).ReadToEnd());
        }
    }
}

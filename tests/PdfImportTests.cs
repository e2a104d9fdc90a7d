/*
 * Checks PDFs given as input to --archive-pdf. A valid PDF adds its pages, and a file that only
 * has a .pdf name fails with error code SCAN-E002, keeps the renderer's message and writes no
 * output.
 */
using System.IO;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class PdfImportTests
    {
        [Fact]
        public void ArchivePdfTakesAnEarlierPdfInAsPages()
        {
            string folder = Cli.TempFolder();
            string first = ScannerTests.Page(Path.Combine(folder, "1.png")), second = ScannerTests.Page(Path.Combine(folder, "2.png"));
            string earlier = Path.Combine(folder, "earlier.pdf"), output = Path.Combine(folder, "out.pdf");
            // First builds a two-page PDF that serves as the earlier input below.
            Assert.Equal(0, Cli.Run("--images-to-pdf", earlier, first, second).Exit);

            // The earlier PDF adds its two pages and the PNG adds one, for three pages.
            var result = Cli.Run("--archive-pdf", output, earlier, first);
            Assert.True(result.Exit == 0, result.Err);
            Assert.Equal(3, CommandLineTests.PageCount(output));
        }

        [Fact]
        public void AFileNamedPdfThatIsNoPdfFailsWithTheRenderersReason()
        {
            string folder = Cli.TempFolder(), bogus = Path.Combine(folder, "bogus.pdf"), output = Path.Combine(folder, "out.pdf");
            // A text file with a .pdf extension has to be rejected by the PDF renderer.
            File.WriteAllText(bogus, "not a PDF");

            var result = Cli.Run("--archive-pdf", output, bogus);
            Assert.Equal(2, result.Exit);
            // The error must start with its code, followed by the renderer's own reason.
            Assert.StartsWith("SCAN-E002 ", result.Err);
            Assert.Contains("May not be a PDF file", result.Err);
            Assert.False(File.Exists(output));
        }
    }
}

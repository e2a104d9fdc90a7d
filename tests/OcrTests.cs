/*
 * Checks the searchable-PDF and PDF/A output through the command line. Text is read back with
 * pdftotext, metadata with pdfinfo, and the PDF structure with qpdf. qpdf's uncompressed QDF form
 * is searched as plain text to find annotations, XMP metadata and output intents.
 */
using System.IO;
using System.Text;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class OcrTests
    {
        private readonly string folder = Cli.TempFolder();

        /// <summary>
        /// QDF mode with object streams disabled writes an uncompressed, readable PDF to stdout
        /// ("-"). It includes the "%% Page N" comments used to tell pages apart.
        /// </summary>
        private static string Qdf(string pdf) => Cli.Tool("qpdf", "--qdf", "--object-streams=disable", pdf, "-");

        // A page with a UV identifier is rewritten by qpdf before the note is added.
        [Theory]
        [InlineData("Invoice number 4821", "4821")]
        [InlineData("Claim UV12345 received", "UV12345")]
        public void OcrWritesTheWordsInfoAndAnnotationOnTheFirstPage(string firstText, string word)
        {
            string first = TestImages.Png(folder, "first.png", firstText);
            string second = TestImages.Png(folder, "second.png", "Second page");
            string output = Path.Combine(folder, "ocr.pdf");
            var result = Cli.Run("--ocr", output, first, second, "--title", "Quarterly", "--author", "Ann Author", "--annotation", "Check this");
            Assert.Equal(0, result.Exit);
            // The --ocr command must report a searchable PDF that is not PDF/A.
            Assert.Contains("\"searchable\":true,\"pdfa\":false", result.Out);
            string text = Cli.Tool("pdftotext", output, "-");
            Assert.Contains(word, text);
            string info = CommandLineTests.Info(output);
            Assert.Contains("Title: Quarterly", info);
            Assert.Contains("Author: Ann Author", info);
            Assert.Contains("Pages: 2", info);
            string qdf = Qdf(output);
            // Everything before the "%% Page 2" marker belongs to the first page, or precedes it.
            int secondPage = qdf.IndexOf("%% Page 2");
            // The first /Annots entry must come after the file start and before page 2, which
            // places the note on page 1.
            Assert.True(qdf.IndexOf("/Annots") is int annots && annots > 0 && annots < secondPage);
            // Nothing after the page 2 marker may carry annotations, so the second page has none.
            Assert.Equal(-1, qdf.IndexOf("/Annots", secondPage));
        }

        [Fact]
        public void PdfaCarriesXmpOutputIntentAndLanguage()
        {
            string page = TestImages.Png(folder, "page.png", "Archive copy");
            string output = Path.Combine(folder, "pdfa.pdf");
            var result = Cli.Run("--archive-pdf", output, page, "--pdfa", "--language", "en-US");
            Assert.Equal(0, result.Exit);
            Assert.Contains("\"pdfa\":true", result.Out);
            // qpdf must find no structural or stream errors in the PDF/A file.
            Assert.Contains("No syntax or stream encoding errors", Cli.Tool("qpdf", "--check", output));
            string qdf = Qdf(output);
            // The XMP metadata must declare PDF/A part 3, and the file must carry an RGB output
            // intent with an embedded profile.
            Assert.Contains("pdfaid:part='3'", qdf);
            Assert.Contains("/Type /OutputIntent", qdf);
            Assert.Contains("/DestOutputProfile", qdf);
            Assert.Contains("/Alternate /DeviceRGB", qdf);
            // The language is expected as a hex-encoded string in the catalog's /Lang entry.
            Assert.Contains("/Lang <feff0065006e002d00550053>", qdf);
            Assert.Contains("Archive", Cli.Tool("pdftotext", output, "-"));
        }

        [Fact]
        public void LanguagesAreListedAndAMissingOneIsRefused()
        {
            // The language list is written one language per line, and "eng" must be one of them.
            Assert.Contains("eng", Cli.Run("--list-ocr-languages").Out.Split('\n'));
            string page = TestImages.Png(folder, "page.png", "Sprache");
            string output = Path.Combine(folder, "de.pdf");
            // Asking for a searchable PDF in a language that is not installed is refused with exit
            // code 2, and no output is written.
            var result = Cli.Run("--archive-pdf", output, page, "--searchable", "--language", "de");
            Assert.Equal(2, result.Exit);
            Assert.Contains("The OCR language de is not installed", result.Err);
            Assert.False(File.Exists(output));
        }
    }
}

/*
 * Runs the scan commands against a folder of page images. Each run passes that folder to the
 * program through WELSATEC_WIA_FOLDER. The tests cover feeder scanning with blank-page removal,
 * flatbed scanning, and the refusal when the folder is missing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class ScannerTests
    {
        /// <summary>Writes a white page, with a large black block unless it is to stay blank.</summary>
        internal static string Page(string path, bool blank = false)
        {
            // A 400 x 500 white page. Unless it is blank, it gets a 300 x 200 black block at (50,
            // 50).
            using (var bitmap = new Bitmap(400, 500))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    if (!blank) graphics.FillRectangle(Brushes.Black, 50, 50, 300, 200);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// The folder is set after Cli's PATH and MONO_PATH defaults, for this run only.
        /// </summary>
        private static Cli.Result Run(string wiaFolder, params string[] args) =>
            Cli.RunWith(start => start.EnvironmentVariables["WELSATEC_WIA_FOLDER"] = wiaFolder, args);

        [Fact]
        public void ScanTakesFeederPagesWithoutBlanksOrTheFlatbedsFirstPage()
        {
            string folder = Cli.TempFolder(), paper = Path.Combine(folder, "paper");
            Directory.CreateDirectory(paper);
            Page(Path.Combine(paper, "1.png"));
            // The middle page is blank, so only the feeder profile with --remove-blank has
            // something to drop.
            Page(Path.Combine(paper, "2.png"), blank: true);
            Page(Path.Combine(paper, "3.png"));
            string feeder = Path.Combine(folder, "feeder.uvprofile"), flatbed = Path.Combine(folder, "flatbed.uvprofile");
            Assert.Equal(0, Run(paper, "--profile-save", feeder, "--source", "Feeder", "--remove-blank").Exit);
            Assert.Equal(0, Run(paper, "--profile-save", flatbed, "--source", "Flatbed").Exit);

            string fed = Path.Combine(folder, "fed.pdf"), flat = Path.Combine(folder, "flat.pdf");
            var result = Run(paper, "--scan", feeder, fed);
            Assert.True(result.Exit == 0, result.Err);
            // The feeder takes pages 1 and 3 and drops the blank page 2, which makes two pages.
            Assert.Equal(2, CommandLineTests.PageCount(fed));
            Assert.Equal(0, Run(paper, "--scan", flatbed, flat).Exit);
            // The flatbed takes only the first page, so the PDF has one page.
            Assert.Equal(1, CommandLineTests.PageCount(flat));
        }

        [Fact]
        public void WithoutTheScannerFolderThereIsNoScanner()
        {
            // The missing folder is never created, so no scanner can be found.
            string folder = Cli.TempFolder(), missing = Path.Combine(folder, "missing");
            string profile = Path.Combine(folder, "scan.uvprofile");
            Assert.Equal(0, Run(missing, "--profile-save", profile).Exit);

            var list = Run(missing, "--list-scanners");
            Assert.Equal(0, list.Exit);
            // Listing succeeds with exit code 0 but prints nothing.
            Assert.Equal("", list.Out);
            var scan = Run(missing, "--scan", profile, Path.Combine(folder, "out.pdf"));
            Assert.Equal(2, scan.Exit);
            // A scan is refused with exit code 2 and SCAN-E002, and no PDF is written.
            Assert.StartsWith("SCAN-E002 No WIA scanner is connected.", scan.Err);
            Assert.False(File.Exists(Path.Combine(folder, "out.pdf")));
        }
    }
}

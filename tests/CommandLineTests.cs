/*
 * Drives the command-line interface end to end: PDF building, projects, profiles, cancellation and
 * error reporting. Each case starts the real program through Cli and checks its JSON output, its
 * exit code, the SCAN-E error codes it writes to stderr, and the files it produces, using pdfinfo
 * and ScanProject to inspect them.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this initializer gives every test its own
        /// empty folder.
        /// </summary>
        private readonly string folder = Cli.TempFolder();

        /// <summary>
        /// Collapses runs of spaces, because pdfinfo pads its columns. An assertion such as "Page 1
        /// size: 612 x 792 pts" then matches whatever the padding was.
        /// </summary>
        internal static string Info(params string[] args) => Regex.Replace(Cli.Tool("pdfinfo", args), " +", " ");
        /// <summary>
        /// Reads the number from pdfinfo's "Pages:" line. If that line is absent, the group is
        /// empty and int.Parse throws.
        /// </summary>
        internal static int PageCount(string pdf) => int.Parse(Regex.Match(Cli.Tool("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value);

        [Fact]
        public void HelpPrintsUsage()
        {
            var result = Cli.Run("--help");
            Assert.Equal(0, result.Exit);
            Assert.Contains("--archive-pdf <output.pdf>", result.Out);
        }

        [Fact]
        public void ArchivePdfTakesImagesAndTiffPagesWithPageSizesAndAnnotations()
        {
            string png = TestImages.Png(folder, "wide.png", "Front page", 1200, 600);
            string tiff = TestImages.Tiff(folder, "two.tif", "Second page", "Third page");
            string a4 = Path.Combine(folder, "a4.pdf"), letter = Path.Combine(folder, "letter.pdf"), match = Path.Combine(folder, "match.pdf");

            // One PNG plus the two TIFF frames give three pages, all on A4, each with a highlight
            // annotation reading "Seen".
            var result = Cli.Run("--archive-pdf", a4, png, tiff, "--page-size", "A4", "--annotation", "Seen", "--annotation-mode", "Highlight", "--title", "Ledger");
            Assert.Equal(0, result.Exit);
            Assert.Contains("\"status\":\"saved\",\"pages\":3", result.Out);
            Assert.Equal(3, PageCount(a4));
            // Passing first and last page numbers makes pdfinfo print a size line for each page in
            // that range.
            string sizes = Info("-f", "1", "-l", "3", a4);
            // The wide image turns A4 to landscape; the TIFF pages are portrait.
            Assert.Contains("Page 1 size: 841.89 x 595.28 pts", sizes);
            // 595.28 x 841.89 pt is A4 portrait, 210 mm and 297 mm times 72/25.4. The landscape
            // first page has the same numbers swapped.
            Assert.Contains("Page 2 size: 595.28 x 841.89 pts", sizes);
            Assert.Contains("Title: Ledger", sizes);
            // Code page 28591 (Latin-1) maps each byte to one character, so binary streams cannot
            // break the decoding. Three matches means one highlight annotation per page.
            Assert.Equal(3, Regex.Matches(File.ReadAllText(a4, Encoding.GetEncoding(28591)), "/Subtype /Highlight").Count);

            // Letter is 8.5 x 11 inches; at 72 pt per inch that is the 612 x 792 checked below.
            Assert.Equal(0, Cli.Run("--images-to-pdf", letter, tiff, "--page-size", "Letter").Exit);
            Assert.Contains("Page 1 size: 612 x 792 pts", Info("-f", "1", "-l", "1", letter));
            // Match follows the pixels: without a resolution tag an image counts as 300 dpi.
            Assert.Equal(0, Cli.Run("--archive-pdf", match, png).Exit);
            // The 1200 x 600 px image at 300 dpi is 4 x 2 inches, which gives 288 x 144 pt.
            Assert.Contains("Page 1 size: 288 x 144 pts", Info("-f", "1", "-l", "1", match));
        }

        [Fact]
        public void ProjectsAreCreatedExportedAndOrganized()
        {
            // The images are named 1.png to 4.png, and the order checks below read the first
            // character of each page's source name.
            var inputs = Enumerable.Range(1, 4).Select(i => TestImages.Png(folder, i + ".png", "Page " + i, 400, 300)).ToArray();
            string project = Path.Combine(folder, "four.uvscan"), odd = Path.Combine(folder, "three.uvscan");
            Assert.Contains("\"pages\":4", Cli.Run(new[] { "--project-create", project }.Concat(inputs).ToArray()).Out);
            // A second, three-page project is made so the interleave refusal at the end has an odd
            // page count.
            Assert.Equal(0, Cli.Run(new[] { "--project-create", odd }.Concat(inputs.Take(3)).ToArray()).Exit);

            string pdf = Path.Combine(folder, "four.pdf");
            Assert.Equal(0, Cli.Run("--project-export", project, pdf, "--title", "Four").Exit);
            Assert.Equal(4, PageCount(pdf));

            // For four pages, the expected orders are the first half alternated with the second
            // half (1,3,2,4), with the second half reversed (1,4,2,3), and fully reversed.
            foreach (var (option, order) in new[] { ("--interleave", "1324"), ("--alt-interleave", "1423"), ("--reverse", "4321") })
            {
                // Each option writes its own project named after it, e.g. "--interleave.uvscan",
                // and the source project stays unchanged.
                string output = Path.Combine(folder, option + ".uvscan");
                Assert.Equal(0, Cli.Run("--project-organize", project, output, option).Exit);
                // The result is loaded in-process, so both the page order and the saved undo
                // history can be checked directly.
                var session = ScanProject.LoadSession(output);
                Assert.Equal(order, string.Concat(session.Pages.Select(x => x.SourceName[0])));
                // The order before the change is kept as an undo step.
                Assert.Equal("1234", string.Concat(session.History.Undo(session.Pages).Select(x => x.SourceName[0])));
            }
            // Interleaving three pages is refused with exit code 2 and SCAN-E021.
            var refused = Cli.Run("--project-organize", odd, Path.Combine(folder, "x.uvscan"), "--interleave");
            Assert.Equal(2, refused.Exit);
            Assert.Contains("SCAN-E021", refused.Err);
        }

        [Fact]
        public void ProfilesAreSavedShownAndCopiedWithoutRevealingPasswords()
        {
            string profile = Path.Combine(folder, "office.uvprofile"), copy = Path.Combine(folder, "copy.uvprofile");
            var saved = Cli.Run("--profile-save", profile, "--name", "Office", "--password", "hunter2", "--source", "Feeder", "--dpi", "200", "--deny-print", "--remove-blank");
            // After trimming the trailing newline, the whole output must be exactly this JSON.
            Assert.Equal("{\"status\":\"saved\",\"name\":\"Office\"}", saved.Out.Trim());
            // The password must not appear as plain text in the saved profile file.
            Assert.DoesNotContain("hunter2", File.ReadAllText(profile));

            string shown = Cli.Run("--profile-show", profile).Out;
            Assert.Contains("\"name\":\"Office\",\"device\":\"\",\"source\":\"Feeder\",\"dpi\":200", shown);
            // Both password fields show "***" whether or not they are set. Only the has-flags tell
            // them apart; here there is a password but no owner password.
            Assert.Contains("\"password\":\"***\",\"ownerPassword\":\"***\",\"hasPassword\":true,\"hasOwnerPassword\":false", shown);
            Assert.Contains("\"print\":false", shown);
            Assert.DoesNotContain("hunter2", shown);

            Assert.Equal(0, Cli.Run("--profile-copy", profile, copy).Exit);
            string copied = Cli.Run("--profile-show", copy).Out;
            // The copy takes its name from the destination file name, "copy", instead of keeping
            // "Office". The password and options are carried over.
            Assert.Contains("\"name\":\"copy\"", copied);
            Assert.Contains("\"hasPassword\":true", copied);
            Assert.Contains("\"removeBlank\":true", copied);
        }

        [Fact]
        public void CancelFileStopsTheRunAndKeepsTheEarlierOutput()
        {
            string png = TestImages.Png(folder, "page.png", "Cancelled");
            string output = Path.Combine(folder, "out.pdf"), cancel = Path.Combine(folder, "cancel");
            File.WriteAllText(output, "earlier output");
            // The cancel file already exists when the run starts. The run stops with exit code 4
            // and SCAN-E004 and leaves the previous output file untouched.
            File.WriteAllText(cancel, "");
            var result = Cli.Run("--archive-pdf", output, png, "--cancel-file", cancel);
            Assert.Equal(4, result.Exit);
            Assert.Contains("SCAN-E004", result.Err);
            Assert.Equal("earlier output", File.ReadAllText(output));
        }

        [Fact]
        public void ErrorsCarryTheirCodesAndExitCodes()
        {
            string png = TestImages.Png(folder, "page.png", "Errors");
            string output = Path.Combine(folder, "out.pdf");
            // All four runs happen while this array is built. The loop then checks each exit code
            // and message.
            var cases = new[]
            {
                (Cli.Run("--shred", output), 2, "SCAN-E001"),
                (Cli.Run("--archive-pdf", output, png, "--deskew"), 2, "SCAN-E003 Option --deskew"),
                (Cli.Run("--archive-pdf", output, png, "--quality", "20"), 2, "SCAN-E003 --quality must be between 30 and 100"),
                (Cli.Run("--archive-pdf", output, Path.Combine(folder, "missing.png")), 5, "SCAN-E011"),
            };
            foreach (var (result, exit, message) in cases)
            {
                Assert.Equal(exit, result.Exit);
                Assert.Contains(message, result.Err);
            }
            // No failing run may leave an output file behind.
            Assert.False(File.Exists(output));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string folder = Cli.TempFolder();

        [Fact]
        public void PasswordGivesAes256WithExactlyTheDeniedPermissionsOff()
        {
            string page = TestImages.Png(folder, "page.png", "Secret page");
            string output = Path.Combine(folder, "secret.pdf");
            var result = Cli.Run("--archive-pdf", output, page, "--password", "secret", "--deny-print", "--deny-copy");
            Assert.Equal(0, result.Exit);
            Assert.Contains("\"encrypted\":true", result.Out);
            string encryption = Cli.Tool("qpdf", "--show-encryption", "--password=secret", output);
            Assert.Contains("file encryption method: AESv3", encryption);
            // Every "...: not allowed" line must match this list exactly, so denying print turns
            // off both resolutions and nothing else is off.
            Assert.Equal(new[] { "extract for any purpose", "print low resolution", "print high resolution" },
                Regex.Matches(encryption, @"(.+): not allowed").Cast<Match>().Select(x => x.Groups[1].Value.Trim()).ToArray());
            Assert.Contains("Pages: 1", CommandLineTests.Info("-upw", "secret", output));
            // Without the user password, opening must fail.
            Assert.Contains("Incorrect password", CommandLineTests.Info(output));
        }

        [Fact]
        public void PdfaWithAPasswordIsRefusedBeforeAnythingIsWritten()
        {
            string page = TestImages.Png(folder, "page.png", "Archive");
            string output = Path.Combine(folder, "refused.pdf");
            var result = Cli.Run("--archive-pdf", output, page, "--pdfa", "--password", "secret");
            Assert.Equal(2, result.Exit);
            Assert.Contains("SCAN-E055", result.Err);
            // Refusal must leave no partial file behind.
            Assert.False(File.Exists(output));
            // Flags are accepted in any case, and so they are read.
            Assert.Equal(2, Cli.Run("--archive-pdf", output, page, "--PdfA", "--password", "secret").Exit);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ToolRunsDrainOutputLargerThanThePipeHolds()
        {
            // 200000 bytes on each of stderr and stdout overflows a pipe, so reading one stream to
            // its end first would deadlock.
            var run = Task.Run(() => OcrTextCorrector.Run("/bin/sh", "-c \"head -c 200000 /dev/zero >&2; head -c 200000 /dev/zero\"", folder, CancellationToken.None));
            // A bounded wait turns a deadlock into a failure instead of a hang.
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
        }
    }
}

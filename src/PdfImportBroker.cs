/*
 * Renders a PDF into page images by running a PowerShell script from the application's assets
 * folder, which writes into a new temporary folder. The script prints one output path per line,
 * and each existing path is loaded as pages. Cancellation is checked while the process runs and
 * again before each printed line is handled. The temporary folder is deleted in the finally block
 * whether the import succeeds, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelsaTec.Scan
{
    internal static class PdfImportBroker
    {
        public static List<PageDocument> Import(string pdfPath) { return Import(pdfPath, CancellationToken.None); }
        public static List<PageDocument> Import(string pdfPath, CancellationToken token)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "pdf-render.ps1");
            // Throws before any folder or process is created, so a missing script leaves nothing
            // to clean up.
            if (!File.Exists(script)) throw new FileNotFoundException("PDF import component is missing.", script);
            // A new GUID per call gives each import its own output folder, so concurrent imports
            // never share one.
            string output = Path.Combine(Path.GetTempPath(), "LantaRenPdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            try
            {
                // Paths are quoted so spaces in the script, input or output path stay in one
                // argument.
                ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " -InputPath " + Quote(Path.GetFullPath(pdfPath)) + " -OutputFolder " + Quote(output));
                start.UseShellExecute = false; start.CreateNoWindow = true; start.RedirectStandardOutput = true; start.RedirectStandardError = true; start.StandardOutputEncoding = System.Text.Encoding.UTF8; start.StandardErrorEncoding = System.Text.Encoding.UTF8;
                string stdout, stderr; int exit;
                using (Process process = Process.Start(start))
                {
                    // Both pipes are read asynchronously before the wait loop, so neither pipe
                    // buffer can fill and stall the child while the loop polls for exit.
                    Task<string> outTask = process.StandardOutput.ReadToEndAsync(); Task<string> errTask = process.StandardError.ReadToEndAsync();
                    // Polls every 100 ms. On cancellation the process is killed, a failing Kill is
                    // ignored, and the token throws OperationCanceledException.
                    while (!process.WaitForExit(100)) { if (token.IsCancellationRequested) { try { process.Kill(); } catch { } token.ThrowIfCancellationRequested(); } }
                    stdout = outTask.Result; stderr = errTask.Result; exit = process.ExitCode;
                }
                // A non-zero exit code becomes an InvalidDataException carrying the trimmed
                // stderr, or a generic message when stderr is blank.
                if (exit != 0) throw new InvalidDataException(string.IsNullOrWhiteSpace(stderr) ? "PDF rendering failed." : stderr.Trim());
                List<PageDocument> pages = new List<PageDocument>();
                // Removing carriage returns lets CRLF and LF output split the same way. Blank
                // lines and paths that do not exist are skipped, and one path may add several
                // pages.
                foreach (string line in stdout.Replace("\r", "").Split('\n'))
                {
                    token.ThrowIfCancellationRequested(); string path = line.Trim();
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) pages.AddRange(PageDocument.Load(path));
                }
                if (pages.Count == 0) throw new InvalidDataException("The PDF contains no renderable pages.");
                return pages;
            }
            finally { try { Directory.Delete(output, true); } catch { } }
        }
        /// <summary>
        /// Embedded quotes are doubled and null becomes an empty quoted string, so a"b turns into
        /// "a""b".
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WelsaTec.Scan
{
    /// <summary>
    /// Thin front for the local engine; export and language listing are delegated to
    /// TesseractBridge.
    /// </summary>
    internal static class OcrBridge
    {
        public static string EnginePath { get { return TesseractBridge.Executable; } }
        public static void Export(string destination, IList<PageDocument> pages, PdfOptions options, CancellationToken token) { TesseractBridge.Export(destination, pages, options, token); }
        /// <summary>
        /// Returns an empty list, not an error, when the engine executable is absent.
        /// </summary>
        public static IList<string> ListLanguages() { return File.Exists(TesseractBridge.Executable) ? TesseractBridge.Languages : new string[0]; }
        internal static string Run(string arguments, CancellationToken token)
        {
            ProcessStartInfo start = new ProcessStartInfo(EnginePath, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(EnginePath) };
            using (Process process = Process.Start(start))
            {
                // Polls every 100 ms so cancellation can kill the process; both streams are drained
                // meanwhile, so a full pipe cannot stall the engine.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync(), errorTask = process.StandardError.ReadToEndAsync();
                while (!process.WaitForExit(100)) { if (token.IsCancellationRequested) { try { process.Kill(); } catch { } token.ThrowIfCancellationRequested(); } }
                string output = outputTask.Result, error = errorTask.Result;
                // Any non-zero exit is a failure; stderr text is preferred as the message.
                if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? ("Local OCR failed with exit code " + process.ExitCode + ".") : error.Trim());
                return output;
            }
        }

        internal static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "\\\"") + "\""; }
    }
}

/*
 * Runs the built WelsaTec.Scan.exe under Mono as a child process and returns its exit code,
 * standard output and standard error. It also runs outside tools such as pdfinfo, qpdf and
 * pdftotext, and makes unique temporary folders. Root is found once, when the type is first used.
 * Every path the other tests build depends on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WelsaTec.Scan.Tests
{
    /// <summary>
    /// Runs the built program under Mono as a user would, with stubs/ on PATH and MONO_PATH.
    /// </summary>
    internal static class Cli
    {
        /// <summary>
        /// Walks up from the test assembly's folder to the first one that holds
        /// src/WelsaTec.Scan.csproj. If none is found, the exception fails initialisation of the
        /// type, and with it every test that uses Cli.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The path expects a Debug build for net48, so the program must be built in that
        /// configuration before the tests run.
        /// </summary>
        public static string Program => Path.Combine(Root, "src", "bin", "Debug", "net48", "WelsaTec.Scan.exe");

        public sealed class Result { public int Exit; public string Out; public string Err; }

        public static Result Run(params string[] args) => RunWith(null, args);

        public static Result RunWith(Action<ProcessStartInfo> setup, params string[] args)
        {
            // Every argument is quoted, so temporary paths and values with spaces reach the
            // program as single arguments.
            var start = new ProcessStartInfo("mono", Quote(Program) + " " + string.Join(" ", args.Select(Quote)))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Putting stubs first on PATH makes any tool there take precedence over a system copy.
            // The colon separator assumes a Unix-style PATH.
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_PATH is replaced outright, not extended, so only the stub assembly folder is
            // searched there.
            start.EnvironmentVariables["MONO_PATH"] = Path.Combine(Root, "stubs", "WIA", "bin", "Debug", "net48");
            // The callback runs after the defaults above, so a test can add variables or override
            // PATH and MONO_PATH.
            setup?.Invoke(start);
            using (var process = Process.Start(start))
            {
                // Both streams are drained asynchronously before waiting. If the child filled one
                // pipe while the other was unread, it could block and never exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // 300000 ms is five minutes. A hung run is killed and reported with its arguments
                // so the failing call can be identified.
                if (!process.WaitForExit(300000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                return new Result { Exit = process.ExitCode, Out = output.Result, Err = error.Result };
            }
        }

        /// <summary>Runs a tool such as pdfinfo or qpdf and returns its standard output.</summary>
        public static string Tool(string file, params string[] args)
        {
            // Unlike RunWith, the environment is not changed, so the tool is looked up on the test
            // process's own PATH.
            var start = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote)))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can stall the tool. The returned text is stdout followed by
                // stderr.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public static string TempFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so every call gets a fresh
            // folder. Nothing here deletes it afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "welsatec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash. For
        /// example, a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "src", "WelsaTec.Scan.csproj"))) folder = folder.Parent;
            return folder?.FullName ?? throw new DirectoryNotFoundException("The repository root was not found.");
        }
    }
}

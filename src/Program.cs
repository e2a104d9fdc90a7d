using System;
using System.Runtime.CompilerServices;

namespace WelsaTec.Scan
{
    internal static class Program
    {
        /// <summary>
        /// With arguments the program is a command-line tool; without, it opens the main window.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0) return CommandLine.Run(args);
            var settings = AppSettings.Load();
            L.Initialize(settings.Language);
            return RunWindow(settings);
        }

        /// <summary>
        /// Kept out of Main so the command line never loads a WPF assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow(AppSettings settings)
        {
            return new System.Windows.Application().Run(new ScanWindow(settings));
        }
    }
}

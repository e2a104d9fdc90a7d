using System;
using System.IO;
using System.Threading;

namespace WelsaTec.Scan
{
    /// <summary>
    /// AES-256 password protection through the qpdf that is bundled beside the program.
    /// </summary>
    internal static class QpdfSecurity
    {
        public static string Executable { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qpdf", "qpdf.exe"); } }

        /// <summary>
        /// qpdf writes a staging file that AtomicFile puts in place, so an existing destination
        /// survives a failure or cancellation. Without an owner password the user password is
        /// used for both, as PdfSecurity does.
        /// </summary>
        public static void Encrypt(string plainPdf, string destination, PdfOptions options, CancellationToken token)
        {
            string owner = string.IsNullOrEmpty(options.OwnerPassword) ? options.Password : options.OwnerPassword;
            string staged = plainPdf + "." + Guid.NewGuid().ToString("N") + ".encrypted.pdf";
            try
            {
                OcrTextCorrector.Run(Executable, "--encrypt " + OcrBridge.Quote(options.Password) + " " + OcrBridge.Quote(owner) + " 256"
                    + " --print=" + (options.AllowPrinting ? "full" : "none") + " --extract=" + YesNo(options.AllowCopying)
                    + " --modify-other=" + YesNo(options.AllowModifying) + " --annotate=" + YesNo(options.AllowAnnotations)
                    + " -- " + OcrBridge.Quote(plainPdf) + " " + OcrBridge.Quote(staged), Path.GetDirectoryName(Path.GetFullPath(plainPdf)), token);
                AtomicFile.Write(destination, delegate(Stream stream) {
                    using (FileStream input = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read)) input.CopyTo(stream);
                });
            }
            finally { try { File.Delete(staged); } catch { } }
        }

        private static string YesNo(bool value) { return value ? "y" : "n"; }
    }
}

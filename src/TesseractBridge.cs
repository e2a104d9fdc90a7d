using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace WelsaTec.Scan
{
    /// <summary>
    /// Searchable and PDF/A output through the Tesseract engine that is bundled beside the program.
    /// </summary>
    internal static class TesseractBridge
    {
        public static string Root { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tesseract"); } }
        public static string Executable { get { return Path.Combine(Root, "tesseract.exe"); } }

        /// <summary>
        /// The installed languages, one per .traineddata file in tessdata.
        /// </summary>
        public static IList<string> Languages
        {
            get
            {
                string folder = Path.Combine(Root, "tessdata");
                if (!Directory.Exists(folder)) return new string[0];
                return Directory.GetFiles(folder, "*.traineddata").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Runs the engine once over all pages in a private working folder, repairs identifiers,
        /// adds the archive metadata and then puts the result in place. The folder is deleted even
        /// after a failure or cancellation.
        /// </summary>
        public static void Export(string destination, IList<PageDocument> pages, PdfOptions options, CancellationToken token)
        {
            string language = EngineLanguage(options.OcrLanguage);
            string folder = Path.Combine(Path.GetTempPath(), "WelsaTec", "Scan", "ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var imageNames = new List<string>();
                for (int i = 0; i < pages.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    string image = Path.Combine(folder, "page-" + (i + 1).ToString("0000") + ".png");
                    File.WriteAllBytes(image, pages[i].CurrentPng);
                    imageNames.Add(image);
                }
                // A text file that lists the images makes the engine write one PDF for all pages.
                string list = Path.Combine(folder, "pages.txt");
                File.WriteAllLines(list, imageNames);
                string output = Path.Combine(folder, "ocr");
                OcrBridge.Run(OcrBridge.Quote(list) + " " + OcrBridge.Quote(output) + " --tessdata-dir " + OcrBridge.Quote(Path.Combine(Root, "tessdata")) + " -l " + language + " --dpi 300 pdf", token);
                string pdf = output + ".pdf";
                OcrTextCorrector.Correct(pdf, folder, imageNames, token);
                PdfArchiveDecorator.Apply(pdf, options, token);
                AtomicFile.Write(destination, delegate(Stream stream) {
                    using (FileStream input = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.Read)) input.CopyTo(stream);
                });
            }
            finally { try { Directory.Delete(folder, true); } catch { } }
        }

        /// <summary>
        /// An installed engine name such as "eng" is taken as it is; a tag such as "en-US" or "de"
        /// maps to the engine's three-letter name, with Chinese split into simplified and
        /// traditional.
        /// </summary>
        private static string EngineLanguage(string tag)
        {
            IList<string> installed = Languages;
            string value = string.IsNullOrWhiteSpace(tag) ? "en-US" : tag.Trim();
            if (installed.Contains(value)) return value;
            string name;
            try { name = new CultureInfo(value).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { name = ""; }
            if (name == "zho") name = value.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ? "chi_tra" : "chi_sim";
            if (!installed.Contains(name))
                throw new InvalidOperationException("The OCR language " + value + " is not installed. Installed: " + string.Join(", ", installed) + ".");
            return name;
        }
    }
}

/*
 * Persists user scanning preferences as a UTF-8 file of tab-separated key/value lines under the
 * local application data folder. Save writes every field to a sibling ".new" file, forces it to
 * disk and swaps it in, so the previous file becomes ".bak". Load reads the main file first, falls
 * back to that backup, and returns defaults if neither can be read; any key it does not find keeps
 * its initializer value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelsaTec.Scan
{
    public sealed class AppSettings
    {
        public string Language = "";
        public int JpegQuality = 82;
        public string PageSize = "A4";
        public bool Deskew = true;
        public bool CropWhite = true;
        public bool CleanBackground = true;
        public bool RemoveBlank = true;
        public bool RemovePunchHoles;
        public bool RemoveBorders;
        public bool Descreen;
        public int Brightness;
        public int Contrast;

        public static string SettingsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelsaTec", "Scan", "settings.tsv"); }
        }

        public static AppSettings Load()
        {
            // A missing file, or any exception while reading the main file, moves on to the backup
            // copy that Save leaves behind.
            foreach (string path in new[] { SettingsPath, SettingsPath + ".bak" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int split = line.IndexOf('\t');
                        // Lines without a tab or with an empty key are skipped. The value is
                        // everything after the first tab, keys match case-insensitively, and a
                        // repeated key keeps its last value.
                        if (split > 0) values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                    AppSettings s = new AppSettings();
                    string v;
                    if (values.TryGetValue("Language", out v)) s.Language = v;
                    if (values.TryGetValue("JpegQuality", out v)) int.TryParse(v, out s.JpegQuality);
                    // TryParse stores 0 when it fails, so "JpegQuality\tabc" becomes 0, falls
                    // below 30 and is reset to 82, as is any value outside 30 to 100.
                    if (s.JpegQuality < 30 || s.JpegQuality > 100) s.JpegQuality = 82;
                    if (values.TryGetValue("PageSize", out v)) s.PageSize = v;
                    // bool.TryParse also writes false on a failed parse, so an unreadable flag
                    // turns off rather than keeping its default.
                    if (values.TryGetValue("Deskew", out v)) bool.TryParse(v, out s.Deskew);
                    if (values.TryGetValue("CropWhite", out v)) bool.TryParse(v, out s.CropWhite);
                    if (values.TryGetValue("CleanBackground", out v)) bool.TryParse(v, out s.CleanBackground);
                    if (values.TryGetValue("RemoveBlank", out v)) bool.TryParse(v, out s.RemoveBlank);
                    if (values.TryGetValue("RemovePunchHoles", out v)) bool.TryParse(v, out s.RemovePunchHoles);
                    if (values.TryGetValue("RemoveBorders", out v)) bool.TryParse(v, out s.RemoveBorders);
                    if (values.TryGetValue("Descreen", out v)) bool.TryParse(v, out s.Descreen);
                    if (values.TryGetValue("Brightness", out v)) int.TryParse(v, out s.Brightness);
                    if (values.TryGetValue("Contrast", out v)) int.TryParse(v, out s.Contrast);
                    return s;
                }
                catch { }
            }
            // Reached only when neither file exists or both failed to read.
            return new AppSettings();
        }

        public void Save()
        {
            string path = SettingsPath;
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string temporary = path + ".new";
            // Booleans are written as "True" or "False", which bool.TryParse accepts, and numbers
            // use the invariant culture so Load reads them back under any locale.
            string[] lines = new[] {
                "Language\t" + (Language ?? ""),
                "JpegQuality\t" + JpegQuality.ToString(CultureInfo.InvariantCulture),
                "PageSize\t" + (PageSize ?? "A4"),
                "Deskew\t" + Deskew,
                "CropWhite\t" + CropWhite,
                "CleanBackground\t" + CleanBackground,
                "RemoveBlank\t" + RemoveBlank,
                "RemovePunchHoles\t" + RemovePunchHoles,
                "RemoveBorders\t" + RemoveBorders,
                "Descreen\t" + Descreen,
                "Brightness\t" + Brightness.ToString(CultureInfo.InvariantCulture),
                "Contrast\t" + Contrast.ToString(CultureInfo.InvariantCulture)
            };
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                foreach (string line in lines) writer.WriteLine(line);
                writer.Flush();
                // Flush(true) pushes the bytes to disk before the swap, so a crash cannot leave a
                // half-written main file.
                stream.Flush(true);
            }
            // The replaced file is kept as ".bak", which Load reads when the main file cannot be
            // read.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
            else File.Move(temporary, path);
        }
    }
}

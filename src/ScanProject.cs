/*
 * Persists two kinds of data. Scan profiles are stored as a versioned text file of key and Base64
 * value lines, with passwords encrypted through Windows DPAPI for the current user. Scan projects
 * are stored as a ZIP archive of PNG payloads plus tab-separated index files. To save a project,
 * PageDocument objects are first captured into plain PageData snapshots; SaveSnapshot then writes
 * one state folder for the live pages and one for each history step, and writes manifest.tsv last,
 * listing those history folders. Loading reverses this: the manifest header picks either the
 * version-1 legacy reader or the version-2 reader, and the version-2 reader rebuilds pages from
 * the "pages" folder and hands the undo and redo snapshot lists to the session's WorkspaceHistory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelsaTec.Scan
{
    /// <summary>
    /// Settings are public fields with defaults. Load starts from a new instance and overwrites
    /// only the keys found in the file, so a key missing from the file keeps the default set here.
    /// </summary>
    public sealed class ScanProfile
    {
        public string Name = "Document";
        public string Device = "";
        public string Source = "Flatbed";
        /// <summary>
        /// Load clamps a stored value into 75..1200, and a value that does not parse falls back to
        /// 300.
        /// </summary>
        public int Dpi = 300;
        public string ColorMode = "Color";
        /// <summary>
        /// Load clamps this into 1..1000.
        /// </summary>
        public int MaximumPages = 200;
        public string OcrLanguage = "en-US";
        public bool SearchablePdf = true;
        public string OutputPath = "";
        public string PageSize = "A4";
        /// <summary>
        /// Load clamps this into 30..100.
        /// </summary>
        public int JpegQuality = 82;
        public string Title = "Scanned document";
        public string Author = "";
        public string Subject = "";
        public string Keywords = "";
        /// <summary>
        /// On disk this and OwnerPassword appear only in "dpapi:"-prefixed protected form.
        /// Serialize refuses to write either one when it is non-empty and PdfA is set.
        /// </summary>
        public string Password = "";
        public string OwnerPassword = "";
        public string AnnotationText = "";
        public string AnnotationMode = "Text";
        public bool AllowPrinting = true;
        public bool AllowCopying = true;
        public bool AllowModifying = true;
        public bool AllowAnnotations = true;
        public bool Deskew = true;
        public bool CropWhite = true;
        public bool CleanBackground = true;
        public bool Duplex;
        public bool PdfA;
        public bool Grayscale;
        public bool BlackWhite;
        public bool RemoveBlank = true;
        public bool RemovePunchHoles;
        public bool RemoveBorders;
        public bool Descreen;
        /// <summary>
        /// Brightness and Contrast are both clamped to -100..100 on load, so a stored 250 loads as
        /// 100.
        /// </summary>
        public int Brightness;
        public int Contrast;

        /// <summary>
        /// Serialize runs before AtomicFile.Write is reached, so the PdfA/password check throws
        /// without handing the path to the writer.
        /// </summary>
        public void Save(string path)
        {
            byte[] bytes = Serialize();
            AtomicFile.Write(path, stream =>
            {
                stream.Write(bytes, 0, bytes.Length);
            });
        }

        /// <summary>
        /// Output is a header line, then one "Key&lt;TAB&gt;Base64" line per field. Each value is
        /// UTF-8 encoded and then Base64 encoded, so a tab or newline inside a value cannot split
        /// the line. For example, Dpi 300 becomes "Dpi\tMzAw". A null value is written as empty.
        /// </summary>
        internal byte[] Serialize()
        {
            // Fail closed: PDF/A is incompatible with encryption.
            if (PdfA &&
                (!string.IsNullOrEmpty(Password) ||
                 !string.IsNullOrEmpty(OwnerPassword)))
                throw new ArgumentException(
                    "SCAN-E003 PDF/A cannot be combined with a user or owner password.");

            // Numbers use the invariant culture to match the invariant parse in Integer. Booleans
            // come out of bool.ToString as "True"/"False", which bool.TryParse reads back.
            // Passwords pass through Protect first, so the Base64 wraps the prefixed protected
            // text.
            var values = new Dictionary<string, string>
            {
                {"Name",Name},{"Device",Device},{"Source",Source},{"Dpi",Dpi.ToString(CultureInfo.InvariantCulture)},
                {"ColorMode",ColorMode},{"Duplex",Duplex.ToString()},{"MaximumPages",MaximumPages.ToString(CultureInfo.InvariantCulture)},
                {"OcrLanguage",OcrLanguage},{"SearchablePdf",SearchablePdf.ToString()},{"PdfA",PdfA.ToString()},{"OutputPath",OutputPath},{"PageSize",PageSize},
                {"JpegQuality",JpegQuality.ToString(CultureInfo.InvariantCulture)},{"Title",Title},{"Author",Author},{"Subject",Subject},{"Keywords",Keywords},
                {"Password",Protect(Password)},{"OwnerPassword",Protect(OwnerPassword)},{"AnnotationText",AnnotationText},{"AnnotationMode",AnnotationMode},{"AllowPrinting",AllowPrinting.ToString()},
                {"AllowCopying",AllowCopying.ToString()},{"AllowModifying",AllowModifying.ToString()},{"AllowAnnotations",AllowAnnotations.ToString()},
                {"Deskew",Deskew.ToString()},{"CropWhite",CropWhite.ToString()},{"CleanBackground",CleanBackground.ToString()},
                {"Grayscale",Grayscale.ToString()},{"BlackWhite",BlackWhite.ToString()},{"RemoveBlank",RemoveBlank.ToString()},
                {"RemovePunchHoles",RemovePunchHoles.ToString()},{"RemoveBorders",RemoveBorders.ToString()},{"Descreen",Descreen.ToString()},
                {"Brightness",Brightness.ToString(CultureInfo.InvariantCulture)},{"Contrast",Contrast.ToString(CultureInfo.InvariantCulture)}
            };
            using (var memory = new MemoryStream())
            {
                // The UTF-8 encoding is created without a byte-order mark. leaveOpen is true, so
                // disposing the writer leaves the MemoryStream to its own using block for ToArray.
                using (var writer = new StreamWriter(memory, new UTF8Encoding(false), 4096, true))
                {
                    // Load compares the first line against this exact text, including the tab and
                    // the version number.
                    writer.WriteLine("WelsaTec Scan Profile\t1");
                    foreach (var pair in values)
                        writer.WriteLine(pair.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value ?? "")));
                    writer.Flush();
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Rejects any file whose first line is not the exact header. Each later line is split at
        /// its first tab and the value is Base64-decoded; malformed Base64 throws a FormatException
        /// from Convert. The fields are then filled through the Value, Boolean and Integer helpers,
        /// which fall back to the defaults.
        /// </summary>
        public static ScanProfile Load(string path)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0] != "WelsaTec Scan Profile\t1")
                throw new InvalidDataException("Unsupported scan profile.");
            // Keys match case-insensitively, so "dpi" sets Dpi. When a key appears twice, the
            // later line overwrites the earlier one.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int tab = lines[i].IndexOf('\t');
                // A line with no tab (-1) or with an empty key (0) is skipped silently.
                if (tab > 0)
                    values[lines[i].Substring(0, tab)] = Encoding.UTF8.GetString(Convert.FromBase64String(lines[i].Substring(tab + 1)));
            }
            var p = new ScanProfile();
            p.Name = Value(values, "Name", p.Name); p.Device = Value(values, "Device", p.Device); p.Source = Value(values, "Source", p.Source);
            p.Dpi = Integer(values, "Dpi", p.Dpi, 75, 1200); p.ColorMode = Value(values, "ColorMode", p.ColorMode); p.Duplex = Boolean(values, "Duplex", p.Duplex);
            p.MaximumPages = Integer(values, "MaximumPages", p.MaximumPages, 1, 1000); p.OcrLanguage = Value(values, "OcrLanguage", p.OcrLanguage); p.SearchablePdf = Boolean(values, "SearchablePdf", p.SearchablePdf);
            // Load does not repeat Serialize's PdfA/password check. A file that has both set
            // loads, but Save and Copy throw until one of them is cleared.
            p.PdfA = Boolean(values, "PdfA", p.PdfA);
            p.OutputPath = Value(values, "OutputPath", p.OutputPath); p.PageSize = Value(values, "PageSize", p.PageSize); p.JpegQuality = Integer(values, "JpegQuality", p.JpegQuality, 30, 100);
            p.Title = Value(values, "Title", p.Title); p.Author = Value(values, "Author", p.Author); p.Subject = Value(values, "Subject", p.Subject); p.Keywords = Value(values, "Keywords", p.Keywords);
            // Unprotect returns a value without the "dpapi:" prefix as it is. A protected value it
            // cannot decrypt, for example under another Windows account, becomes an empty
            // password.
            p.Password = Unprotect(Value(values, "Password", p.Password)); p.OwnerPassword = Unprotect(Value(values, "OwnerPassword", p.OwnerPassword)); p.AnnotationText = Value(values, "AnnotationText", p.AnnotationText); p.AnnotationMode = Value(values, "AnnotationMode", p.AnnotationMode); p.AllowPrinting = Boolean(values, "AllowPrinting", p.AllowPrinting);
            p.AllowCopying = Boolean(values, "AllowCopying", p.AllowCopying); p.AllowModifying = Boolean(values, "AllowModifying", p.AllowModifying); p.AllowAnnotations = Boolean(values, "AllowAnnotations", p.AllowAnnotations);
            p.Deskew = Boolean(values, "Deskew", p.Deskew); p.CropWhite = Boolean(values, "CropWhite", p.CropWhite); p.CleanBackground = Boolean(values, "CleanBackground", p.CleanBackground);
            p.Grayscale = Boolean(values, "Grayscale", p.Grayscale); p.BlackWhite = Boolean(values, "BlackWhite", p.BlackWhite); p.RemoveBlank = Boolean(values, "RemoveBlank", p.RemoveBlank); p.RemovePunchHoles = Boolean(values, "RemovePunchHoles", p.RemovePunchHoles); p.RemoveBorders = Boolean(values, "RemoveBorders", p.RemoveBorders); p.Descreen = Boolean(values, "Descreen", p.Descreen);
            p.Brightness = Integer(values, "Brightness", p.Brightness, -100, 100); p.Contrast = Integer(values, "Contrast", p.Contrast, -100, 100);
            return p;
        }

        /// <summary>
        /// Makes a deep copy by saving to a uniquely named temporary file and loading it back, then
        /// renames the result. It throws in the same cases as Serialize. Errors while deleting the
        /// temporary file are swallowed, so they cannot replace the result or the original
        /// exception.
        /// </summary>
        public ScanProfile Copy(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "WelsaTec-profile-" + Guid.NewGuid().ToString("N") + ".uvprofile");
            try { Save(path); var p = Load(path); p.Name = name; return p; }
            finally { try { File.Delete(path); } catch { } }
        }
        /// <summary>
        /// An absent key returns the fallback. A present key returns its stored string even when
        /// that string is empty.
        /// </summary>
        static string Value(IDictionary<string, string> v, string key, string fallback) { string value; return v.TryGetValue(key, out value) ? value : fallback; }
        /// <summary>
        /// A value that bool.TryParse rejects, such as "yes", keeps the fallback.
        /// </summary>
        static bool Boolean(IDictionary<string, string> v, string key, bool fallback) { bool value; return v.ContainsKey(key) && bool.TryParse(v[key], out value) ? value : fallback; }
        /// <summary>
        /// A non-numeric value returns the fallback unclamped. A parsed value is clamped:
        /// MaximumPages "5000" gives Min(1000, 5000) = 1000, and "-3" gives Max(1, -3) = 1.
        /// </summary>
        static int Integer(IDictionary<string, string> v, string key, int fallback, int min, int max) { int value; return !v.ContainsKey(key) || !int.TryParse(v[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? fallback : Math.Max(min, Math.Min(max, value)); }
        /// <summary>
        /// Extra entropy mixed into every Protect and Unprotect call. Unprotect must use the same
        /// bytes, so changing them makes stored passwords load as empty.
        /// </summary>
        static readonly byte[] SecretEntropy = Encoding.UTF8.GetBytes("WelsaTec Scan Profile v1");
        /// <summary>
        /// An empty password stays empty with no prefix, so Unprotect returns "" for it directly.
        /// </summary>
        static string Protect(string value) { return string.IsNullOrEmpty(value) ? "" : "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), SecretEntropy, DataProtectionScope.CurrentUser)); }
        /// <summary>
        /// Substring(6) skips the six-character "dpapi:" prefix. Any failure, including bad Base64,
        /// yields an empty string instead of an exception.
        /// </summary>
        static string Unprotect(string value) { if (string.IsNullOrEmpty(value)) return ""; if (!value.StartsWith("dpapi:", StringComparison.Ordinal)) return value; try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(6)), SecretEntropy, DataProtectionScope.CurrentUser)); } catch { return ""; } }
    }

    public static class ScanProject
    {
        /// <summary>
        /// A single process-wide lock that serializes every SaveSnapshot call, so two saves never
        /// write archives at the same time.
        /// </summary>
        static readonly object SaveGate = new object();

        /// <summary>
        /// A plain snapshot of one page: the PNG bytes of the original and current images, plus
        /// that page's undo and redo image stacks. WriteState and Clone treat null stacks as empty.
        /// </summary>
        internal sealed class PageData
        {
            public byte[] Original;
            public byte[] Current;
            public string SourceName;
            public byte[][] Undo;
            public byte[][] Redo;
        }

        /// <summary>
        /// Returned by LoadSession. For version-1 files, History stays as the fresh instance
        /// created here.
        /// </summary>
        public sealed class Session
        {
            public List<PageDocument> Pages = new List<PageDocument>();
            public WorkspaceHistory History = new WorkspaceHistory();
        }

        /// <summary>
        /// Built on every read under the per-user local application data folder. Reading it does
        /// not create the directory.
        /// </summary>
        public static string RecoveryPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelsaTec", "Scan", "Recovery", "autosave.uvscan");
            }
        }

        public static void Save(string path, IList<PageDocument> pages)
        {
            Save(path, pages, null);
        }

        /// <summary>
        /// Pages are captured before writing, so the archive is built from copied PNG bytes rather
        /// than from the live documents.
        /// </summary>
        public static void Save(
            string path,
            IList<PageDocument> pages,
            WorkspaceHistory history)
        {
            if (pages == null)
                throw new ArgumentNullException("pages");
            SaveSnapshot(path, Capture(pages), history);
        }

        /// <summary>
        /// Clones the original and current byte arrays, so later edits to a page do not change the
        /// snapshot. A null page throws, and page order is preserved. Undo and redo stacks are
        /// stored as ExportUndo and ExportRedo return them.
        /// </summary>
        internal static PageData[] Capture(IEnumerable<PageDocument> pages)
        {
            var values = new List<PageData>();
            foreach (var page in pages)
            {
                if (page == null)
                    throw new InvalidDataException("Project contains an invalid page.");
                values.Add(new PageData
                {
                    Original = (byte[])page.OriginalPng.Clone(),
                    Current = (byte[])page.CurrentPng.Clone(),
                    SourceName = page.SourceName,
                    Undo = page.ExportUndo(),
                    Redo = page.ExportRedo()
                });
            }
            return values.ToArray();
        }

        /// <summary>
        /// Makes a deep copy, including every stacked image. Null stacks become empty arrays, so
        /// the clone's Undo and Redo are never null.
        /// </summary>
        internal static PageData Clone(PageData value)
        {
            return new PageData
            {
                Original = (byte[])value.Original.Clone(),
                Current = (byte[])value.Current.Clone(),
                SourceName = value.SourceName,
                Undo = Clone(value.Undo),
                Redo = Clone(value.Redo)
            };
        }

        static byte[][] Clone(byte[][] values)
        {
            return values == null
                ? new byte[0][]
                : values.Select(x => (byte[])x.Clone()).ToArray();
        }

        /// <summary>
        /// Creates one PageDocument per snapshot in the same order. ToList runs the conversion
        /// immediately, not lazily.
        /// </summary>
        internal static List<PageDocument> Restore(IEnumerable<PageData> values)
        {
            return values.Select(x => PageDocument.FromEncoded(
                x.Original, x.Current, x.SourceName, x.Undo, x.Redo)).ToList();
        }

        internal static void SaveSnapshot(string path, IList<PageData> pages)
        {
            SaveSnapshot(path, pages, null);
        }

        /// <summary>
        /// While holding SaveGate, writes the archive through AtomicFile.Write. The live pages go
        /// to the "pages" folder, each history state goes to its own folder, and the manifest comes
        /// last. A null history writes a manifest with only the header, so loading yields empty
        /// undo and redo lists.
        /// </summary>
        internal static void SaveSnapshot(
            string path,
            IList<PageData> pages,
            WorkspaceHistory history)
        {
            if (pages == null)
                throw new ArgumentNullException("pages");

            lock (SaveGate)
            {
                AtomicFile.Write(path, output =>
                {
                    // leaveOpen is true: disposing the archive at the end of this block finishes
                    // the ZIP but leaves the output stream open for AtomicFile.Write.
                    using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true, Encoding.UTF8))
                    {
                        // LoadSession reads this folder name directly instead of taking it from
                        // the manifest.
                        WriteState(archive, "pages", pages);
                        var manifest = new StringBuilder("WelsaTec Scan Project\t2\n");
                        if (history != null)
                        {
                            var undo = history.ExportUndo();
                            var redo = history.ExportRedo();
                            for (int stateIndex = 0; stateIndex < undo.Count; stateIndex++)
                            {
                                // The folder comes from the history position; the third undo
                                // state, for example, goes to "history/undo-002". The loader takes
                                // folder names from the manifest line, not from this pattern.
                                string folder = "history/undo-" + stateIndex.ToString("D3");
                                WriteState(archive, folder, undo[stateIndex]);
                                manifest.Append("undo\t").Append(folder).Append('\n');
                            }
                            for (int stateIndex = 0; stateIndex < redo.Count; stateIndex++)
                            {
                                string folder = "history/redo-" + stateIndex.ToString("D3");
                                WriteState(archive, folder, redo[stateIndex]);
                                manifest.Append("redo\t").Append(folder).Append('\n');
                            }
                        }
                        // Written after every folder it lists. LoadSession rejects an archive
                        // without this entry.
                        Write(archive, "manifest.tsv", Encoding.UTF8.GetBytes(manifest.ToString()));
                    }
                });
            }
        }

        /// <summary>
        /// Writes the image entries for each page, then one state.tsv index. For folder "pages",
        /// page 2 with one undo image produces "pages/page-000002-original.png", "-current.png" and
        /// "-undo-000.png", plus the line
        /// "2&lt;TAB&gt;name&lt;TAB&gt;pages/page-000002&lt;TAB&gt;1&lt;TAB&gt;0".
        /// </summary>
        static void WriteState(ZipArchive archive, string folder, IList<PageData> pages)
        {
            var state = new StringBuilder("WelsaTec Scan Pages\t2\n");
            for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                var page = pages[pageIndex];
                // Each page is checked just before its entries are written, so an invalid page
                // throws partway through the archive inside the AtomicFile.Write callback.
                if (page == null || page.Original == null || page.Current == null)
                    throw new InvalidDataException("Project contains an invalid page.");
                string pageFolder = folder + "/page-" + pageIndex.ToString("D6");
                Write(archive, pageFolder + "-original.png", page.Original);
                Write(archive, pageFolder + "-current.png", page.Current);
                int undo = page.Undo == null ? 0 : page.Undo.Length;
                int redo = page.Redo == null ? 0 : page.Redo.Length;
                for (int i = 0; i < undo; i++)
                    Write(
                        archive,
                        pageFolder + "-undo-" + i.ToString("D3") + ".png",
                        page.Undo[i]);
                for (int i = 0; i < redo; i++)
                    Write(
                        archive,
                        pageFolder + "-redo-" + i.ToString("D3") + ".png",
                        page.Redo[i]);
                // The leading index is written but ReadState never reads it, so pages come back in
                // line order. A null source name is saved as "Scan".
                state.Append(pageIndex).Append('\t')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(page.SourceName ?? "Scan"))).Append('\t')
                    .Append(pageFolder).Append('\t')
                    .Append(undo).Append('\t')
                    .Append(redo).Append('\n');
            }
            Write(archive, folder + "/state.tsv", Encoding.UTF8.GetBytes(state.ToString()));
        }

        /// <summary>
        /// Returns only the pages and drops any loaded history.
        /// </summary>
        public static List<PageDocument> Load(string path)
        {
            return LoadSession(path).Pages;
        }

        public static Session LoadSession(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Scan project not found.", path);
            var session = new Session();
            // FileShare.Read lets other readers open the file while it is being loaded.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                var manifestEntry = archive.GetEntry("manifest.tsv") ??
                    throw new InvalidDataException("Project manifest is missing.");
                var manifest = Text(manifestEntry);
                // Removing carriage returns lets CRLF text still match the exact header strings.
                string[] lines = manifest.Replace("\r", "").Split('\n');
                if (lines.Length == 0)
                    throw new InvalidDataException("Unsupported scan project version.");
                // Version-1 archives carry no history, so History stays empty.
                if (lines[0] == "WelsaTec Scan Project\t1")
                {
                    session.Pages = LoadLegacy(archive, lines);
                    return session;
                }
                if (lines[0] != "WelsaTec Scan Project\t2")
                    throw new InvalidDataException("Unsupported scan project version.");
                // Any missing entry or malformed record, whether in the pages or in a history
                // folder, throws InvalidDataException, and no session is returned.
                session.Pages = Restore(ReadState(archive, "pages"));
                var undo = new List<PageData[]>();
                var redo = new List<PageData[]>();
                // Blank lines are skipped, a line without exactly two fields throws, and a
                // two-field line with any tag other than "undo" or "redo" is ignored. The states
                // are collected in manifest order, which matches the order SaveSnapshot wrote
                // them.
                for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
                {
                    if (string.IsNullOrWhiteSpace(lines[lineIndex]))
                        continue;
                    var fields = lines[lineIndex].Split('\t');
                    if (fields.Length != 2)
                        throw new InvalidDataException("Invalid project history record.");
                    if (fields[0] == "undo")
                        undo.Add(ReadState(archive, fields[1]));
                    else if (fields[0] == "redo")
                        redo.Add(ReadState(archive, fields[1]));
                }
                session.History.Import(undo, redo);
            }
            return session;
        }

        /// <summary>
        /// Reverses WriteState for one folder. Each page record needs five fields and undo and redo
        /// counts between 0 and 60. Every PNG it names must exist, or ReadRequired throws. For
        /// example, the record with prefix "pages/page-000002" and counts 1 and 0 reads the
        /// original, current and "-undo-000.png" entries.
        /// </summary>
        static PageData[] ReadState(ZipArchive archive, string folder)
        {
            var stateEntry = archive.GetEntry(folder + "/state.tsv") ??
                throw new InvalidDataException("Project page state is missing.");
            string[] lines = Text(stateEntry).Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0] != "WelsaTec Scan Pages\t2")
                throw new InvalidDataException("Invalid project page state.");
            var values = new List<PageData>();
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                if (string.IsNullOrWhiteSpace(lines[lineIndex])) continue;
                var fields = lines[lineIndex].Split('\t');
                if (fields.Length != 5) throw new InvalidDataException("Invalid project page record.");
                int undoCount, redoCount;
                if (!int.TryParse(fields[3], out undoCount) || !int.TryParse(fields[4], out redoCount) ||
                    undoCount < 0 || redoCount < 0 || undoCount > 60 || redoCount > 60)
                    throw new InvalidDataException("Invalid page history count.");
                var page = new PageData
                {
                    SourceName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1])),
                    Original = ReadRequired(archive, fields[2] + "-original.png"),
                    Current = ReadRequired(archive, fields[2] + "-current.png"),
                    Undo = new byte[undoCount][],
                    Redo = new byte[redoCount][]
                };
                for (int stateIndex = 0; stateIndex < undoCount; stateIndex++)
                    page.Undo[stateIndex] = ReadRequired(
                        archive,
                        fields[2] + "-undo-" + stateIndex.ToString("D3") + ".png");
                for (int stateIndex = 0; stateIndex < redoCount; stateIndex++)
                    page.Redo[stateIndex] = ReadRequired(
                        archive,
                        fields[2] + "-redo-" + stateIndex.ToString("D3") + ".png");
                values.Add(page);
            }
            return values.ToArray();
        }

        /// <summary>
        /// A version-1 record has three fields: a first field that is not read, the Base64 source
        /// name, and the entry prefix. Pages are rebuilt without undo or redo stacks.
        /// </summary>
        static List<PageDocument> LoadLegacy(ZipArchive archive, string[] lines)
        {
            var pages = new List<PageDocument>();
            for (int pageIndex = 1; pageIndex < lines.Length; pageIndex++)
            {
                if (string.IsNullOrWhiteSpace(lines[pageIndex]))
                    continue;
                var fields = lines[pageIndex].Split('\t');
                if (fields.Length != 3)
                    throw new InvalidDataException("Invalid legacy project page record.");
                pages.Add(PageDocument.FromEncoded(
                    ReadRequired(archive, fields[2] + "-original.png"),
                    ReadRequired(archive, fields[2] + "-current.png"),
                    Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]))));
            }
            return pages;
        }

        /// <summary>
        /// Byte-order-mark detection is on, so a BOM is consumed and does not end up in front of
        /// the header text that gets compared.
        /// </summary>
        static string Text(ZipArchiveEntry entry)
        {
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Throws InvalidDataException naming the missing entry instead of returning null.
        /// </summary>
        static byte[] ReadRequired(ZipArchive archive, string name)
        {
            var entry = archive.GetEntry(name);
            if (entry == null)
                throw new InvalidDataException("Project payload is missing: " + name);
            return Read(entry);
        }
        /// <summary>
        /// Each call adds a new entry and writes the whole array at once; the value must not be
        /// null.
        /// </summary>
        static void Write(ZipArchive archive, string name, byte[] value)
        {
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (var stream = entry.Open()) stream.Write(value, 0, value.Length);
        }
        /// <summary>
        /// Decompresses the whole entry into memory and returns the bytes.
        /// </summary>
        static byte[] Read(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}

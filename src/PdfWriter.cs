/*
 * Turns scanned pages into PDF output. Save picks a route. With a password, it writes an
 * unencrypted PDF into a private staging folder through OcrBridge or Write and then passes it to
 * QpdfSecurity.Encrypt. Without a password, searchable or PDF/A output goes to OcrBridge and plain
 * output goes to Write through AtomicFile.Write. Write builds a PDF 1.4 file by hand: catalog,
 * page tree, a fixed block of objects per page holding one JPEG, an info dictionary, and a
 * cross-reference table built from offsets recorded as each object is written. PdfSecurity derives
 * RC4 keys from passwords and the file identifier and transforms strings and stream bytes per
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WelsaTec.Scan
{
    public sealed class PdfOptions
    {
        /// <summary>
        /// EncodeJpeg clamps this to 30..100 before encoding.
        /// </summary>
        public int JpegQuality = 82;
        /// <summary>
        /// "A4" and "Letter" are fixed sizes. Any other value sizes the page from the image's
        /// pixels and resolution, and only "Match" also turns off the landscape swap.
        /// </summary>
        public string PageSize = "Match";
        public string Title = "Scanned document";
        public string Author = "";
        public string Subject = "";
        public string Keywords = "";
        public string Password = "";
        public string OwnerPassword = "";
        public string AnnotationText = "";
        /// <summary>
        /// "Highlight", "Rectangle" or "Square" choose those shapes, compared case-insensitively.
        /// Any other value, or null, produces a Text note.
        /// </summary>
        public string AnnotationMode = "Text";
        public bool AllowPrinting = true;
        public bool AllowCopying = true;
        public bool AllowModifying = true;
        public bool AllowAnnotations = true;
        public bool Searchable;
        public bool PdfA;
        public string OcrLanguage = "en-US";
        /// <summary>
        /// Write clamps this to between 0 and a quarter of the page's shorter side.
        /// </summary>
        public double MarginPoints = 12d;
    }

    public static class PdfWriter
    {
        public static void Save(string path, IList<PageDocument> pages, PdfOptions options) { Save(path, pages, options, CancellationToken.None); }
        public static void Save(string path, IList<PageDocument> pages, PdfOptions options, CancellationToken token)
        {
            // Rejects null or empty page lists before any file or folder is touched.
            if (pages == null || pages.Count == 0) throw new InvalidOperationException("At least one page is required.");
            options = options ?? new PdfOptions();
            // Checked before the password branch, so this combination fails without creating a
            // staging folder.
            if (options.PdfA && !string.IsNullOrEmpty(options.Password)) throw new InvalidOperationException("SCAN-E055 PDF/A cannot be encrypted; disable PDF/A or remove the password.");
            if (!string.IsNullOrEmpty(options.Password))
            {
                // A GUID-named staging folder keeps the unencrypted intermediate apart from other
                // saves; it is removed in the finally block.
                string stage = Path.Combine(Path.GetTempPath(), "WelsaTec", "Scan", "plain-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                string plain = Path.Combine(stage, "plain.pdf");
                try
                {
                    // The copy has no passwords, which Write requires; the original options,
                    // passwords included, go only to Encrypt.
                    PdfOptions unsecured = CopyWithoutPassword(options);
                    if (options.Searchable) OcrBridge.Export(plain, pages, unsecured, token);
                    else AtomicFile.Write(plain, delegate(Stream stream) { Write(stream, pages, unsecured, token); });
                    // Checked after the plain file is written, so a cancelled save never reaches
                    // the encryption step that writes to path.
                    token.ThrowIfCancellationRequested();
                    QpdfSecurity.Encrypt(plain, path, options, token);
                }
                finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
                return;
            }
            if (options.Searchable || options.PdfA)
            {
                OcrBridge.Export(path, pages, options, token);
                return;
            }
            AtomicFile.Write(path, delegate(Stream stream) { Write(stream, pages, options, token); });
        }

        /// <summary>
        /// Copies every option field except Password and OwnerPassword, which keep their empty
        /// defaults.
        /// </summary>
        private static PdfOptions CopyWithoutPassword(PdfOptions o)
        {
            return new PdfOptions { JpegQuality = o.JpegQuality, PageSize = o.PageSize, Title = o.Title, Author = o.Author, Subject = o.Subject, Keywords = o.Keywords,
                AnnotationText = o.AnnotationText, AnnotationMode = o.AnnotationMode, Searchable = o.Searchable, PdfA = o.PdfA, OcrLanguage = o.OcrLanguage, MarginPoints = o.MarginPoints,
                AllowPrinting = o.AllowPrinting, AllowCopying = o.AllowCopying, AllowModifying = o.AllowModifying, AllowAnnotations = o.AllowAnnotations };
        }

        public static void Write(Stream stream, IList<PageDocument> pages, PdfOptions options) { Write(stream, pages, options, CancellationToken.None); }
        /// <summary>
        /// Writes the whole file in one forward pass and records each object's byte offset as it
        /// goes, so the stream must report Position.
        /// </summary>
        public static void Write(Stream stream, IList<PageDocument> pages, PdfOptions options, CancellationToken token)
        {
            if (stream == null || !stream.CanWrite) throw new ArgumentException("A writable stream is required.");
            options = options ?? new PdfOptions();
            if (!string.IsNullOrEmpty(options.Password)) throw new InvalidOperationException("SCAN-E056 Encrypted PDFs must be written through PdfWriter.Save so AES-256 can be applied safely.");
            // Object numbers are fixed up front. 1 is the catalog and 2 the page tree, then each
            // page takes 3 objects (page, content, image) or 4 with an annotation. The info
            // dictionary follows them all. Example: 2 pages without annotations put pages at 3 and
            // 6 and info at 9.
            bool annotationObjects = !string.IsNullOrWhiteSpace(options.AnnotationText);
            int objectsPerPage = annotationObjects ? 4 : 3;
            int infoId = 3 + pages.Count * objectsPerPage;
            int encryptId = string.IsNullOrEmpty(options.Password) ? 0 : infoId + 1;
            int totalObjects = encryptId == 0 ? infoId : encryptId;
            // Index 0 stays unused because cross-reference entry 0 is the free-list head.
            long[] offsets = new long[totalObjects + 1];
            // The 16-byte identifier goes into the trailer /ID and is also an input to
            // PdfSecurity's key derivation.
            byte[] fileId = FileIdentifier();
            PdfSecurity security = encryptId == 0 ? null : new PdfSecurity(options.Password, options.OwnerPassword, fileId);
            // The second header line has bytes above 127, written through code page 1252, which
            // marks the file as binary.
            WriteAscii(stream, "%PDF-1.4" + "\n" + "%âãÏÓ" + "\n");
            WriteObject(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
            // Each kid points at the first object of its page's block.
            string kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(delegate(int i) { return (3 + i * objectsPerPage).ToString(CultureInfo.InvariantCulture) + " 0 R"; }));
            WriteObject(stream, offsets, 2, "<< /Type /Pages /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " /Kids [ " + kids + " ] >>");
            for (int i = 0; i < pages.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                int page = 3 + i * objectsPerPage, content = page + 1, image = page + 2, annot = annotationObjects ? page + 3 : 0;
                using (Bitmap bitmap = pages[i].OpenBitmap())
                {
                    byte[] jpeg = EncodeJpeg(bitmap, options.JpegQuality);
                    double width; double height;
                    GetPageSize(bitmap, options.PageSize, out width, out height);
                    // For Letter (612x792) with the default 12-point margin, min(198, 12) gives
                    // 12; a negative margin becomes 0.
                    double margin = Math.Max(0d, Math.Min(Math.Min(width, height) / 4d, options.MarginPoints));
                    double availableW = width - margin * 2d; double availableH = height - margin * 2d;
                    // Fits the image inside the margins while keeping its aspect ratio. A
                    // 2550x3300 bitmap on Letter gives min(588/2550, 768/3300) = 0.2306, so it is
                    // drawn at 588x760.94.
                    double scale = Math.Min(availableW / bitmap.Width, availableH / bitmap.Height);
                    double contentW = bitmap.Width * scale; double contentH = bitmap.Height * scale;
                    // Centres the image. In that example left is 12 and bottom is (792 - 760.94) /
                    // 2 = 15.53.
                    double left = (width - contentW) / 2d; double bottom = (height - contentH) / 2d;
                    string annots = annotationObjects ? " /Annots [" + annot + " 0 R]" : "";
                    string pageObject = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(width) + " " + Number(height) + "] /Resources << /XObject << /Im1 " + image + " 0 R >> >> /Contents " + content + " 0 R" + annots + " >>";
                    WriteObject(stream, offsets, page, pageObject);
                    // The cm matrix stretches the image's unit square to the content size and
                    // moves it to left/bottom, and q/Q keep that change local to this stream.
                    byte[] contentBytes = Encoding.ASCII.GetBytes("q\n" + Number(contentW) + " 0 0 " + Number(contentH) + " " + Number(left) + " " + Number(bottom) + " cm\n/Im1 Do\nQ\n");
                    // The {0} placeholder is filled with the length of the bytes actually written,
                    // after any transform.
                    WriteStreamObject(stream, offsets, content, "<< /Length {0} >>", contentBytes, security);
                    string imageInfo = "<< /Type /XObject /Subtype /Image /Width " + bitmap.Width.ToString(CultureInfo.InvariantCulture) +
                        " /Height " + bitmap.Height.ToString(CultureInfo.InvariantCulture) +
                        " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {0} >>";
                    WriteStreamObject(stream, offsets, image, imageInfo, jpeg, security);
                    if (annotationObjects) WriteObject(stream, offsets, annot, Annotation(options, annot, width, height, security));
                }
            }
            // UTC time with a Z suffix, formatted invariantly for the PDF date string.
            string date = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
            string info = "<< /Title " + PdfString(options.Title, infoId, security) + " /Author " + PdfString(options.Author, infoId, security) + " /Subject " + PdfString(options.Subject, infoId, security) + " /Keywords " + PdfString(options.Keywords, infoId, security) + " /Creator " + PdfString("WelsaTec Scan", infoId, security) + " /Producer " + PdfString("WelsaTec Scan", infoId, security) + " /CreationDate " + PdfString("D:" + date, infoId, security) + " >>";
            WriteObject(stream, offsets, infoId, info);
            if (security != null) WriteObject(stream, offsets, encryptId, security.Dictionary);
            // The cross-reference offset is taken before the table is written, and startxref
            // reports it.
            long xrefOffset = stream.Position;
            // Entry 0 is the required free entry with generation 65535.
            WriteAscii(stream, "xref\n0 " + (totalObjects + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
            // Each entry is ten-digit offset, space, generation, space, type, space and newline,
            // giving the fixed 20-byte width readers expect.
            for (int id = 1; id <= totalObjects; id++) WriteAscii(stream, offsets[id].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n " + "\n");
            string fileIdHex = Hex(fileId);
            // The same identifier is used for both /ID entries.
            WriteAscii(stream, "trailer" + "\n" + "<< /Size " + (totalObjects + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R" + " /Info " + infoId + " 0 R" + (security == null ? "" : " /Encrypt " + encryptId + " 0 R") + " /ID [<" + fileIdHex + "><" + fileIdHex + ">] >>" + "\n" + "startxref" + "\n" + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n" + "%%EOF" + "\n");
        }

        /// <summary>
        /// Positions are in points measured down from the page top with 36-point side insets. On a
        /// 792-point-high page a highlight spans y 696..738, a square 648..738, and a text note is
        /// a 24-point box at 714..738.
        /// </summary>
        private static string Annotation(PdfOptions options, int id, double width, double height, PdfSecurity security)
        {
            string text = PdfString(options.AnnotationText, id, security);
            string mode = options.AnnotationMode ?? "Text";
            if (mode.Equals("Highlight", StringComparison.OrdinalIgnoreCase))
            {
                double bottom = height - 54d - 42d;
                double top = height - 54d;
                return "<< /Type /Annot /Subtype /Highlight /Rect [36 " + Number(bottom) + " " + Number(width - 36d) + " " + Number(top) + "] /QuadPoints [36 " + Number(top) + " " + Number(width - 36d) + " " + Number(top) + " 36 " + Number(bottom) + " " + Number(width - 36d) + " " + Number(bottom) + "] /C [1 0.85 0] /Contents " + text + " >>";
            }
            if (mode.Equals("Rectangle", StringComparison.OrdinalIgnoreCase) || mode.Equals("Square", StringComparison.OrdinalIgnoreCase))
            {
                return "<< /Type /Annot /Subtype /Square /Rect [36 " + Number(height - 144d) + " " + Number(width - 36d) + " " + Number(height - 54d) + "] /C [0.85 0.1 0.1] /BS << /W 2 >> /Contents " + text + " >>";
            }
            // The fallback Text note uses Author as its title.
            return "<< /Type /Annot /Subtype /Text /Rect [36 " + Number(height - 78d) + " 60 " + Number(height - 54d) + "] /Contents " + text + " /T " + PdfString(options.Author, id, security) + " /Open false >>";
        }

        /// <summary>
        /// Performs the full JPEG encode for every page, so it costs about as much as writing. Two
        /// pages encoding to 300,000 and 250,000 bytes give 2048 + 300,900 + 250,900 = 553,848.
        /// </summary>
        public static long EstimateBytes(IList<PageDocument> pages, int jpegQuality)
        {
            long estimate = 2048;
            foreach (PageDocument page in pages)
            {
                using (Bitmap b = page.OpenBitmap()) estimate += EncodeJpeg(b, jpegQuality).Length + 900;
            }
            return estimate;
        }

        /// <summary>
        /// In the computed branch, 2550 pixels at 300 dpi gives 2550 * 72 / 300 = 612 points.
        /// Resolutions below 72 are treated as 300 dpi, and each side is clamped to 72..14400
        /// points.
        /// </summary>
        private static void GetPageSize(Bitmap bitmap, string mode, out double width, out double height)
        {
            bool landscapeImage = bitmap.Width > bitmap.Height;
            if (string.Equals(mode, "A4", StringComparison.OrdinalIgnoreCase)) { width = 595.28d; height = 841.89d; }
            else if (string.Equals(mode, "Letter", StringComparison.OrdinalIgnoreCase)) { width = 612d; height = 792d; }
            else
            {
                double dpiX = bitmap.HorizontalResolution >= 72f ? bitmap.HorizontalResolution : 300f;
                double dpiY = bitmap.VerticalResolution >= 72f ? bitmap.VerticalResolution : 300f;
                width = Math.Max(72d, Math.Min(14400d, bitmap.Width * 72d / dpiX));
                height = Math.Max(72d, Math.Min(14400d, bitmap.Height * 72d / dpiY));
            }
            // A portrait fixed size is turned sideways for a landscape image, except when the mode
            // is "Match".
            if (landscapeImage && height > width && !string.Equals(mode, "Match", StringComparison.OrdinalIgnoreCase))
            {
                double t = width; width = height; height = t;
            }
        }

        private static byte[] EncodeJpeg(Bitmap bitmap, int quality)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // First throws if no JPEG encoder is registered.
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(delegate(ImageCodecInfo x) { return x.FormatID == ImageFormat.Jpeg.Guid; });
                using (EncoderParameters parameters = new EncoderParameters(1)) { parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Math.Max(30, Math.Min(100, quality))); bitmap.Save(stream, codec, parameters); }
                return stream.ToArray();
            }
        }

        private static void WriteObject(Stream stream, long[] offsets, int id, string body)
        {
            // The offset is taken before "id 0 obj" is written, so the cross-reference entry
            // points at the object header.
            offsets[id] = stream.Position;
            WriteAscii(stream, id.ToString(CultureInfo.InvariantCulture) + " 0 obj" + "\n" + body + "\n" + "endobj" + "\n");
        }

        private static void WriteStreamObject(Stream stream, long[] offsets, int id, string dictionary, byte[] bytes, PdfSecurity security)
        {
            // The transform runs before the length is formatted, so /Length always matches the
            // written bytes.
            if (security != null) bytes = security.Transform(id, bytes);
            offsets[id] = stream.Position;
            WriteAscii(stream, id.ToString(CultureInfo.InvariantCulture) + " 0 obj" + "\n" + string.Format(CultureInfo.InvariantCulture, dictionary, bytes.Length) + "\n" + "stream" + "\n");
            stream.Write(bytes, 0, bytes.Length);
            WriteAscii(stream, "\n" + "endstream" + "\n" + "endobj" + "\n");
        }

        private static string PdfString(string value, int id, PdfSecurity security)
        {
            value = value ?? "";
            // Unencrypted printable ASCII becomes a literal string. The backslash is escaped first
            // so the backslashes added for parentheses are not doubled.
            if (security == null && value.All(delegate(char c) { return c >= 32 && c <= 126; })) return "(" + value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            // Any other text becomes UTF-16BE after an FE FF byte-order mark, written as a hex
            // string, so "Café" gives <FEFF0043006100660065>.
            byte[] utf = Encoding.BigEndianUnicode.GetBytes(value);
            byte[] bytes = new byte[utf.Length + 2];
            bytes[0] = 0xfe; bytes[1] = 0xff;
            Buffer.BlockCopy(utf, 0, bytes, 2, utf.Length);
            if (security != null) bytes = security.Transform(id, bytes);
            return "<" + Hex(bytes) + ">";
        }

        private static byte[] FileIdentifier()
        {
            // Hashes a new GUID plus the current tick count and keeps the first 16 bytes.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N") + DateTime.UtcNow.Ticks)).Take(16).ToArray();
        }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        private static void WriteAscii(Stream stream, string text) { byte[] bytes = Encoding.GetEncoding(1252).GetBytes(text); stream.Write(bytes, 0, bytes.Length); }
        /// <summary>
        /// Up to three decimals with the invariant culture, so 15.5345 prints as "15.535" and 612
        /// as "612".
        /// </summary>
        private static string Number(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Derives a 5-byte file key with MD5 from the padded user password, the RC4-encrypted owner
    /// value, the permission value and the file identifier. Dictionary holds the resulting /Encrypt
    /// entry, and Transform encrypts one object's bytes with a key derived from that object's
    /// number.
    /// </summary>
    internal sealed class PdfSecurity
    {
        private readonly byte[] fileKey;
        private static readonly byte[] Padding = new byte[] { 0x28,0xBF,0x4E,0x5E,0x4E,0x75,0x8A,0x41,0x64,0x00,0x4E,0x56,0xFF,0xFA,0x01,0x08,0x2E,0x2E,0x00,0xB6,0xD0,0x68,0x3E,0x80,0x2F,0x0C,0xA9,0xFE,0x64,0x53,0x69,0x7A };
        public string Dictionary { get; private set; }
        public PdfSecurity(string userPassword, string ownerPassword, byte[] fileId)
        {
            // An empty owner password falls back to the user password.
            byte[] owner = Pad(string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword);
            byte[] ownerKey;
            using (MD5 md5 = MD5.Create()) ownerKey = md5.ComputeHash(owner).Take(5).ToArray();
            byte[] ownerValue = Rc4(ownerKey, Pad(userPassword));
            const int permissions = -44;
            List<byte> seed = new List<byte>(Pad(userPassword)); seed.AddRange(ownerValue);
            // The permission value is appended as four little-endian bytes.
            seed.Add(unchecked((byte)permissions)); seed.Add(unchecked((byte)(permissions >> 8))); seed.Add(unchecked((byte)(permissions >> 16))); seed.Add(unchecked((byte)(permissions >> 24)));
            seed.AddRange(fileId);
            // Five bytes of the hash form the key, matching /Length 40 in Dictionary.
            using (MD5 md5 = MD5.Create()) fileKey = md5.ComputeHash(seed.ToArray()).Take(5).ToArray();
            byte[] userValue = Rc4(fileKey, Padding);
            Dictionary = "<< /Filter /Standard /V 1 /R 2 /Length 40 /O <" + Hex(ownerValue) + "> /U <" + Hex(userValue) + "> /P " + permissions.ToString(CultureInfo.InvariantCulture) + " >>";
        }
        public byte[] Transform(int objectId, byte[] value)
        {
            List<byte> data = new List<byte>(fileKey);
            // The key input is the file key, the low three bytes of the object number and two zero
            // bytes for generation 0. The hash is cut to min(5 + 5, 16) = 10 bytes.
            data.Add((byte)objectId); data.Add((byte)(objectId >> 8)); data.Add((byte)(objectId >> 16)); data.Add(0); data.Add(0);
            byte[] key;
            using (MD5 md5 = MD5.Create()) key = md5.ComputeHash(data.ToArray()).Take(Math.Min(fileKey.Length + 5, 16)).ToArray();
            return Rc4(key, value);
        }
        /// <summary>
        /// Passwords are cut to 32 bytes or filled up from Padding, so a 5-byte password is
        /// followed by Padding's first 27 bytes.
        /// </summary>
        private static byte[] Pad(string password)
        {
            byte[] raw = Encoding.GetEncoding(1252).GetBytes(password ?? "");
            byte[] output = new byte[32];
            int count = Math.Min(32, raw.Length);
            Buffer.BlockCopy(raw, 0, output, 0, count);
            Buffer.BlockCopy(Padding, 0, output, count, 32 - count);
            return output;
        }
        /// <summary>
        /// Builds the RC4 state from the key, then XORs each input byte with the next keystream
        /// byte, so the same call encrypts and decrypts. The key must not be empty, because of i %
        /// key.Length, while an empty input gives an empty result.
        /// </summary>
        private static byte[] Rc4(byte[] key, byte[] input)
        {
            byte[] s = Enumerable.Range(0, 256).Select(delegate(int i) { return (byte)i; }).ToArray();
            byte[] output = new byte[input.Length];
            int j = 0;
            for (int i = 0; i < 256; i++) { j = (j + s[i] + key[i % key.Length]) & 255; byte t = s[i]; s[i] = s[j]; s[j] = t; }
            int a = 0; j = 0;
            for (int n = 0; n < input.Length; n++)
            {
                a = (a + 1) & 255; j = (j + s[a]) & 255;
                byte t = s[a]; s[a] = s[j]; s[j] = t;
                output[n] = (byte)(input[n] ^ s[(s[a] + s[j]) & 255]);
            }
            return output;
        }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
    }
}

/*
 * Appends an incremental update to an existing PDF: the original bytes stay unchanged, new
 * versions of objects follow them, and a new cross-reference section whose /Prev points to the old
 * one closes the file. The file is read as Latin-1 text so that regexes can find the last trailer,
 * the catalog, the page objects and the highest object number. A new info dictionary is always
 * written; the PdfA option adds XMP metadata, an sRGB output intent, catalog keys and replacement
 * ToUnicode maps; annotation text adds an annotation to the first page object. New object numbers
 * come from one counter, maxExisting, and the finished file is produced in a single
 * AtomicFile.Write callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelsaTec.Scan {
    internal static class PdfArchiveDecorator {
        public static void Apply(string path, PdfOptions options, CancellationToken token) {
            byte[] original = File.ReadAllBytes(path);
            token.ThrowIfCancellationRequested();
            // Code page 28591 maps each byte to exactly one char, so string indices equal byte
            // offsets and binary stream data survives decoding.
            string ascii = Encoding.GetEncoding(28591).GetString(original);
            // The last match is the one used because every incremental update appends another
            // startxref; its offset becomes /Prev.
            Match startReference = Regex.Matches(ascii, @"startxref\s+(\d+)\s+%%EOF",
                RegexOptions.Singleline).Cast<Match>().LastOrDefault();
            if (startReference == null) throw new InvalidDataException("The OCR PDF has no valid cross-reference trailer.");
            long previousXref = long.Parse(startReference.Groups[1].Value, CultureInfo.InvariantCulture);
            string trailer = LastTrailer(ascii);
            int size = Integer(trailer, @"/Size\s+(\d+)", 1);
            string root = Reference(trailer, @"/Root\s+(\d+\s+\d+\s+R)");
            // -1 means the trailer has no /Info; a new object number is then allocated for it.
            int infoNumber = Integer(trailer, @"/Info\s+(\d+)\s+\d+\s+R", -1);
            string id = MatchValue(trailer, @"/ID\s*(\[\s*<[^>]+>\s*<[^>]+>\s*\])");
            if (string.IsNullOrEmpty(root)) throw new InvalidDataException("The OCR PDF trailer has no document root.");

            var objects = new List<PdfObject>();
            // Example: /Size 12 with a highest "15 0 obj" gives 16, so the first new object is
            // number 16.
            int maxExisting = Math.Max(size, MaxObjectNumber(ascii) + 1);
            if (infoNumber < 0) infoNumber = maxExisting++;
            objects.Add(TextObject(infoNumber, InfoDictionary(options)));

            // A root such as "3 0 R" gives catalog number 3.
            int catalogNumber = int.Parse(root.Split(' ')[0], CultureInfo.InvariantCulture);
            string catalog = ObjectBody(ascii, catalogNumber);
            int metadataNumber = Integer(catalog, @"/Metadata\s+(\d+)\s+\d+\s+R", -1);
            // When the catalog already references metadata, only that stream is rewritten; the
            // catalog, output intent and /ID stay as they are.
            if (options.PdfA && metadataNumber >= 0)
                objects.Add(StreamObject(metadataNumber, "/Type /Metadata /Subtype /XML", Xmp(options)));
            else if (options.PdfA) {
                metadataNumber = maxExisting++;
                int iccNumber = maxExisting++;
                int intentNumber = maxExisting++;
                // The profile is looked up beside the executable first, then two directories above
                // it.
                string profilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "assets", "color", "sRGB.icc");
                if (!File.Exists(profilePath))
                    profilePath = Path.GetFullPath(Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "..", "..", "assets", "color", "sRGB.icc"));
                if (!File.Exists(profilePath))
                    throw new FileNotFoundException("SCAN-E045 The PDF/A color profile is missing.", profilePath);
                objects.Add(StreamObject(metadataNumber, "/Type /Metadata /Subtype /XML", Xmp(options)));
                // /N 3 declares three colour components, matching /DeviceRGB.
                objects.Add(StreamObject(iccNumber, "/N 3 /Alternate /DeviceRGB",
                    File.ReadAllBytes(profilePath)));
                objects.Add(TextObject(intentNumber,
                    "<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier (sRGB IEC61966-2.1) /Info (sRGB IEC61966-2.1) /DestOutputProfile "
                    + iccNumber + " 0 R >>"));
                // The new keys go before the last ">>", which closes the outer catalog dictionary.
                int insertion = catalog.LastIndexOf(">>", StringComparison.Ordinal);
                if (insertion < 0) throw new InvalidDataException("The OCR PDF catalog is invalid.");
                catalog = catalog.Insert(insertion, " /Lang " + PdfString(options.OcrLanguage)
                    + " /Metadata " + metadataNumber + " 0 R /OutputIntents [" + intentNumber
                    + " 0 R] /ViewerPreferences << /DisplayDocTitle true >> ");
                objects.Add(TextObject(catalogNumber, catalog));
                // With no /ID in the old trailer, one random GUID fills both halves, so the new
                // trailer carries an identifier.
                if (string.IsNullOrEmpty(id)) {
                    string hex = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    id = "[<" + hex + "><" + hex + ">]";
                }
            }

            if (options.PdfA) {
                // Every object referenced as /ToUnicode gets the same identity map; Distinct
                // writes each number once.
                foreach (int toUnicode in Regex.Matches(ascii, @"/ToUnicode\s+(\d+)\s+\d+\s+R").Cast<Match>()
                    .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct())
                    objects.Add(StreamObject(toUnicode, "", UnicodeIdentityCMap()));
            }

            if (!string.IsNullOrWhiteSpace(options.AnnotationText)) {
                // The first page object in file order is used, not necessarily the first page in
                // reading order; 0 means none was found and no annotation is added.
                int firstPage = PageNumbers(ascii).FirstOrDefault();
                if (firstPage > 0) {
                    int appearanceNumber = maxExisting++;
                    int annotationNumber = maxExisting++;
                    string appearance = Appearance(options.AnnotationMode);
                    objects.Add(StreamObject(appearanceNumber,
                        "/Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 180 34] /Resources << >>",
                        Encoding.ASCII.GetBytes(appearance)));
                    objects.Add(TextObject(annotationNumber, Annotation(options, firstPage, appearanceNumber)));
                    string page = ObjectBody(ascii, firstPage);
                    int insertion = page.LastIndexOf(">>", StringComparison.Ordinal);
                    if (insertion < 0) throw new InvalidDataException("The OCR PDF page dictionary is invalid.");
                    // Joins an /Annots array the page already has, or else appends /Annots with a
                    // single entry after the existing keys in the page dictionary.
                    Match annots = Regex.Match(page, @"/Annots\s*\[");
                    // In an existing inline array the new reference becomes the first entry.
                    page = annots.Success ? page.Insert(annots.Index + annots.Length, annotationNumber + " 0 R ")
                        : page.Insert(insertion, " /Annots [" + annotationNumber + " 0 R] ");
                    objects.Add(TextObject(firstPage, page));
                }
            }

            // /Size must be one more than the highest object number in use, counting rewritten
            // objects too.
            int newSize = Math.Max(maxExisting, objects.Max(x => x.Number) + 1);
            AtomicFile.Write(path, output => {
                output.Write(original, 0, original.Length);
                // The newline makes the first appended object header start on its own line.
                if (original.Length == 0 || original[original.Length - 1] != (byte)'\n') WriteAscii(output, "\n");
                var positions = new List<Tuple<int, long>>();
                foreach (PdfObject item in objects.OrderBy(x => x.Number)) {
                    token.ThrowIfCancellationRequested();
                    // The offset is taken before the header is written, because xref entries point
                    // at "N 0 obj".
                    positions.Add(Tuple.Create(item.Number, output.Position));
                    WriteAscii(output, item.Number + " 0 obj\n");
                    output.Write(item.Body, 0, item.Body.Length);
                    WriteAscii(output, "\nendobj\n");
                }
                long xrefOffset = output.Position;
                WriteAscii(output, "xref\n");
                // Each object gets its own one-entry subsection because the numbers need not be
                // contiguous; each entry is 20 bytes: a ten-digit offset, generation 00000, "n"
                // and a space before the newline.
                foreach (Tuple<int, long> item in positions)
                    WriteAscii(output, item.Item1 + " 1\n" + item.Item2.ToString("0000000000",
                        CultureInfo.InvariantCulture) + " 00000 n \n");
                // /Prev links to the previous cross-reference section, so readers still find the
                // objects that were not rewritten.
                WriteAscii(output, "trailer\n<< /Size " + newSize + " /Root " + root + " /Info "
                    + infoNumber + " 0 R /Prev " + previousXref
                    + (string.IsNullOrEmpty(id) ? "" : " /ID " + id)
                    + " >>\nstartxref\n" + xrefOffset + "\n%%EOF\n");
            });
        }

        private sealed class PdfObject { public int Number; public byte[] Body; }
        private static PdfObject TextObject(int number, string body) {
            return new PdfObject { Number = number, Body = Encoding.ASCII.GetBytes(body) };
        }
        /// <summary>
        /// Maps every two-byte code to the same Unicode value using 256 ranges of the form
        /// &lt;hh00&gt; &lt;hhFF&gt; &lt;hh00&gt;, written in blocks of 100, 100 and 56.
        /// </summary>
        private static byte[] UnicodeIdentityCMap() {
            var text = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\n"
                + "begincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n"
                + "/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\n"
                + "endcodespacerange\n");
            const int chunk = 100;
            for (int start = 0; start < 256; start += chunk) {
                int count = Math.Min(chunk, 256 - start);
                text.Append(count).Append(" beginbfrange\n");
                for (int value = start; value < start + count; value++) {
                    string hi = value.ToString("X2", CultureInfo.InvariantCulture);
                    text.Append('<').Append(hi).Append("00> <").Append(hi)
                        .Append("FF> <").Append(hi).Append("00>\n");
                }
                text.Append("endbfrange\n");
            }
            text.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }
        /// <summary>
        /// /Length is the raw byte count, and no filter is applied, so the stream is stored
        /// uncompressed.
        /// </summary>
        private static PdfObject StreamObject(int number, string dictionary, byte[] stream) {
            using (var body = new MemoryStream()) {
                WriteAscii(body, "<< " + dictionary + " /Length " + stream.Length + " >>\nstream\n");
                body.Write(stream, 0, stream.Length); WriteAscii(body, "\nendstream");
                return new PdfObject { Number = number, Body = body.ToArray() };
            }
        }
        private static string InfoDictionary(PdfOptions o) {
            // Both dates use the PDF D: form in UTC, with the same instant for creation and
            // modification.
            string now = DateTime.UtcNow.ToString("yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture);
            return "<< /Title " + PdfString(o.Title) + " /Author " + PdfString(o.Author)
                + " /Subject " + PdfString(o.Subject) + " /Keywords " + PdfString(o.Keywords)
                + " /Creator " + PdfString("WelsaTec Scan") + " /Producer " + PdfString("WelsaTec Scan + WelsaTec OCR")
                + " /CreationDate (D:" + now + ") /ModDate (D:" + now + ") >>";
        }
        /// <summary>
        /// Declares PDF/A part 3, level U, and fills the title, creator, description, language and
        /// keywords with XML-escaped option values; UTF-8 is written without a leading byte order
        /// mark.
        /// </summary>
        private static byte[] Xmp(PdfOptions o) {
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
            string xmp = "<?xpacket begin='\uFEFF' id='W5M0MpCehiHzreSzNTczkc9d'?><x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'><rdf:Description rdf:about='' xmlns:pdfaid='http://www.aiim.org/pdfa/ns/id/' pdfaid:part='3' pdfaid:conformance='U'/><rdf:Description rdf:about='' xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:title><rdf:Alt><rdf:li xml:lang='x-default'>"
                + Xml(o.Title) + "</rdf:li></rdf:Alt></dc:title><dc:creator><rdf:Seq><rdf:li>" + Xml(o.Author)
                + "</rdf:li></rdf:Seq></dc:creator><dc:description><rdf:Alt><rdf:li xml:lang='x-default'>"
                + Xml(o.Subject) + "</rdf:li></rdf:Alt></dc:description><dc:language><rdf:Bag><rdf:li>"
                + Xml(o.OcrLanguage) + "</rdf:li></rdf:Bag></dc:language></rdf:Description><rdf:Description rdf:about='' xmlns:xmp='http://ns.adobe.com/xap/1.0/' xmp:CreatorTool='WelsaTec Scan' xmp:CreateDate='" + now
                + "' xmp:ModifyDate='" + now + "' xmp:MetadataDate='" + now + "'/><rdf:Description rdf:about=''"
                + " xmlns:pdf='http://ns.adobe.com/pdf/1.3/' pdf:Producer='WelsaTec Scan + WelsaTec OCR'"
                + " pdf:Keywords='" + Xml(o.Keywords) + "'/></rdf:RDF></x:xmpmeta><?xpacket end='w'?>";
            return new UTF8Encoding(false).GetBytes(xmp);
        }
        /// <summary>
        /// The mode is case-insensitive: "highlight" selects Highlight, "rectangle" or "square"
        /// selects Square, and anything else selects Text. The 180 by 34 rectangle matches the
        /// appearance BBox, and /F 4 sets the print flag.
        /// </summary>
        private static string Annotation(PdfOptions o, int page, int appearance) {
            string mode = (o.AnnotationMode ?? "Text").ToLowerInvariant();
            string subType = mode == "highlight" ? "Highlight" : (mode == "rectangle" || mode == "square") ? "Square" : "Text";
            string quad = subType == "Highlight" ? " /QuadPoints [36 780 216 780 36 746 216 746]" : "";
            return "<< /Type /Annot /Subtype /" + subType + " /P " + page + " 0 R /Rect [36 746 216 780]" + quad
                + " /Contents " + PdfString(o.AnnotationText) + " /T " + PdfString("WelsaTec Scan")
                + " /NM " + PdfString(Guid.NewGuid().ToString("N")) + " /F 4 /C [1 0.76 0.12] /AP << /N "
                + appearance + " 0 R >> >>";
        }
        private static string Appearance(string mode) {
            string value = (mode ?? "Text").ToLowerInvariant();
            // Each operator string draws within the 180 by 34 form box: a filled band, an outlined
            // frame, or a small note icon.
            if (value == "highlight") return "q 1 0.86 0.2 rg 0 0 180 34 re f Q";
            if (value == "rectangle" || value == "square") return "q 0.10 0.49 0.40 RG 2 w 2 2 176 30 re S Q";
            return "q 1 0.86 0.2 rg 1 1 32 32 re f 0.2 0.2 0.15 RG 2 w 8 17 m 26 17 l S 17 8 m 17 26 l S Q";
        }
        /// <summary>
        /// (?!s) keeps /Pages nodes out, and the tempered dot stops a match from running past the
        /// endobj of the object it started in.
        /// </summary>
        private static IEnumerable<int> PageNumbers(string ascii) {
            Match[] matches = Regex.Matches(ascii,
                @"(?ms)^(\d+)\s+0\s+obj\s*\r?\n\s*<<(?:(?!endobj).)*?/Type\s*/Page(?!s)\b").Cast<Match>().ToArray();
            return matches.Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct();
        }
        /// <summary>
        /// Returns 0 when the text contains no object headers.
        /// </summary>
        private static int MaxObjectNumber(string ascii) {
            return Regex.Matches(ascii, @"(?m)^(\d+)\s+\d+\s+obj\b").Cast<Match>()
                .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        }
        private static string ObjectBody(string ascii, int number) {
            // Only generation 0 is matched, and the last definition wins, which matches the newest
            // revision in an updated file.
            MatchCollection matches = Regex.Matches(ascii, @"(?ms)^" + number.ToString(CultureInfo.InvariantCulture) + @"\s+0\s+obj\s*(.*?)\s*endobj");
            if (matches.Count == 0) throw new InvalidDataException("PDF object " + number + " is missing.");
            return matches[matches.Count - 1].Groups[1].Value;
        }
        private static string LastTrailer(string ascii) {
            // Only a classic "trailer" keyword is recognised; the last one belongs to the newest
            // revision.
            MatchCollection matches = Regex.Matches(ascii, @"(?ms)trailer\s*(<<.*?>>)\s*startxref");
            if (matches.Count == 0) throw new InvalidDataException("PDF trailer is missing.");
            return matches[matches.Count - 1].Groups[1].Value;
        }
        /// <summary>
        /// Returns the fallback when the pattern does not match or the number does not fit in an
        /// int.
        /// </summary>
        private static int Integer(string value, string pattern, int fallback) {
            Match match = Regex.Match(value ?? "", pattern); int parsed;
            if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out parsed)) return fallback;
            return parsed;
        }
        private static string Reference(string value, string pattern) {
            return MatchValue(value, pattern);
        }
        private static string MatchValue(string value, string pattern) {
            Match match = Regex.Match(value ?? "", pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : "";
        }
        /// <summary>
        /// Writes UTF-16BE with a FEFF marker as a hex string, so no escaping is needed; for
        /// example "A" becomes &lt;FEFF0041&gt;.
        /// </summary>
        private static string PdfString(string value) {
            byte[] source = Encoding.BigEndianUnicode.GetBytes(value ?? "");
            return "<FEFF" + BitConverter.ToString(source).Replace("-", "") + ">";
        }
        /// <summary>
        /// Escapes XML special characters; null becomes an empty string.
        /// </summary>
        private static string Xml(string value) { return System.Security.SecurityElement.Escape(value ?? "") ?? ""; }
        private static void WriteAscii(Stream stream, string value) {
            byte[] buffer = Encoding.ASCII.GetBytes(value); stream.Write(buffer, 0, buffer.Length);
        }
    }
}

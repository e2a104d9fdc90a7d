using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelsaTec.Scan
{
    /// <summary>
    /// Re-reads ID codes from page images and rewrites near-matching hex strings in the PDF text
    /// layer to the recognised codes.
    /// </summary>
    internal static class OcrTextCorrector
    {
        private static readonly Regex Identifier = new Regex("UV[0-9ODQILZSGTB]{4,}|A[0-9ODQILZSGTB]{4,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex HexString = new Regex("<([0-9A-Fa-f]{8,})>", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static void Correct(string pdf, string workingFolder, IList<string> imageNames, CancellationToken token)
        {
            List<List<string>> perPageIdentifiers = RecognizeIdentifiers(workingFolder, imageNames, token);
            // Skips all qpdf work when no page yielded an ID or qpdf is not installed.
            if (perPageIdentifiers.All(x => x.Count == 0) || !File.Exists(QpdfSecurity.Executable)) return;
            List<string> correctedPages = new List<string>();
            for (int page = 0; page < imageNames.Count; page++)
            {
                token.ThrowIfCancellationRequested();
                string extractedPage = Path.Combine(workingFolder, "mixed-id-page-" + (page + 1).ToString("0000") + ".pdf");
                // Splits out one page at a time so each can be rewritten on its own, then all are
                // merged back in order.
                Run(QpdfSecurity.Executable, "--empty --pages " + Quote(pdf) + " " + (page + 1) + " -- " + Quote(extractedPage), workingFolder, token);
                CorrectPage(extractedPage, workingFolder, page, perPageIdentifiers[page], token);
                correctedPages.Add(extractedPage);
            }
            string merged = Path.Combine(workingFolder, "mixed-id-merged.pdf");
            Run(QpdfSecurity.Executable, "--empty --pages " + string.Join(" ", correctedPages.Select(Quote).ToArray()) + " -- " + Quote(merged), workingFolder, token);
            // Output under 1000 bytes is treated as a failed run rather than a valid PDF.
            if (!File.Exists(merged) || new FileInfo(merged).Length < 1000)
                throw new InvalidDataException("SCAN-E045 Mixed-identifier OCR repair did not produce a valid PDF.");
            // The original file is replaced only after the merged result passes the size check.
            AtomicFile.Write(pdf, delegate(Stream output) {
                using (FileStream input = new FileStream(merged, FileMode.Open, FileAccess.Read, FileShare.Read)) input.CopyTo(output);
            });
        }

        private static void CorrectPage(string pdf, string workingFolder, int pageIndex, List<string> identifiers, CancellationToken token)
        {
            if (identifiers.Count == 0) return;
            string suffix = (pageIndex + 1).ToString("0000");
            string qdf = Path.Combine(workingFolder, "mixed-id-qdf-" + suffix + ".pdf");
            string corrected = Path.Combine(workingFolder, "mixed-id-corrected-qdf-" + suffix + ".pdf");
            string repaired = Path.Combine(workingFolder, "mixed-id-repaired-" + suffix + ".pdf");
            // QDF mode with object streams off leaves content streams uncompressed, so text hex
            // strings can be edited in place.
            Run(QpdfSecurity.Executable, "--qdf --object-streams=disable " + Quote(pdf) + " " + Quote(qdf), workingFolder, token);
            byte[] rawContent = File.ReadAllBytes(qdf);
            // Code page 28591 maps each byte to one char and back, so the file round-trips byte
            // for byte after string edits.
            string content = Encoding.GetEncoding(28591).GetString(rawContent);
            MatchCollection matches = HexString.Matches(content);
            List<Candidate> candidates = new List<Candidate>();
            foreach (Match match in matches)
            {
                string decoded;
                if (!TryDecodeUtf16(match.Groups[1].Value, out decoded)) continue;
                string value = decoded.Trim();
                // Candidates must be at least 5 characters with 4 or more digits, and may contain
                // only letters, digits and / & . -.
                if (value.Length < 5 || value.Count(char.IsDigit) < 4) continue;
                if (value.Any(delegate(char c) { return !char.IsLetterOrDigit(c) && c != '/' && c != '&' && c != '.' && c != '-'; })) continue;
                candidates.Add(new Candidate { Match = match, Decoded = decoded, Value = value });
            }

            List<Replacement> replacements = new List<Replacement>();
            HashSet<Candidate> used = new HashSet<Candidate>();
            // At most one replacement per prefix per page, and a candidate matched for "UV"
            // cannot be reused for "A", even when it matched exactly.
            foreach (string prefix in new[] { "UV", "A" })
            {
                Candidate best = null;
                string bestValue = null;
                int bestDistance = int.MaxValue;
                int bestCount = -1;
                foreach (var group in identifiers.Where(delegate(string x) { return x.StartsWith(prefix, StringComparison.Ordinal); }).GroupBy(delegate(string x) { return x; }))
                {
                    foreach (Candidate candidate in candidates.Where(delegate(Candidate x) { return !used.Contains(x); }))
                    {
                        int distance = EditDistance(candidate.Value, group.Key);
                        int difference = Math.Abs(candidate.Value.Length - group.Key.Length);
                        bool explicitPrefix = candidate.Value.StartsWith(prefix, StringComparison.Ordinal);
                        // A candidate without the prefix qualifies only if it is within length
                        // difference 2 and edit distance 2; e.g. "12345" against "A12345" has
                        // distance 1.
                        bool numberPattern = candidate.Value.Count(char.IsDigit) >= 4 && difference <= 2 && distance <= 2;
                        if ((!explicitPrefix && !numberPattern) || (explicitPrefix && distance > 3)) continue;
                        // Lowest edit distance wins; on a tie, the ID read more often across both
                        // OCR passes wins.
                        if (distance < bestDistance || distance == bestDistance && group.Count() > bestCount)
                        {
                            bestDistance = distance;
                            bestCount = group.Count();
                            best = candidate;
                            bestValue = group.Key;
                        }
                    }
                }
                if (best != null) used.Add(best);
                // An exact match needs no rewrite.
                if (best != null && !string.Equals(best.Value, bestValue, StringComparison.Ordinal))
                {
                    replacements.Add(new Replacement { Candidate = best, Value = bestValue });
                }
            }
            if (replacements.Count == 0) return;
            // Edits run from the end of the file backwards so earlier match offsets stay valid.
            foreach (Replacement replacement in replacements.OrderByDescending(delegate(Replacement x) { return x.Candidate.Match.Groups[1].Index; }))
            {
                Candidate candidate = replacement.Candidate;
                // Only the trimmed part is replaced, keeping surrounding whitespace from the
                // decoded string.
                int index = candidate.Decoded.IndexOf(candidate.Value, StringComparison.Ordinal);
                if (index < 0) continue;
                string replacedText = candidate.Decoded.Substring(0, index) + replacement.Value + candidate.Decoded.Substring(index + candidate.Value.Length);
                string replacedHex = ToUtf16Hex(replacedText);
                int position = candidate.Match.Groups[1].Index;
                content = content.Remove(position, candidate.Match.Groups[1].Length).Insert(position, replacedHex);
            }
            File.WriteAllBytes(corrected, Encoding.GetEncoding(28591).GetBytes(content));
            // A plain qpdf rewrite rebuilds the cross-reference offsets shifted by the edits.
            Run(QpdfSecurity.Executable, Quote(corrected) + " " + Quote(repaired), workingFolder, token);
            if (!File.Exists(repaired) || new FileInfo(repaired).Length < 1000)
                throw new InvalidDataException("SCAN-E045 Mixed-identifier OCR repair did not produce a valid PDF.");
            AtomicFile.Write(pdf, delegate(Stream output) {
                using (FileStream input = new FileStream(repaired, FileMode.Open, FileAccess.Read, FileShare.Read)) input.CopyTo(output);
            });
        }

        private static List<List<string>> RecognizeIdentifiers(string folder, IList<string> imageNames, CancellationToken token)
        {
            List<List<string>> pages = new List<List<string>>();
            for (int page = 0; page < imageNames.Count; page++)
            {
                token.ThrowIfCancellationRequested();
                List<string> found = new List<string>();
                // Two page segmentation modes are run, and their results are pooled, so an ID seen
                // by both counts twice in the tie-break.
                foreach (int mode in new[] { 6, 12 })
                {
                    string baseName = "latin-" + (page + 1).ToString("0000") + "-p" + mode;
                    // The whitelist limits output to uppercase letters, digits and ./&- to match
                    // the ID pattern.
                    string arguments = Quote(imageNames[page]) + " " + Quote(baseName) + " --tessdata-dir " + Quote(Path.Combine(TesseractBridge.Root, "tessdata")) + " -l eng --oem 1 --psm " + mode + " --dpi 300 -c tessedit_char_whitelist=ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789./&- txt";
                    Run(TesseractBridge.Executable, arguments, folder, token);
                    string path = Path.Combine(folder, baseName + ".txt");
                    if (!File.Exists(path)) continue;
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    foreach (Match match in Identifier.Matches(text))
                    {
                        string normalized = NormalizeIdentifier(match.Value);
                        if (normalized != null) found.Add(normalized);
                    }
                }
                pages.Add(found);
            }
            return pages;
        }

        /// <summary>
        /// Maps look-alike letters after the prefix to digits, e.g. "UV1O2S" becomes "UV1025"; any
        /// other letter rejects the match with null.
        /// </summary>
        private static string NormalizeIdentifier(string value)
        {
            string prefix = value.StartsWith("UV", StringComparison.Ordinal) ? "UV" : "A";
            string suffix = value.Substring(prefix.Length);
            StringBuilder builder = new StringBuilder(prefix);
            foreach (char c in suffix)
            {
                if (char.IsDigit(c)) builder.Append(c);
                else switch (c)
                {
                    case 'O': case 'Q': case 'D': builder.Append('0'); break;
                    case 'I': case 'L': builder.Append('1'); break;
                    case 'Z': builder.Append('2'); break;
                    case 'S': builder.Append('5'); break;
                    case 'G': builder.Append('6'); break;
                    case 'T': builder.Append('7'); break;
                    case 'B': builder.Append('8'); break;
                    default: return null;
                }
            }
            return builder.ToString();
        }

        private static bool TryDecodeUtf16(string hex, out string value)
        {
            value = null;
            // Needs whole UTF-16 code units, four hex digits each; odd-length strings are
            // rejected.
            if (hex.Length % 4 != 0) return false;
            byte[] bytes = new byte[hex.Length / 2];
            try
            {
                for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                value = Encoding.BigEndianUnicode.GetString(bytes);
                return true;
            }
            catch { return false; }
        }

        private static string ToUtf16Hex(string value) { return BitConverter.ToString(Encoding.BigEndianUnicode.GetBytes(value)).Replace("-", ""); }

        private static int EditDistance(string left, string right)
        {
            int[,] table = new int[left.Length + 1, right.Length + 1];
            for (int i = 0; i <= left.Length; i++) table[i, 0] = i;
            for (int i = 0; i <= right.Length; i++) table[0, i] = i;
            for (int i = 1; i <= left.Length; i++)
                for (int j = 1; j <= right.Length; j++)
                    table[i, j] = Math.Min(Math.Min(table[i - 1, j] + 1, table[i, j - 1] + 1), table[i - 1, j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            return table[left.Length, right.Length];
        }

        internal static void Run(string executable, string arguments, string workingDirectory, CancellationToken token)
        {
            ProcessStartInfo start = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory };
            using (Process process = Process.Start(start))
            {
                // Both streams are drained while the tool runs, so a full pipe cannot stall it.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync(), errorTask = process.StandardError.ReadToEndAsync();
                while (!process.WaitForExit(100)) { if (token.IsCancellationRequested) { try { process.Kill(); } catch { } token.ThrowIfCancellationRequested(); } }
                string output = outputTask.Result, error = errorTask.Result;
                // qpdf exit code 3 means warnings only and is accepted; any other non-zero code
                // fails.
                if (process.ExitCode != 0 && process.ExitCode != 3) throw new InvalidOperationException("SCAN-E046 " + (string.IsNullOrWhiteSpace(error) ? output.Trim() : error.Trim()));
            }
        }

        private static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "\\\"") + "\""; }

        private sealed class Candidate { public Match Match; public string Decoded; public string Value; }
        private sealed class Replacement { public Candidate Candidate; public string Value; }
    }
}

/*
 * Holds one scanned page as PNG-encoded bytes: a fixed original, a current version, and undo and
 * redo stacks of earlier current versions, each capped at 60 entries. Replace and Reset push the
 * current bytes onto undo and clear redo, while Undo and Redo move snapshots between the two
 * stacks. Bitmaps are only held briefly: the Open methods decode a fresh copy for the caller, and
 * Load turns every frame of an image file into its own document. PageOrder reorders item lists by
 * a selection, either one step at a time or in front of a target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WelsaTec.Scan {
    public sealed class PageDocument {
        /// <summary>
        /// Snapshots of CurrentPng, oldest first; the last entry is the state Undo restores.
        /// </summary>
        private readonly List<byte[]> undo = new List<byte[]>();
        private readonly List<byte[]> redo = new List<byte[]>();

        public string SourceName { get; private set; }
        public byte[] OriginalPng { get; private set; }
        public byte[] CurrentPng { get; private set; }
        /// <summary>
        /// Compares bytes rather than references, so resetting or undoing back to the first state
        /// reads as unmodified even though CurrentPng is a separate array.
        /// </summary>
        public bool Modified { get { return !ByteArraysEqual(OriginalPng, CurrentPng); } }
        public int UndoCount { get { return undo.Count; } }
        public int RedoCount { get { return redo.Count; } }

        public PageDocument(Bitmap bitmap, string sourceName) {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Scan" : sourceName;
            OriginalPng = EncodePng(bitmap);
            // Cloned so the current version never shares an array with the original.
            CurrentPng = (byte[])OriginalPng.Clone();
        }

        /// <summary>
        /// Copies every array it receives, so the new instance shares no buffer with its caller or
        /// with a document it was cloned from.
        /// </summary>
        private PageDocument(byte[] original, byte[] current, string sourceName,
            IEnumerable<byte[]> undoHistory, IEnumerable<byte[]> redoHistory) {
            OriginalPng = (byte[])original.Clone();
            CurrentPng = (byte[])current.Clone();
            SourceName = sourceName;
            if (undoHistory != null)
                foreach (byte[] item in undoHistory) undo.Add((byte[])item.Clone());
            if (redoHistory != null)
                foreach (byte[] item in redoHistory) redo.Add((byte[])item.Clone());
        }

        internal static PageDocument FromEncoded(byte[] original, byte[] current, string sourceName) {
            return FromEncoded(original, current, sourceName, null, null);
        }

        internal static PageDocument FromEncoded(byte[] original, byte[] current, string sourceName,
            IEnumerable<byte[]> undoHistory, IEnumerable<byte[]> redoHistory) {
            // Each array is decoded as a trial, so bytes that are not a readable image fail here
            // rather than later in OpenBitmap.
            if (original == null || current == null) throw new ArgumentNullException();
            using (MemoryStream stream = new MemoryStream(original, false))
            using (Bitmap test = new Bitmap(stream)) {
                if (test.Width <= 0 || test.Height <= 0)
                    throw new InvalidDataException("Invalid original page image.");
            }
            using (MemoryStream stream = new MemoryStream(current, false))
            using (Bitmap test = new Bitmap(stream)) {
                if (test.Width <= 0 || test.Height <= 0)
                    throw new InvalidDataException("Invalid current page image.");
            }
            return new PageDocument(original, current, sourceName, undoHistory, redoHistory);
        }

        /// <summary>
        /// A Bitmap read from a stream needs that stream kept open, so the decoded image is copied
        /// before the stream is disposed; the caller owns the returned Bitmap and must dispose it.
        /// </summary>
        public Bitmap OpenBitmap() {
            using (MemoryStream stream = new MemoryStream(CurrentPng, false))
            using (Bitmap image = new Bitmap(stream)) return new Bitmap(image);
        }

        public Bitmap OpenOriginal() {
            using (MemoryStream stream = new MemoryStream(OriginalPng, false))
            using (Bitmap image = new Bitmap(stream)) return new Bitmap(image);
        }

        public PageDocument Clone() {
            // Undo and redo histories are copied as well, so the copy can undo on its own,
            // independently of this document.
            return new PageDocument(OriginalPng, CurrentPng, SourceName + " copy", undo, redo);
        }

        public void Replace(Bitmap bitmap) {
            // The old bytes are saved before the new ones are encoded, and PushUndo clears redo.
            PushUndo(); CurrentPng = EncodePng(bitmap);
        }

        public void Reset() {
            // Returning early avoids an undo entry that would restore the same image.
            if (!Modified) return;
            PushUndo(); CurrentPng = (byte[])OriginalPng.Clone();
        }

        public bool Undo() {
            if (undo.Count == 0) return false;
            // Example: undo [A, B] with current C gives undo [A], current B, redo [C].
            redo.Add((byte[])CurrentPng.Clone());
            CurrentPng = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1);
            Trim(redo); return true;
        }

        public bool Redo() {
            if (redo.Count == 0) return false;
            undo.Add((byte[])CurrentPng.Clone());
            CurrentPng = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1);
            Trim(undo); return true;
        }

        /// <summary>
        /// A new edit clears redo because those states came after the state being replaced.
        /// </summary>
        private void PushUndo() { undo.Add((byte[])CurrentPng.Clone()); Trim(undo); redo.Clear(); }

        /// <summary>
        /// Oldest entries are removed first, so at most 60 snapshots stay in each list.
        /// </summary>
        private static void Trim(List<byte[]> history) {
            while (history.Count > 60) history.RemoveAt(0);
        }

        /// <summary>
        /// Returns copies so callers cannot change the stored history.
        /// </summary>
        internal byte[][] ExportUndo() {
            return undo.Select(x => (byte[])x.Clone()).ToArray();
        }

        internal byte[][] ExportRedo() {
            return redo.Select(x => (byte[])x.Clone()).ToArray();
        }

        public static List<PageDocument> Load(string path) {
            var result = new List<PageDocument>();
            using (Image image = Image.FromFile(path)) {
                // Frames are counted along the first frame dimension only; an image that reports
                // no dimension is treated as a single frame.
                Guid[] dimensions = image.FrameDimensionsList;
                Guid dimension = dimensions.Length == 0 ? Guid.Empty : dimensions[0];
                int count = dimension == Guid.Empty ? 1 : image.GetFrameCount(
                    new FrameDimension(dimension));
                for (int i = 0; i < count; i++) {
                    if (dimension != Guid.Empty) image.SelectActiveFrame(
                        new FrameDimension(dimension), i);
                    // The active frame is copied into its own Bitmap; with several frames the
                    // names are numbered, e.g. a three-page "a.tif" gives "a.tif #1" to "a.tif
                    // #3".
                    using (Bitmap frame = new Bitmap(image))
                        result.Add(new PageDocument(frame,
                            Path.GetFileName(path) + (count > 1 ? " #" + (i + 1) : "")));
                }
            }
            return result;
        }

        internal static byte[] EncodePng(Bitmap bitmap) {
            using (MemoryStream stream = new MemoryStream()) {
                bitmap.Save(stream, ImageFormat.Png); return stream.ToArray();
            }
        }

        private static bool ByteArraysEqual(byte[] a, byte[] b) {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    internal static class PageOrder {
        /// <summary>
        /// Only the sign of direction matters. Example: [A, B, C, D] with {B, C} and direction -1
        /// swaps B with A and then C with A, giving [B, C, A, D]. A swap needs an unselected
        /// neighbour, so selected items keep their order and an item already at the edge stays put.
        /// </summary>
        public static List<T> MoveByOne<T>(IEnumerable<T> source, IEnumerable<T> selection, int direction) {
            var values = source.ToList();
            var selected = new HashSet<T>(selection ?? Enumerable.Empty<T>());
            if (selected.Count == 0 || direction == 0) return values;
            if (direction < 0) {
                for (int i = 1; i < values.Count; i++)
                    if (selected.Contains(values[i]) && !selected.Contains(values[i - 1]))
                        Swap(values, i, i - 1);
            } else {
                // Scanning from the right lets a block of adjacent selected items move right as a
                // unit.
                for (int i = values.Count - 2; i >= 0; i--)
                    if (selected.Contains(values[i]) && !selected.Contains(values[i + 1]))
                        Swap(values, i, i + 1);
            }
            return values;
        }

        /// <summary>
        /// Example: [A, B, C, D] with selection {D, A} and target C gives moving [A, D] in source
        /// order, remaining [B, C], and result [B, A, D, C]. Selection items that are not in source
        /// are ignored, and a selected or absent target leaves the order unchanged.
        /// </summary>
        public static List<T> MoveBefore<T>(IEnumerable<T> source, IEnumerable<T> selection, T target) {
            var values = source.ToList();
            var selected = new HashSet<T>(selection ?? Enumerable.Empty<T>());
            if (selected.Count == 0 || selected.Contains(target) || !values.Contains(target)) return values;
            var moving = values.Where(selected.Contains).ToList();
            var remaining = values.Where(x => !selected.Contains(x)).ToList();
            int index = remaining.IndexOf(target);
            if (index < 0) index = remaining.Count;
            remaining.InsertRange(index, moving);
            return remaining;
        }

        private static void Swap<T>(IList<T> values, int left, int right) {
            T temporary = values[left]; values[left] = values[right]; values[right] = temporary;
        }
    }
}

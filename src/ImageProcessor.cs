using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelsaTec.Scan
{
    /// <summary>
    /// Page enhancement filters. They work on a 32bpp ARGB copy of the pixels, so the source bitmap
    /// is only read, never changed or disposed, and the caller can keep using it.
    /// </summary>
    internal static class ImageProcessor
    {
        private const int White = unchecked((int)0xFFFFFFFF);

        private sealed class Pixels
        {
            public readonly int Width, Height;
            public readonly int[] Data;
            public Pixels(int width, int height) { Width = width; Height = height; Data = new int[width * height]; }
        }

        public static Bitmap Apply(Bitmap source, EnhanceOptions options, CancellationToken token)
        {
            var p = Read(source);
            // Descreen first, so dot patterns are not taken for ink; borders and holes go before
            // deskew and crop, which would otherwise follow them; tone changes come last.
            var steps = new (bool On, Func<Pixels, Pixels> Run)[]
            {
                (options.Descreen, Descreen),
                (options.RemoveBorders, RemoveBorders),
                (options.RemovePunchHoles, RemovePunchHoles),
                (options.Deskew, Deskew),
                (options.CropWhite, Crop),
                (options.CleanBackground, Clean),
                (options.Brightness != 0 || options.Contrast != 0, x => BrightnessContrast(x, options.Brightness, options.Contrast)),
                (options.Grayscale, x => Tone(x, v => v)),
                (options.BlackWhite, x => { int t = Otsu(Histogram(x)); return Tone(x, v => v < t ? 0 : 255); })
            };
            foreach (var step in steps)
            {
                token.ThrowIfCancellationRequested();
                if (step.On) p = step.Run(p);
            }
            token.ThrowIfCancellationRequested();
            var result = Write(p);
            // A bitmap made in memory can report 0 dpi, which SetResolution refuses.
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0) result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            return result;
        }

        /// <summary>
        /// The share of ink pixels is compared with the threshold; for example 0.0012 of an A4 page
        /// at 300 dpi is about 10,000 pixels.
        /// </summary>
        public static bool IsBlank(Bitmap image, double threshold)
        {
            var p = Read(image);
            int[] histogram = Histogram(p);
            long dark = 0;
            for (int v = Ink(histogram) - 1; v >= 0; v--) dark += histogram[v];
            return dark < threshold * p.Data.Length;
        }

        private static Pixels Read(Bitmap source)
        {
            var p = new Pixels(source.Width, source.Height);
            // Drawing onto white gives one pixel format for every input and flattens transparency.
            using (var copy = new Bitmap(p.Width, p.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(copy))
                {
                    g.Clear(Color.White);
                    // Nearest neighbour with half-pixel offset copies 1:1 without blending edges.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(source, new Rectangle(0, 0, p.Width, p.Height));
                }
                var data = copy.LockBits(new Rectangle(0, 0, p.Width, p.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try { for (int y = 0; y < p.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, p.Data, y * p.Width, p.Width); }
                finally { copy.UnlockBits(data); }
            }
            return p;
        }

        private static Bitmap Write(Pixels p)
        {
            var bitmap = new Bitmap(p.Width, p.Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, p.Width, p.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try { for (int y = 0; y < p.Height; y++) Marshal.Copy(p.Data, y * p.Width, data.Scan0 + y * data.Stride, p.Width); }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }

        private static int Argb(int r, int g, int b) => unchecked((int)0xFF000000) | r << 16 | g << 8 | b;

        private static int Luma(int c) => (((c >> 16) & 255) * 77 + ((c >> 8) & 255) * 150 + (c & 255) * 29) >> 8;

        private static int[] Histogram(Pixels p)
        {
            var histogram = new int[256];
            foreach (int c in p.Data) histogram[Luma(c)]++;
            return histogram;
        }

        /// <summary>Otsu's threshold: values below it are the dark class.</summary>
        private static int Otsu(int[] histogram)
        {
            long total = 0, sum = 0;
            for (int v = 0; v < 256; v++) { total += histogram[v]; sum += (long)v * histogram[v]; }
            long below = 0, sumBelow = 0;
            double best = -1;
            int threshold = 128;
            for (int v = 0; v < 255; v++)
            {
                below += histogram[v];
                sumBelow += (long)v * histogram[v];
                long above = total - below;
                if (below == 0 || above == 0) continue;
                double difference = (double)sumBelow / below - (double)(sum - sumBelow) / above;
                double between = (double)below * above * difference * difference;
                if (between > best) { best = between; threshold = v + 1; }
            }
            return threshold;
        }

        /// <summary>The paper tone is the most common light value; 255 when nothing is light.</summary>
        private static int Paper(int[] histogram)
        {
            int paper = 255;
            for (int v = 128; v < 256; v++) if (histogram[v] > histogram[paper]) paper = v;
            return paper;
        }

        /// <summary>
        /// Ink is anything darker than halfway from Otsu's threshold to the paper, and at least 40
        /// below the paper, so paper grain and a few levels of noise never count.
        /// </summary>
        private static int Ink(int[] histogram)
        {
            int paper = Paper(histogram);
            return Math.Min((Otsu(histogram) + paper) / 2, paper - 40);
        }

        private static bool[] InkMask(Pixels p)
        {
            int threshold = Ink(Histogram(p));
            var mask = new bool[p.Data.Length];
            for (int i = 0; i < mask.Length; i++) mask[i] = Luma(p.Data[i]) < threshold;
            return mask;
        }

        /// <summary>The 4-connected ink area around start; its pixels are marked in seen.</summary>
        private static List<int> Flood(bool[] mask, bool[] seen, int width, int start)
        {
            var area = new List<int> { start };
            seen[start] = true;
            void Visit(int i) { if (mask[i] && !seen[i]) { seen[i] = true; area.Add(i); } }
            for (int k = 0; k < area.Count; k++)
            {
                int i = area[k], x = i % width;
                if (x > 0) Visit(i - 1);
                if (x < width - 1) Visit(i + 1);
                if (i >= width) Visit(i - width);
                if (i + width < mask.Length) Visit(i + width);
            }
            return area;
        }

        private static Pixels Levels(Pixels p, Func<int, int, int> map)
        {
            // One table per channel: 0 blue, 1 green, 2 red.
            var table = new int[3, 256];
            for (int channel = 0; channel < 3; channel++)
                for (int v = 0; v < 256; v++) table[channel, v] = Math.Max(0, Math.Min(255, map(channel, v)));
            for (int i = 0; i < p.Data.Length; i++)
            {
                int c = p.Data[i];
                p.Data[i] = Argb(table[2, (c >> 16) & 255], table[1, (c >> 8) & 255], table[0, c & 255]);
            }
            return p;
        }

        private static Pixels Tone(Pixels p, Func<int, int> map)
        {
            for (int i = 0; i < p.Data.Length; i++) { int v = map(Luma(p.Data[i])); p.Data[i] = Argb(v, v, v); }
            return p;
        }

        /// <summary>Contrast scales around mid grey by ((100 + c) / 100)², brightness shifts by up to 128.</summary>
        private static Pixels BrightnessContrast(Pixels p, int brightness, int contrast)
        {
            double factor = (100 + contrast) / 100d * ((100 + contrast) / 100d);
            return Levels(p, (channel, v) => (int)Math.Round((v - 128) * factor + 128 + brightness * 1.28));
        }

        /// <summary>The average colour of pixels close to the paper tone.</summary>
        private static int PaperColor(Pixels p)
        {
            int paper = Paper(Histogram(p));
            long r = 0, g = 0, b = 0, count = 0;
            foreach (int c in p.Data)
            {
                if (Math.Abs(Luma(c) - paper) > 8) continue;
                r += (c >> 16) & 255; g += (c >> 8) & 255; b += c & 255; count++;
            }
            return count == 0 ? White : Argb((int)(r / count), (int)(g / count), (int)(b / count));
        }

        /// <summary>Each channel is stretched so that 90% of its paper value and above becomes white.</summary>
        private static Pixels Clean(Pixels p)
        {
            int paper = PaperColor(p);
            return Levels(p, (channel, v) => v * 255 / Math.Max(1, ((paper >> (8 * channel)) & 255) * 9 / 10));
        }

        /// <summary>A 5-tap binomial blur across and then down, which evens out fine dot screens.</summary>
        private static Pixels Descreen(Pixels p)
        {
            int[] weights = { 1, 4, 6, 4, 1 };
            foreach (bool down in new[] { false, true })
            {
                var source = (int[])p.Data.Clone();
                for (int y = 0; y < p.Height; y++)
                    for (int x = 0; x < p.Width; x++)
                    {
                        int r = 0, g = 0, b = 0;
                        for (int k = -2; k <= 2; k++)
                        {
                            int c = down ? source[Math.Max(0, Math.Min(p.Height - 1, y + k)) * p.Width + x]
                                : source[y * p.Width + Math.Max(0, Math.Min(p.Width - 1, x + k))];
                            r += weights[k + 2] * ((c >> 16) & 255); g += weights[k + 2] * ((c >> 8) & 255); b += weights[k + 2] * (c & 255);
                        }
                        p.Data[y * p.Width + x] = Argb(r / 16, g / 16, b / 16);
                    }
            }
            return p;
        }

        /// <summary>
        /// Dark areas that reach the image edges become white. They may start up to 1% of the
        /// shorter side in, as scanners often leave a thin light line at the very edge.
        /// </summary>
        private static Pixels RemoveBorders(Pixels p)
        {
            var mask = InkMask(p);
            var seen = new bool[mask.Length];
            int edge = Math.Max(1, Math.Min(p.Width, p.Height) / 100);
            for (int i = 0; i < mask.Length; i++)
            {
                int x = i % p.Width, y = i / p.Width;
                if ((x < edge || y < edge || x >= p.Width - edge || y >= p.Height - edge) && mask[i] && !seen[i])
                    foreach (int j in Flood(mask, seen, p.Width, i)) p.Data[j] = White;
            }
            return p;
        }

        /// <summary>
        /// A hole is a round ink area in the outer eighth of the page, 1/50 to 1/8 of the shorter side
        /// across, with a solid middle (unlike letters such as "o" or "e"). It is painted over a
        /// little wider with the paper colour.
        /// </summary>
        private static Pixels RemovePunchHoles(Pixels p)
        {
            int w = p.Width, h = p.Height, side = Math.Min(w, h), paper = PaperColor(p);
            var mask = InkMask(p);
            var seen = new bool[mask.Length];
            for (int i = 0; i < mask.Length; i++)
            {
                int x = i % w, y = i / w;
                if (!mask[i] || seen[i] || (x > w / 8 && x < w - w / 8 && y > h / 8 && y < h - h / 8)) continue;
                int left = x, right = x, top = y, bottom = y;
                var area = Flood(mask, seen, w, i);
                foreach (int j in area)
                {
                    left = Math.Min(left, j % w); right = Math.Max(right, j % w);
                    top = Math.Min(top, j / w); bottom = Math.Max(bottom, j / w);
                }
                int across = Math.Max(right - left, bottom - top) + 1, narrow = Math.Min(right - left, bottom - top) + 1;
                double cx = (left + right) / 2d, cy = (top + bottom) / 2d, radius = across / 2d;
                if (across < side / 50 || across > side / 8 || narrow * 4 < across * 3 || Math.Abs(area.Count / (Math.PI * radius * radius) - 1) > 0.15
                    || !Disc(p, cx, cy, radius * 0.7).All(j => mask[j])) continue;
                foreach (int j in Disc(p, cx, cy, radius + 2)) p.Data[j] = paper;
            }
            return p;
        }

        private static IEnumerable<int> Disc(Pixels p, double cx, double cy, double radius)
        {
            for (int y = Math.Max(0, (int)(cy - radius)); y <= Math.Min(p.Height - 1, (int)(cy + radius)); y++)
                for (int x = Math.Max(0, (int)(cx - radius)); x <= Math.Min(p.Width - 1, (int)(cx + radius)); x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius) yield return y * p.Width + x;
        }

        /// <summary>
        /// Finds the angle, within ±10°, at which the top edges of ink in a downsampled copy line up
        /// best (the largest sum of squared row counts), then rotates by it. Only top edges count,
        /// so a large dark area weighs no more than its outline.
        /// </summary>
        private static Pixels Deskew(Pixels p)
        {
            int scale = Math.Max(1, Math.Max(p.Width, p.Height) / 800), w = p.Width / scale, h = p.Height / scale;
            if (w < 2 || h < 2) return p;
            var small = new Pixels(w, h);
            for (int y = 0; y < h * scale; y++)
                for (int x = 0; x < w * scale; x++) small.Data[y / scale * w + x / scale] += Luma(p.Data[y * p.Width + x]);
            for (int i = 0; i < small.Data.Length; i++) { int v = small.Data[i] / (scale * scale); small.Data[i] = Argb(v, v, v); }
            var mask = InkMask(small);
            var xs = new List<double>();
            var ys = new List<double>();
            for (int i = w; i < mask.Length; i++) if (mask[i] && !mask[i - w]) { xs.Add(i % w - w / 2); ys.Add(i / w - h / 2); }
            if (xs.Count < 10) return p;
            double Score(double degrees)
            {
                double a = degrees * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
                var rows = new long[2 * (w + h) + 1];
                for (int k = 0; k < xs.Count; k++) rows[(int)Math.Round(ys[k] * cos - xs[k] * sin) + w + h]++;
                long score = 0;
                foreach (long count in rows) score += count * count;
                return score;
            }
            // A coarse pass in 0.5° steps, then a fine one around its result; when several angles
            // score the same, their middle is taken.
            double best = 0;
            foreach (double step in new[] { 0.5, 0.025 })
            {
                double center = best, top = -1;
                var ties = new List<double>();
                for (int k = -20; k <= 20; k++)
                {
                    double score = Score(center + k * step);
                    if (score > top) { top = score; ties.Clear(); }
                    if (score == top) ties.Add(center + k * step);
                }
                best = ties.Average();
            }
            return Math.Abs(best) < 0.05 ? p : Rotate(p, best);
        }

        /// <summary>Rotates about the centre by bilinear sampling, keeping the size; uncovered corners are white.</summary>
        private static Pixels Rotate(Pixels p, double degrees)
        {
            double a = degrees * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a), cx = (p.Width - 1) / 2d, cy = (p.Height - 1) / 2d;
            var result = new Pixels(p.Width, p.Height);
            for (int y = 0; y < p.Height; y++)
                for (int x = 0; x < p.Width; x++)
                {
                    double sx = cx + (x - cx) * cos - (y - cy) * sin, sy = cy + (x - cx) * sin + (y - cy) * cos;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    double fx = sx - x0, fy = sy - y0, r = 0, g = 0, b = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int xi = x0 + (k & 1), yi = y0 + (k >> 1);
                        double weight = ((k & 1) == 1 ? fx : 1 - fx) * ((k >> 1) == 1 ? fy : 1 - fy);
                        int c = xi < 0 || yi < 0 || xi >= p.Width || yi >= p.Height ? White : p.Data[yi * p.Width + xi];
                        r += weight * ((c >> 16) & 255); g += weight * ((c >> 8) & 255); b += weight * (c & 255);
                    }
                    result.Data[y * p.Width + x] = Argb((int)(r + 0.5), (int)(g + 0.5), (int)(b + 0.5));
                }
            return result;
        }

        /// <summary>
        /// Keeps the rows and columns that hold ink, plus 1% of the shorter side; a row or column
        /// needs more than 1/500 of the shorter side in ink pixels, so lone specks are trimmed.
        /// </summary>
        private static Pixels Crop(Pixels p)
        {
            var mask = InkMask(p);
            var columns = new int[p.Width];
            var rows = new int[p.Height];
            int ink = 0;
            for (int i = 0; i < mask.Length; i++) if (mask[i]) { columns[i % p.Width]++; rows[i / p.Width]++; ink++; }
            int side = Math.Min(p.Width, p.Height), limit = side / 500, pad = side / 100;
            // A page with less ink than one short side's length holds only specks: it stays as it
            // is, like an all-white page, rather than shrinking to a speck.
            if (ink < side) return p;
            int left = Array.FindIndex(columns, n => n > limit), right = Array.FindLastIndex(columns, n => n > limit);
            int top = Array.FindIndex(rows, n => n > limit), bottom = Array.FindLastIndex(rows, n => n > limit);
            if (left < 0 || top < 0) return p;
            left = Math.Max(0, left - pad); top = Math.Max(0, top - pad);
            right = Math.Min(p.Width - 1, right + pad); bottom = Math.Min(p.Height - 1, bottom + pad);
            var result = new Pixels(right - left + 1, bottom - top + 1);
            for (int y = 0; y < result.Height; y++) Array.Copy(p.Data, (top + y) * p.Width + left, result.Data, y * result.Width, result.Width);
            return result;
        }
    }
}

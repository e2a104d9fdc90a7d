/*
 * Checks each image filter of ImageProcessor.Apply on bitmaps drawn in memory: deskew, white
 * cropping, border and punch-hole removal, tone filters and background cleaning. It also checks
 * the IsBlank ink count and the --enhance command. Measurements use Dark, which tests brightness
 * below 0.5, and Tilt, which compares where the first text line begins in two column bands.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class ImageProcessorTests
    {
        /// <summary>A page with three lines of "words", turned by angle; with border, on a dark scanner lid.</summary>
        private static Bitmap Page(float angle, bool border)
        {
            // The sheet is 340 x 240, centred on a 400 x 300 canvas. Each of its three lines holds
            // six 34 x 10 "words" set 44 px apart, and the lines are 40 px apart.
            var bitmap = new Bitmap(400, 300);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(border ? Color.FromArgb(30, 30, 30) : Color.White);
                // Moving the origin to the canvas centre before rotating turns the sheet about its
                // middle. The shapes are then drawn relative to that centre.
                g.TranslateTransform(200, 150);
                g.RotateTransform(angle);
                g.FillRectangle(Brushes.White, -170, -120, 340, 240);
                for (int line = 0; line < 3; line++)
                    for (int word = 0; word < 6; word++) g.FillRectangle(Brushes.Black, -130 + word * 44, -50 + line * 40, 34, 10);
            }
            return bitmap;
        }

        private static bool Dark(Bitmap b, int x, int y) => b.GetPixel(x, y).GetBrightness() < 0.5f;

        /// <summary>How far the top of the first line rises or falls from 20–40% to 60–80% of the width.</summary>
        private static int Tilt(Bitmap b)
        {
            // Top returns the first row, from the top, with a dark pixel in columns from to to−1.
            // First throws if the band holds no dark pixel.
            int Top(int from, int to) => Enumerable.Range(0, b.Height).First(y => Enumerable.Range(from, to - from).Any(x => Dark(b, x, y)));
            // For width 400, the bands are columns 80–159 and 240–319, 160 px apart. A 4° tilt
            // moves the line by about tan 4° × 160 ≈ 11 px.
            return Math.Abs(Top(b.Width / 5, b.Width * 2 / 5) - Top(b.Width * 3 / 5, b.Width * 4 / 5));
        }

        private static Bitmap Run(Bitmap source, EnhanceOptions options) => ImageProcessor.Apply(source, options, CancellationToken.None);

        [Fact]
        public void DeskewLevelsTiltedLines()
        {
            using (var page = Page(4, false))
            using (var result = Run(page, new EnhanceOptions { Deskew = true }))
            {
                // The source must start clearly tilted (more than 8 px) so that the leveled result
                // of at most 1 px means something.
                Assert.True(Tilt(page) > 8);
                Assert.True(Tilt(result) <= 1, "tilt " + Tilt(result));
                Assert.Equal(page.Size, result.Size);
                // A token that is already cancelled makes Apply throw even when no filter is
                // selected.
                Assert.Throws<OperationCanceledException>(() => ImageProcessor.Apply(page, new EnhanceOptions(), new CancellationToken(true)));
            }
        }

        [Fact]
        public void CropTrimsWhiteMarginsButKeepsABlankPageWithSpecks()
        {
            using (var page = new Bitmap(300, 200))
            {
                using (var g = Graphics.FromImage(page)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 100, 80, 50, 30); }
                using (var result = Run(page, new EnhanceOptions { CropWhite = true }))
                    Assert.True(result.Width >= 50 && result.Width <= 56 && result.Height >= 30 && result.Height <= 36, result.Size.ToString());
                // The same bitmap is redrawn as a blank page with a single 2 x 2 grey speck.
                // Cropping must not shrink the page down to that speck.
                using (var g = Graphics.FromImage(page)) { g.Clear(Color.White); g.FillRectangle(Brushes.Gray, 40, 40, 2, 2); }
                using (var result = Run(page, new EnhanceOptions { CropWhite = true })) Assert.Equal(page.Size, result.Size);
            }
        }

        [Fact]
        public void BorderAndPunchHoleGoAndTextStays()
        {
            using (var page = new Bitmap(300, 400))
            {
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    // A 24 px pen is centred on the rectangle's edges, so about 12 px of black lie
                    // inside every edge of the 300 x 400 page.
                    using (var pen = new Pen(Color.Black, 24)) g.DrawRectangle(pen, 0, 0, 300, 400);
                    // A 24 px dot centred at (34, 200) stands in the left margin like a punch
                    // hole. The checks below look at its centre.
                    g.FillEllipse(Brushes.Black, 22, 188, 24, 24);
                    g.FillRectangle(Brushes.Black, 80, 100, 180, 10);
                    g.FillRectangle(Brushes.Black, 80, 130, 180, 10);
                }
                using (var result = Run(page, new EnhanceOptions { RemoveBorders = true, RemovePunchHoles = true }))
                {
                    // Points in the top-left corner, the bottom edge, the right edge and the hole
                    // centre must all be light.
                    Assert.False(Dark(result, 5, 5) || Dark(result, 150, 395) || Dark(result, 295, 200) || Dark(result, 34, 200));
                    // The hole must be filled with exact white, not just a light colour.
                    Assert.Equal(Color.White.ToArgb(), result.GetPixel(34, 200).ToArgb());
                    Assert.True(Dark(result, 150, 105) && Dark(result, 85, 135));
                }
            }
        }

        [Fact]
        public void ToneFiltersChangePixelsTheRightWay()
        {
            using (var page = new Bitmap(256, 40))
            {
                for (int x = 0; x < 256; x++)
                    for (int y = 0; y < 40; y++) page.SetPixel(x, y, y < 20 ? Color.FromArgb(x, 255 - x, 90) : (x + y) % 2 == 0 ? Color.Black : Color.White);
                // At runs one filter set and reads a single pixel, disposing the result bitmap.
                Color At(EnhanceOptions o, int x, int y) { using (var r = Run(page, o)) return r.GetPixel(x, y); }
                // Nothing selected (and brightness and contrast at 0) leaves every pixel as it was.
                using (var same = Run(page, new EnhanceOptions()))
                    Assert.True(Enumerable.Range(0, 256 * 40).All(i => same.GetPixel(i % 256, i / 256) == page.GetPixel(i % 256, i / 256)));
                var gray = At(new EnhanceOptions { Grayscale = true }, 200, 5);
                Assert.True(gray.R == gray.G && gray.G == gray.B);
                using (var bw = Run(page, new EnhanceOptions { BlackWhite = true }))
                {
                    // Black-and-white output must contain exactly two distinct colours, one of
                    // them pure black.
                    var values = Enumerable.Range(0, 256 * 40).Select(i => bw.GetPixel(i % 256, i / 256)).Distinct().ToList();
                    Assert.Equal(2, values.Count);
                    Assert.Contains(Color.FromArgb(0, 0, 0), values);
                }
                // Checked after several runs, this shows that Apply left the source bitmap
                // unchanged: pixel (200, 5) is still (200, 55, 90).
                Assert.Equal(Color.FromArgb(200, 55, 90), page.GetPixel(200, 5));
                // At x = 100, blue starts at 90. Brightness +40 must raise it and −40 must lower
                // it.
                Assert.True(At(new EnhanceOptions { Brightness = 40 }, 100, 5).B > 90 && At(new EnhanceOptions { Brightness = -40 }, 100, 5).B < 90);
                var contrast = At(new EnhanceOptions { Contrast = 50 }, 200, 5);
                // Contrast must push the 200 red channel higher and the 55 green channel lower,
                // both away from the middle.
                Assert.True(contrast.R > 200 && contrast.G < 55);
                var smooth = At(new EnhanceOptions { Descreen = true }, 100, 30);
                // On the checkerboard, descreening must blend black and white neighbours into a
                // middle value.
                Assert.InRange(smooth.R, 100, 155);
            }
            using (var paper = new Bitmap(200, 100))
            {
                // Off-white paper, (205, 200, 190), with a 100 x 10 black bar.
                using (var g = Graphics.FromImage(paper)) { g.Clear(Color.FromArgb(205, 200, 190)); g.FillRectangle(Brushes.Black, 50, 40, 100, 10); }
                using (var clean = Run(paper, new EnhanceOptions { CleanBackground = true }))
                {
                    // Cleaning must turn the paper exact white while the bar stays dark.
                    Assert.Equal(Color.White.ToArgb(), clean.GetPixel(10, 10).ToArgb());
                    Assert.True(Dark(clean, 100, 45));
                }
            }
        }

        [Fact]
        public void IsBlankCountsInk()
        {
            using (var page = new Bitmap(300, 200))
            {
                // The two specks cover 4 + 6 = 10 pixels of the 60,000, so the page counts as
                // blank at this threshold.
                using (var g = Graphics.FromImage(page)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 40, 50, 2, 2); g.FillRectangle(Brushes.Black, 200, 150, 3, 2); }
                Assert.True(ImageProcessor.IsBlank(page, 0.0012));
                // The 240 x 8 bar adds 1,920 dark pixels, which is enough to make the page not
                // blank.
                using (var g = Graphics.FromImage(page)) g.FillRectangle(Brushes.Black, 30, 90, 240, 8);
                Assert.False(ImageProcessor.IsBlank(page, 0.0012));
            }
        }

        [Fact]
        public void EnhanceCommandStraightensAndTrimsABorderedPage()
        {
            string folder = Cli.TempFolder(), input = Path.Combine(folder, "in.png"), output = Path.Combine(folder, "out.png");
            // This time the tilted sheet lies on the dark lid, so the command must remove the
            // border as well as straighten and crop.
            using (var page = Page(4, true)) page.Save(input, ImageFormat.Png);
            var run = Cli.Run("--enhance", input, output, "--deskew", "--crop", "--remove-borders");
            Assert.True(run.Exit == 0, run.Err);
            Assert.Contains("\"status\":\"saved\"", run.Out);
            using (var result = new Bitmap(output))
            {
                // The words span about 254 x 90 px. A result under 300 x 160 shows that both the
                // dark lid and the white sheet margins were trimmed.
                Assert.True(result.Width < 300 && result.Height < 160, result.Size.ToString());
                Assert.True(Tilt(result) <= 1, "tilt " + Tilt(result));
                // Neither corner may still show the dark lid.
                Assert.False(Dark(result, 0, 0) || Dark(result, result.Width - 1, result.Height - 1));
            }
            Directory.Delete(folder, true);
        }
    }
}

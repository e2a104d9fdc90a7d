using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

// Mono's libgdiplus can crash when several threads draw at once, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaTec.Scan.Tests
{
    /// <summary>
    /// Pages that the tests draw: white paper with a line of printed text.
    /// </summary>
    internal static class TestImages
    {
        public static Bitmap Page(string text, int width = 1200, int height = 700)
        {
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 36))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 60, 80);
            }
            return bitmap;
        }

        public static string Png(string folder, string name, string text, int width = 1200, int height = 700)
        {
            string path = Path.Combine(folder, name);
            using (var bitmap = Page(text, width, height)) bitmap.Save(path, ImageFormat.Png);
            return path;
        }

        /// <summary>A multi-page TIFF with one drawn page per text, joined by tiffcp.</summary>
        public static string Tiff(string folder, string name, params string[] texts)
        {
            var pages = texts.Select((text, i) =>
            {
                string page = Path.Combine(folder, name + "." + i + ".tif");
                using (var bitmap = Page(text, 700, 1000)) bitmap.Save(page, ImageFormat.Tiff);
                return page;
            }).ToList();
            string path = Path.Combine(folder, name);
            Cli.Tool("tiffcp", pages.Concat(new[] { path }).ToArray());
            return path;
        }
    }
}

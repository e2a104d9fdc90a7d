/*
 * Pairs a page document with its thumbnail and two display strings for one row.
 */
using System.Windows.Media.Imaging;

namespace WelsaTec.Scan
{
    internal sealed class PageRow
    {
        public PageDocument Page { get; set; }
        public BitmapSource Thumbnail { get; set; }
        public string Label { get; set; }
        public string Detail { get; set; }
    }
}

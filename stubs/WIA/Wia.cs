// Stand-in for the Windows Image Acquisition (WIA) device, a scanner, where there is no COM (Mono).
// WiaScanner finds these types by name in assembly WIA. The scanner's paper is the image files of
// the folder named by the environment variable WELSATEC_WIA_FOLDER: one device exists while that
// folder exists. Flatbed gives the first file; the feeder gives the files in name order and then
// throws COMException 0x80210003 (paper empty), as WIA does. Pages are saved as PNG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    public class Property
    {
        public Property(int id, object value) { PropertyID = id; Value = value; }
        public int PropertyID { get; }
        public object Value { get; set; }
    }

    public class DeviceManager
    {
        public List<DeviceInfo> DeviceInfos =>
            Directory.Exists(Folder) ? new List<DeviceInfo> { new DeviceInfo() } : new List<DeviceInfo>();

        internal static string Folder => Environment.GetEnvironmentVariable("WELSATEC_WIA_FOLDER") ?? "";

        internal static string[] Pages => Directory.GetFiles(Folder)
            .Where(path => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" }
                .Contains(Path.GetExtension(path).ToLowerInvariant()))
            .OrderBy(path => path, StringComparer.Ordinal).ToArray();

        internal static COMException PaperEmpty() =>
            new COMException("There are no documents in the document feeder.", unchecked((int)0x80210003));
    }

    public class DeviceInfo
    {
        public int Type => 1;
        public List<Property> Properties { get; } = new List<Property> { new Property(7, "Folder Scanner") };
        public Device Connect() => new Device();
    }

    public class Device
    {
        public Device() { Items = new Items(this); }
        public List<Property> Properties { get; } = new List<Property> { new Property(3088, 2) };
        public Items Items { get; }
    }

    public class Items
    {
        private readonly Item item;
        internal Items(Device device) { item = new Item(device); }
        public Item this[int index] => index == 1 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Item
    {
        private readonly Device device;
        private int next;
        internal Item(Device device) { this.device = device; }

        public List<Property> Properties { get; } = new List<Property>
            { new Property(6146, 1), new Property(6147, 300), new Property(6148, 300), new Property(3097, 0) };

        public ImageFile Transfer(string format)
        {
            // 1 and 5 are the feeder (5 with duplex); anything else is the flatbed.
            int source = Convert.ToInt32(device.Properties.First(p => p.PropertyID == 3088).Value);
            var pages = DeviceManager.Pages;
            int index = source == 1 || source == 5 ? next++ : 0;
            if (index >= pages.Length) throw DeviceManager.PaperEmpty();
            return new ImageFile(pages[index]);
        }
    }

    public class ImageFile
    {
        private readonly string path;
        internal ImageFile(string path) { this.path = path; }

        public void SaveFile(string fileName)
        {
            using (var image = new Bitmap(path)) image.Save(fileName, ImageFormat.Png);
        }
    }

    public class CommonDialog
    {
        public ImageFile ShowAcquireImage(int deviceType, int intent, int bias, string formatID,
            bool alwaysSelectDevice, bool useCommonUI, bool cancelError)
        {
            if (new DeviceManager().DeviceInfos.Count == 0)
                throw new COMException("No WIA device of the selected type is available.", unchecked((int)0x80210015));
            return new Item(new Device()).Transfer(formatID);
        }
    }
}

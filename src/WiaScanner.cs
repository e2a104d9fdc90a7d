/*
 * Drives Windows Image Acquisition through late-bound COM calls on dynamic objects. It can list
 * scanner names, scan one page through the system acquisition dialog, or scan a batch of pages
 * from a device chosen by a ScanProfile. Scans are saved as uniquely named PNG files in the temp
 * directory, and their paths are returned to the caller, who then owns the files. ComType finds
 * the COM type, while DeviceName and SetProperty match properties by numeric id and ignore any
 * errors. Every COM object created here is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WelsaTec.Scan {
  internal static class WiaScanner {
    private const string PngFormat = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// Lists only devices whose Type is 1. A device that has no property 7 is listed as "Scanner",
    /// so names can repeat. If WIA is missing or enumeration fails, the list is empty or partial.
    /// </summary>
    public static List<string> ListDevices() {
      var result = new List<string>();
      dynamic manager = null;
      try {
        var type = ComType("WIA.DeviceManager");
        if (type == null) return result;
        manager = Activator.CreateInstance(type);
        foreach (var info in manager.DeviceInfos) {
          // Per-device try, so one failing device does not hide the rest.
          try {
            if ((int)info.Type != 1) continue;
            string name = "Scanner";
            foreach (var property in info.Properties)
              if ((int)property.PropertyID == 7) { name = Convert.ToString(property.Value); break; }
            result.Add(name);
          } catch { }
        }
      } catch { } finally {
        // FinalReleaseComObject frees the COM object now instead of waiting for garbage
        // collection.
        if (manager != null && Marshal.IsComObject(manager)) Marshal.FinalReleaseComObject(manager);
      }
      return result;
    }

    /// <summary>
    /// Returns a PNG path, or null when the dialog yields no image or ends with one of the two
    /// caught codes. Throws InvalidOperationException when WIA is unavailable.
    /// </summary>
    public static string AcquireWithSystemDialog() {
      var output = Path.Combine(Path.GetTempPath(), "LantaRen-" + Guid.NewGuid().ToString("N") + ".png");
      dynamic dialog = null, image = null;
      try {
        var type = ComType("WIA.CommonDialog") ??
                   throw new InvalidOperationException("Windows Image Acquisition is unavailable.");
        dialog = Activator.CreateInstance(type);
        image = dialog.ShowAcquireImage(1, 1, 0, PngFormat, true, true, false);
        if (image == null) return null;
        image.SaveFile(output);
        // A missing or zero-length file is deleted and reported as an error rather than returned as
        // a scanned page.
        if (!File.Exists(output) || new FileInfo(output).Length == 0) {
          // A failed delete is ignored so the IOException still reaches the caller.
          try { File.Delete(output); } catch { }
          throw new IOException("The scanner returned an empty image.");
        }
        return output;
      } catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80210064) ||
                                       ex.ErrorCode == unchecked((int)0x800704C7)) {
        return null; // user cancelled
      } finally {
        if (image != null && Marshal.IsComObject(image)) Marshal.FinalReleaseComObject(image);
        if (dialog != null && Marshal.IsComObject(dialog)) Marshal.FinalReleaseComObject(dialog);
      }
    }

    /// <summary>
    /// Device choice: the first scanner is the fallback, and a case-insensitive name match replaces
    /// it and stops the search. Example: with devices A and B and profile.Device "b", A is picked
    /// first, then B, then the loop breaks. With no match, A is used.
    /// </summary>
    public static List<string> AcquireBatch(ScanProfile profile, System.Threading.CancellationToken token) {
      profile = profile ?? new ScanProfile();
      const int source = 3088;
      const int dpiX = 6147, dpiY = 6148, color = 6146, pageSize = 3097;
      var result = new List<string>();
      dynamic manager = null;
      dynamic device = null;
      dynamic collection = null;
      try {
        var type = ComType("WIA.DeviceManager") ??
                   throw new InvalidOperationException("Windows Image Acquisition is unavailable.");
        manager = Activator.CreateInstance(type);
        dynamic selected = null;
        foreach (var info in manager.DeviceInfos) {
          if ((int)info.Type != 1) continue;
          string name = DeviceName(info);
          if (selected == null ||
              string.Equals(name, profile.Device, StringComparison.OrdinalIgnoreCase))
            selected = info;
          if (string.Equals(name, profile.Device, StringComparison.OrdinalIgnoreCase)) break;
        }
        if (selected == null)
          throw new InvalidOperationException("No WIA scanner is connected. Refresh the device list or import images instead.");
        device = selected.Connect();

        // Feeder with Duplex sets 5, Feeder alone sets 1, and any other Source sets 2.
        SetProperty(device.Properties, source,
          profile.Source.Equals("Feeder", StringComparison.OrdinalIgnoreCase)
            ? (profile.Duplex ? 5 : 1) : 2);
        // Items is a COM collection, so index 1 is its first item.
        collection = device.Items[1];
        SetProperty(collection.Properties, dpiX, profile.Dpi);
        SetProperty(collection.Properties, dpiY, profile.Dpi);
        // BlackWhite maps to 4, Grayscale to 2, and any other mode to 1.
        SetProperty(collection.Properties, color,
          profile.ColorMode.Equals("BlackWhite", StringComparison.OrdinalIgnoreCase)
            ? 4
            : profile.ColorMode.Equals("Grayscale", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
        SetProperty(collection.Properties, pageSize,
          profile.PageSize.Equals("Letter", StringComparison.OrdinalIgnoreCase) ? 1 : 0);

        // A non-feeder source scans one page. A feeder scans up to MaximumPages, floored at 1, so
        // 0 or a negative value still gives one page.
        int wanted = profile.Source.Equals("Feeder", StringComparison.OrdinalIgnoreCase)
          ? Math.Max(1, profile.MaximumPages) : 1;
        for (int index = 0; index < wanted; index++) {
          // Cancellation is checked only between pages, not during a transfer.
          token.ThrowIfCancellationRequested();
          dynamic page = null;
          try {
            page = collection.Transfer(PngFormat);
            if (page == null) break;
            var output = Path.Combine(Path.GetTempPath(),
              "LantaRen-" + Guid.NewGuid().ToString("N") + ".png");
            page.SaveFile(output);
            // Added before the check, so the cleanup below also deletes an empty page file.
            result.Add(output);
            if (!File.Exists(output) || new FileInfo(output).Length == 0)
              throw new IOException("The scanner returned an empty image.");
          } catch (COMException ex) {
            // The cast to uint lets the hex literals above 0x7FFFFFFF compare correctly.
            var code = unchecked((uint)ex.ErrorCode);
            // Turned into OperationCanceledException, which the outer catch handles, so pages
            // already saved are deleted.
            if (code == 0x800704C7u) throw new OperationCanceledException("Scanning was cancelled.", ex, token);
            // These codes end the loop and keep the saved pages. For example, if they occur on the
            // fourth of ten feeder pages, three paths are returned.
            if (code == 0x80210003u || code == 0x80210064u) break;
            throw;
          } finally {
            if (page != null && Marshal.IsComObject(page)) Marshal.FinalReleaseComObject(page);
          }
        }
        return result;
      } catch {
        // Any failure deletes every file saved so far and rethrows, so the caller gets either a
        // full result or no files.
        foreach (var path in result) try { File.Delete(path); } catch { }
        throw;
      } finally {
        if (collection != null && Marshal.IsComObject(collection)) Marshal.FinalReleaseComObject(collection);
        if (device != null && Marshal.IsComObject(device)) Marshal.FinalReleaseComObject(device);
        if (manager != null && Marshal.IsComObject(manager)) Marshal.FinalReleaseComObject(manager);
      }
    }

    /// <summary>
    /// Where the runtime has no COM activation (Mono), the type is looked up by name in assembly WIA.
    /// </summary>
    private static Type ComType(string progId) {
      // When the ProgID is not registered, this returns null, which callers handle.
      try { return Type.GetTypeFromProgID(progId); }
      catch (NotImplementedException) { return Type.GetType(progId + ", WIA"); }
    }

    private static string DeviceName(object info) {
      string name = "Scanner";
      try {
        foreach (var property in ((dynamic)info).Properties)
          if ((int)property.PropertyID == 7) { name = Convert.ToString(property.Value); break; }
      } catch { }
      return name;
    }

    /// <summary>
    /// Sets the first property whose id matches. A missing id or a rejected value is silently
    /// ignored, and the device keeps its own setting.
    /// </summary>
    private static void SetProperty(object properties, int id, object value) {
      try {
        foreach (var property in (dynamic)properties)
          if ((int)property.PropertyID == id) { property.Value = value; return; }
      } catch { }
    }
  }
}

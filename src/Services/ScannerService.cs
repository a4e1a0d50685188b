/*
 * Wraps WIA COM objects to find a scanner, configure it and pull a page into a System.Drawing
 * bitmap. Connect must succeed before ScanPage can work on the device, and SetAdfMode does nothing
 * until then. ScanWithDialog instead lets the WIA common dialog choose device and settings and
 * ignores the connection. Both acquisition paths decode the transferred bytes into a new Bitmap
 * owned by the caller. Dispose releases the COM references, after which Connect returns false.
 */
namespace DocumentScanner.Services
{
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices;
    using WIA;

    /// <summary>
    /// Handles interaction with the physical scanner via WIA 2.0 COM interop.
    /// Supports single page scanning via automated property injection.
    /// </summary>
    public partial class ScannerService : IDisposable
    {
        private WIA.DeviceManager? _deviceManager;
        private WIA.Device? _connectedDevice;

        public ScannerService()
        {
            // Created once per instance and reused by every Connect call.
            _deviceManager = new WIA.DeviceManager();
        }

        /// <summary>
        /// Connects to a specific WIA device by its ID.
        /// </summary>
        public bool Connect(string deviceId)
        {
            // Returns false both after Dispose and when no device matches the ID; only COM
            // failures become exceptions.
            if (_deviceManager == null) return false;

            try
            {
                foreach (WIA.DeviceInfo di in _deviceManager.DeviceInfos)
                {
                    if (di.DeviceID == deviceId)
                    {
                        _connectedDevice = di.Connect();
                        return true;
                    }
                }
                return false;
            }
            catch (COMException ex)
            {
                // The COM error is rethrown as InvalidOperationException and kept as the inner
                // exception.
                throw new InvalidOperationException($"Failed to connect to scanner: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Acquires a single page from the feeder or flatbed.
        /// Applies DPI and color mode based on spec.
        /// </summary>
        /// <param name="dpi">Resolution: 150 for speed, 300 for OCR</param>
        /// <param name="colorMode">1=Color, 2=Grayscale, 4=BW</param>
        public System.Drawing.Bitmap ScanPage(int dpi = 300, int colorMode = 1)
        {
            if (_connectedDevice == null)
                throw new InvalidOperationException("No scanner connected. Please select a scanner first.");

            try
            {
                // Resolution and intent are set on the scan item, while SetAdfMode sets document
                // handling on the device itself.
                WIA.Item item = GetScannerItem();

                // Apply property injection (WIA 2.0)
                SafeSetProperty(item.Properties, WiaPropertyId.HorizontalResolution, dpi, "Horizontal Resolution");
                SafeSetProperty(item.Properties, WiaPropertyId.VerticalResolution, dpi, "Vertical Resolution");
                
                // colorMode 1 and 2 pass through unchanged; any other value, including 4, becomes
                // 4.
                int intent = colorMode switch
                {
                    2 => 2, // Grayscale
                    1 => 1, // Color
                    _ => 4  // Black and White
                };
                SafeSetProperty(item.Properties, WiaPropertyId.CurrentIntent, intent, "Intent/Color Mode");

                // Transfer to memory - using WIA Format GUID for BMP
                WIA.ImageFile imageFile;
                try 
                {
                    // The transfer result is cast to ImageFile so its raw bytes can be read below.
                    imageFile = (WIA.ImageFile)item.Transfer("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}");
                }
                catch (System.Runtime.InteropServices.COMException scanEx)
                {
                    // The HRESULT is formatted as eight hex digits to match the two codes that get
                    // operator-friendly messages; other COM errors are rethrown unchanged.
                    string code = $"0x{scanEx.ErrorCode:X8}";
                    if (code == "0x80210001") throw new Exception($"General scanner failure (0x80210001). Please ensure the scanner is not busy, paper is not jammed, and the device is powered on.", scanEx);
                    if (code == "0x80210003") throw new Exception($"Scanner is busy (0x80210003). Please wait or restart the device.", scanEx);
                    throw;
                }
                // GDI+ reads from the stream for as long as the bitmap lives, so the stream is left
                // open and goes with the bitmap.
                return new System.Drawing.Bitmap(new MemoryStream((byte[])imageFile.FileData.BinaryData));
            }
            catch (System.Exception scanEx)
            {
                // Every failure, including the friendly messages above, is wrapped once more, so
                // callers see "Acquisition failed:" followed by the inner message.
                throw new System.Exception($"Acquisition failed: {scanEx.Message}", scanEx);
            }
        }

        public void SetAdfMode(bool useAdf)
        {
            // Without a connected device the call is ignored rather than throwing, unlike
            // ScanPage.
            if (_connectedDevice == null) return;
            SafeSetProperty(_connectedDevice.Properties, WiaPropertyId.DocumentHandlingSelect, 
                useAdf ? 1 : 2, // 1=Feeder, 2=Flat
                "ADF Selection");
        }

        /// <summary>
        /// Uses WIA's standard common dialog to acquire a scan.
        /// This is more reliable for specific drivers (like Canon/HP) that don't support direct transfer.
        /// </summary>
        public System.Drawing.Bitmap? ScanWithDialog()
        {
            try
            {
                // The dialog picks the device itself, so this path works without Connect.
                var dialog = new WIA.CommonDialog();
                // Specify device type and intent
                WIA.ImageFile? image = dialog.ShowAcquireImage(
                    WIA.WiaDeviceType.ScannerDeviceType, 
                    WIA.WiaImageIntent.ColorIntent,
                    WIA.WiaImageBias.MaximizeQuality,
                    "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}", // BMP
                    false, // ShowPreview
                    true,  // ShowSourceSelection
                    false); // ShowPageAndSource

                if (image == null) return null; // User cancelled

                // The stream stays open for the bitmap's life, as in ScanPage.
                return new System.Drawing.Bitmap(new MemoryStream((byte[])image.FileData.BinaryData));
            }
            catch (COMException ex)
            {
                // A cancelled dialog returns null above; a COM error is a device failure, so it is
                // reported as ScanPage reports one rather than taken for a cancel.
                throw new Exception($"Acquisition failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Relies on Connect having succeeded; ScanPage checks this before calling.
        /// </summary>
        private WIA.Item GetScannerItem()
        {
            // Standard WIA 2.0 scanner item is usually the first one
            if (_connectedDevice.Items.Count == 0)
                throw new InvalidOperationException("Scanner has no scan items available.");

            return _connectedDevice.Items[1]; // 1-based index for WIA items
        }

        private static void SetWiaProperty(Properties properties, int propertyId, object value)
        {
            SafeSetProperty(properties, propertyId, value, "Unknown Property");
        }

        /// <summary>
        /// The device is released before the manager, and both are nulled, so a second Dispose does
        /// nothing. Only COM objects are released; ReleaseComObject throws for any other object.
        /// </summary>
        public void Dispose()
        {
            if (_connectedDevice != null)
            {
                if (Marshal.IsComObject(_connectedDevice)) Marshal.ReleaseComObject(_connectedDevice);
                _connectedDevice = null;
            }
            if (_deviceManager != null)
            {
                if (Marshal.IsComObject(_deviceManager)) Marshal.ReleaseComObject(_deviceManager);
                _deviceManager = null;
            }
        }
    }
}

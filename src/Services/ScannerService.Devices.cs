/*
 * The part of ScannerService that lists scanner devices, asks the feeder for paper and sets WIA
 * properties without letting a device's refusal stop the scan.
 */
namespace DocumentScanner.Services
{
    using WIA;

    public partial class ScannerService
    {
        /// <summary>WIA's FEED_READY flag of DocumentHandlingStatus.</summary>
        private const int FeedReady = 0x01;

        /// <summary>
        /// The name and device ID of each scanner device, in the order WIA lists them.
        /// </summary>
        public List<(string Name, string DeviceId)> GetAvailableScanners()
        {
            var scanners = new List<(string Name, string DeviceId)>();
            if (_deviceManager == null) return scanners;
            foreach (DeviceInfo di in _deviceManager.DeviceInfos)
            {
                // Cameras and video devices share the manager's list; only scanners can scan pages.
                if (di.Type == WiaDeviceType.ScannerDeviceType)
                    scanners.Add((di.Properties["Name"].get_Value().ToString(), di.DeviceID));
            }
            return scanners;
        }

        /// <summary>
        /// True while the connected device's feeder reports paper ready; false with no device.
        /// </summary>
        public bool HasPaperInFeeder()
        {
            if (_connectedDevice == null) return false;
            foreach (Property p in _connectedDevice.Properties)
            {
                if (p.PropertyID == WiaPropertyId.DocumentHandlingStatus)
                    return (Convert.ToInt32(p.get_Value()) & FeedReady) != 0;
            }
            return false;
        }

        /// <summary>
        /// Sets the property with that ID where the item has it. Drivers differ in what they
        /// accept, so a refused value is logged and the scan goes on with the device's own.
        /// </summary>
        private static void SafeSetProperty(Properties properties, int propertyId, object value, string name)
        {
            foreach (Property p in properties)
            {
                if (p.PropertyID != propertyId) continue;
                try { p.set_Value(ref value); }
                catch (Exception ex) { DiagnosticLogger.LogError($"Scanner refused {name} = {value}", ex); }
                return;
            }
        }
    }
}

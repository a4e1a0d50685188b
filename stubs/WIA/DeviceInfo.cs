/*
 * Stand-in for WIA.DeviceInfo: describes the stand-in scanner and connects to it.
 */
namespace WIA
{
    public class DeviceInfo
    {
        public string DeviceID => "STANDIN\\0000";
        public WiaDeviceType Type => WiaDeviceType.ScannerDeviceType;
        public Properties Properties { get; } = new Properties(new Property(7, "Name", "Stand-in Scanner (WIA_PAGES_DIR)"));

        public Device Connect() => new Device();
    }
}

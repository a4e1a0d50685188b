/*
 * Stand-in for WIA.DeviceManager: lists the one stand-in scanner device.
 */
namespace WIA
{
    public class DeviceManager
    {
        public DeviceInfos DeviceInfos { get; } = new DeviceInfos();
    }
}

/*
 * Stand-in for WIA.DeviceInfos: the devices the manager knows, here the one stand-in scanner.
 */
using System.Collections;

namespace WIA
{
    public class DeviceInfos : IEnumerable
    {
        private readonly DeviceInfo[] _infos = { new DeviceInfo() };

        public IEnumerator GetEnumerator() => _infos.GetEnumerator();
    }
}

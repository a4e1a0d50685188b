/*
 * Stand-in for WIA.Properties: a device's or item's properties, found by name or property ID.
 */
using System.Collections;
using System.Linq;

namespace WIA
{
    public class Properties : IEnumerable
    {
        private readonly Property[] _properties;

        public Properties(params Property[] properties) { _properties = properties; }

        public Property this[object index] => _properties.First(p => index is int id ? p.PropertyID == id : p.Name == (string)index);

        public IEnumerator GetEnumerator() => _properties.GetEnumerator();
    }
}

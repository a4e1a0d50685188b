/*
 * Stand-in for WIA.Property: a value kept as set, or read live from the device.
 */
using System;

namespace WIA
{
    public class Property
    {
        private object _value;
        private readonly Func<object> _read;

        public Property(int id, string name, object value) { PropertyID = id; Name = name; _value = value; }
        public Property(int id, string name, Func<object> read) { PropertyID = id; Name = name; _read = read; }

        public int PropertyID { get; }
        public string Name { get; }

        public object get_Value() => _read != null ? _read() : _value;
        public void set_Value(ref object value) { _value = value; }
    }
}

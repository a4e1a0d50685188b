/*
 * Stand-in for WIA.Items: the scan items of a device, indexed from 1 as in WIA.
 */
namespace WIA
{
    public class Items
    {
        private readonly Item[] _items;

        public Items(params Item[] items) { _items = items; }

        public int Count => _items.Length;
        public Item this[int index] => _items[index - 1];
    }
}

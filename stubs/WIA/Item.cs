/*
 * Stand-in for WIA.Item: takes resolution and intent settings and transfers the next page.
 */
using System.Runtime.InteropServices;

namespace WIA
{
    public class Item
    {
        /// <summary>WIA_ERROR_PAPER_EMPTY, the COM error a scanner gives with no paper.</summary>
        private const int PaperEmpty = unchecked((int)0x80210003);

        public Properties Properties { get; } = new Properties(
            new Property(6146, "Current Intent", 1),
            new Property(6147, "Horizontal Resolution", 300),
            new Property(6148, "Vertical Resolution", 300));

        /// <summary>Hands over the next page in BMP whatever format is asked for.</summary>
        public object Transfer(string formatId)
        {
            byte[] page = Paper.Take();
            if (page == null) throw new COMException("There are no documents in the document feeder.", PaperEmpty);
            return new ImageFile(page);
        }
    }
}

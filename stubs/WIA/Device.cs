/*
 * Stand-in for WIA.Device: one scan item, feeder selection, and a feeder status that reports
 * paper while page files remain.
 */
namespace WIA
{
    public class Device
    {
        /// <summary>WIA's FEED_READY flag of DocumentHandlingStatus.</summary>
        private const int FeedReady = 0x01;

        public Items Items { get; } = new Items(new Item());
        public Properties Properties { get; } = new Properties(
            new Property(3088, "Document Handling Select", 1),
            new Property(3087, "Document Handling Status", () => Paper.HasPaper ? FeedReady : 0));
    }
}

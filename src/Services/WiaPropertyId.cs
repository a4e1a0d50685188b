/*
 * Named WIA property IDs that ScannerService passes when setting resolution, colour intent and
 * flatbed or feeder selection.
 */
namespace DocumentScanner.Services
{
    /// <summary>
    /// WIA property identifiers used when configuring the scanner.
    /// </summary>
    internal static class WiaPropertyId
    {
        public const int HorizontalResolution = 6147;
        public const int VerticalResolution = 6148;
        public const int CurrentIntent = 6146;
        public const int DocumentHandlingSelect = 3088;
        public const int DocumentHandlingStatus = 3087;
    }
}

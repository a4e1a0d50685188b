/*
 * Pairs one recognised word with its pixel rectangle in the source image, so PdfService can place
 * searchable text.
 */
namespace DocumentScanner.Services
{
    /// <summary>
    /// A recognised word and its position in the scanned image.
    /// </summary>
    public struct WordLayout
    {
        public string Text;
        public System.Drawing.Rectangle Region;
    }
}

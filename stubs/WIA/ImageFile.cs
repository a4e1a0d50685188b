/*
 * Stand-in for WIA.ImageFile: a transferred image whose bytes sit in FileData.
 */
namespace WIA
{
    public class ImageFile
    {
        public ImageFile(byte[] data) { FileData = new Vector(data); }

        public Vector FileData { get; }
    }
}

/*
 * Stand-in for WIA.Vector: holds the raw bytes of an image file.
 */
namespace WIA
{
    public class Vector
    {
        public Vector(byte[] data) { BinaryData = data; }

        public object BinaryData { get; }
    }
}

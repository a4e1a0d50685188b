/*
 * Stand-in for the WIA enumerations that the common dialog takes.
 */
namespace WIA
{
    public enum WiaDeviceType { ScannerDeviceType = 1 }

    public enum WiaImageIntent { ColorIntent = 1 }

    public enum WiaImageBias { MaximizeQuality = 131072 }
}

/*
 * Stand-in for WIA.CommonDialog: instead of showing the acquire dialog it returns the next page,
 * or nothing when none is left, as a cancelled dialog does.
 */
namespace WIA
{
    public class CommonDialog
    {
        public ImageFile ShowAcquireImage(WiaDeviceType deviceType, WiaImageIntent intent, WiaImageBias bias,
            string formatId, bool alwaysSelectDevice, bool useCommonUI, bool cancelError)
        {
            byte[] page = Paper.Take();
            return page == null ? null : new ImageFile(page);
        }
    }
}

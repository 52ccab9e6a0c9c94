/*
 * Fetches PJL page count and configuration text through native calls, each filling a ref string
 * and returning it only when the native function returns true, else string.Empty.
 */
using InventoryUSBNet.PjlCommunication.Native;

namespace InventoryUSBNet.PjlCommunication
{
    public class PjlRequest : IPjlRequest
    {
        public string InfoPageCount(string devicePath)
        {
            var pageCount = "";
            return PjlNative.NDDUSB_InfoPageCount(devicePath, ref pageCount) ? pageCount : string.Empty;
        }
        
        public string InfoConfig(string devicePath)
        {
            var infoConfig = "";
            return PjlNative.NDDUSB_InfoConfig(devicePath, ref infoConfig) ? infoConfig : string.Empty;
        }
    }
}

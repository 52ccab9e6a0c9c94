/*
 * P/Invoke declarations into the native InventoryUSB library, using the C calling convention and
 * ANSI strings. Each takes a device path, hands its result back through a ref string, and returns
 * a bool.
 */
using System.Runtime.InteropServices;

namespace InventoryUSBNet.PjlCommunication.Native
{
    internal static class PjlNative
    {
        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_InfoPageCount", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_InfoPageCount(
            [MarshalAs(UnmanagedType.LPStr)] string devicePath,
            [MarshalAs(UnmanagedType.LPStr)] ref string output);

        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_InfoConfig", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_InfoConfig(
            [MarshalAs(UnmanagedType.LPStr)] string devicePath,
            [MarshalAs(UnmanagedType.LPStr)] ref string output);
    }
}

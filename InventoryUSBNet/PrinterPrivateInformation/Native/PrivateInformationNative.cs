/*
 * Declares P/Invoke entry points into InventoryUSB.dll, all using the cdecl convention and ANSI
 * strings, so managed strings cross as single-byte character pointers in the system code page.
 */
using System.Runtime.InteropServices;

namespace InventoryUSBNet.PrinterPrivateInformation.Native
{
    internal static class PrivateInformationNative
    {
        /// <summary>
        /// The marshaller copies the returned LPStr into a managed string and releases the native
        /// buffer with CoTaskMemFree.
        /// </summary>
        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_GetPrivateInformationJson", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        internal static extern string NDDUSB_GetPrivateInformationJson(
            [MarshalAs(UnmanagedType.LPStr)] string manufacturerName,
            [MarshalAs(UnmanagedType.LPStr)] string modelName,
            [MarshalAs(UnmanagedType.LPStr)] string devicePath);

        /// <summary>
        /// Takes a raw pointer, so the argument is passed without any marshalling.
        /// </summary>
        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_FreePrinterData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_FreePrinterData(System.IntPtr safeUsbPrinterDataNative);


        /// <summary>
        /// The ref LPStr is marshalled both ways: the initial value goes in as a native string, and
        /// the pointer left by the native side is copied back. The bool return is read as a 4-byte
        /// Win32 BOOL by default.
        /// </summary>
        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_GetManufacturer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_GetManufacturer(
            [MarshalAs(UnmanagedType.LPStr)] string devicePath,
            [MarshalAs(UnmanagedType.LPStr)] ref string output);

        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_GetModel", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_GetModel(
            [MarshalAs(UnmanagedType.LPStr)] string devicePath,
            [MarshalAs(UnmanagedType.LPStr)] ref string output);

        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_GetQueueName", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool NDDUSB_GetQueueName(
            [MarshalAs(UnmanagedType.LPStr)] string devicePath,
            [MarshalAs(UnmanagedType.LPStr)] ref string output);

        /// <summary>
        /// Returns the text of the most recent native failure, which InventoryUsb reads after
        /// catching SEHException.
        /// </summary>
        [DllImportAttribute("InventoryUSB.dll", EntryPoint = "NDDUSB_LastException", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        internal static extern string NDDUSB_LastException();
    }
}

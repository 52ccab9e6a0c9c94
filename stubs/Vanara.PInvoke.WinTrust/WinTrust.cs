// Stand-in for the Vanara.PInvoke.WinTrust package, which no registry here serves: only what
// lorviNia.LiveUpdate's WindowsSignatureValidator uses, written from that caller. It calls the real
// WinVerifyTrust of wintrust.dll, so it works only on Windows, where LiveUpdateUtils calls it.
using System;
using System.Runtime.InteropServices;
using Vanara.InteropServices;

namespace Vanara.PInvoke
{
    public static class WinTrust
    {
        public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true)]
        public static extern Win32Error WinVerifyTrust(HWND hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        public enum WTD_UI : uint { WTD_UI_ALL = 1, WTD_UI_NONE = 2, WTD_UI_NOBAD = 3, WTD_UI_NOGOOD = 4 }

        public enum WTD_REVOKE : uint { WTD_REVOKE_NONE = 0, WTD_REVOKE_WHOLECHAIN = 1 }

        /// <summary>
        /// Only the file choice is defined in this stub, while WinVerifyTrust also accepts catalog,
        /// blob, signer and certificate choices, numbered 2 to 5.
        /// </summary>
        public enum WTD_CHOICE : uint { WTD_CHOICE_FILE = 1 }

        /// <summary>
        /// The Windows auto-cache and auto-cache-flush state actions, 3 and 4, are left out of this
        /// stub.
        /// </summary>
        public enum WTD_STATEACTION : uint { WTD_STATEACTION_IGNORE = 0, WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2 }

        public enum WTD_UICONTEXT : uint { WTD_UICONTEXT_EXECUTE = 0, WTD_UICONTEXT_INSTALL = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public StrPtrUni pcwszFilePath;
            public HFILE hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPCallbackData;
            public WTD_UI dwUIChoice;
            public WTD_REVOKE fdwRevocationChecks;
            public WTD_CHOICE dwUnionChoice;
            public IntPtr pUnion;
            public WTD_STATEACTION dwStateAction;
            public HANDLE hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public WTD_UICONTEXT dwUIContext;
            public IntPtr pSignatureSettings;

            public WINTRUST_DATA()
            {
                this = default;
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
            }

            // the file to verify: copied to unmanaged memory that the union points at
            public WINTRUST_FILE_INFO pFile
            {
                get => Marshal.PtrToStructure<WINTRUST_FILE_INFO>(pUnion);
                set
                {
                    pUnion = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                    Marshal.StructureToPtr(value, pUnion, false);
                    dwUnionChoice = WTD_CHOICE.WTD_CHOICE_FILE;
                }
            }
        }
    }
}

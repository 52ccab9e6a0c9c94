/*
 * Checks a file's Authenticode signature through WinVerifyTrust using the Vanara bindings.
 * IsDigitallySigned builds the file and trust structures, copies them to unmanaged memory and
 * verifies the file. It then calls WinVerifyTrust a second time with the close state action to
 * release the state the verification created. ParseVerifyTrustResult turns the returned status
 * into a boolean and a readable message. Revocation is not checked, and no UI is shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.WinTrust;

namespace lorviNia.LiveUpdate
{
    [SupportedOSPlatform("windows")]
    public class WindowsSignatureValidator
    {
        public static bool IsDigitallySigned(string filePath, out string errorMessage)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = new StrPtrUni(filePath),
                hFile = HFILE.NULL,
                pgKnownSubject = IntPtr.Zero
            };

            // WTD_STATEACTION_VERIFY makes WinVerifyTrust keep state in hWVTStateData, which the
            // close call below must release.
            var  trustData = new WINTRUST_DATA
            {
                pPolicyCallbackData = IntPtr.Zero,
                pSIPCallbackData = IntPtr.Zero,
                dwUIChoice = WTD_UI.WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE.WTD_REVOKE_NONE,
                dwStateAction = WTD_STATEACTION.WTD_STATEACTION_VERIFY,
                hWVTStateData = HANDLE.NULL,
                dwUIContext = WTD_UICONTEXT.WTD_UICONTEXT_EXECUTE,
                pFile = fileInfo,
            };

            var trustDataPtr = trustData.MarshalToPtr(Marshal.AllocHGlobal, out _);

            var result = WinVerifyTrust(HWND.NULL, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);
            var isSigned = ParseVerifyTrustResult(result, out errorMessage);

            // The structure is read back so the state handle filled in by the verify call is
            // included in the close call.
            trustData = Marshal.PtrToStructure<WINTRUST_DATA>(trustDataPtr);
            trustData.dwStateAction = WTD_STATEACTION.WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(trustData, trustDataPtr, false);
            WinVerifyTrust(HWND.NULL, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);

            return isSigned;
        }

        private static bool ParseVerifyTrustResult(Win32Error lStatus, out string errorMessage)
        {
            // Returns "not signed" for unknown provider, unknown subject form or no signature, and
            // a generic message for any other code.
            string GetNoSignatureError(HRESULT h)
            {
                return (int)h switch
                {
                    HRESULT.TRUST_E_PROVIDER_UNKNOWN or HRESULT.TRUST_E_SUBJECT_FORM_UNKNOWN or HRESULT.TRUST_E_NOSIGNATURE => "The file is not signed.",
                    _ => "TRUST_E_NOSIGNATURE - An unknown error occurred trying to verify the signature of the file.",
                };
            }

            // On success, errorMessage also receives a success text, which callers get back
            // together with true.
            if (lStatus.Succeeded)
            {
                errorMessage = "The file is signed and the signature was verified.\n";
                return true;
            }

            // When the Win32Error's own text is non-blank it is used as is, and the code-specific
            // messages below are used only when that text is blank.
            var win32ErrorMessage = lStatus.ToString();

            if (!string.IsNullOrWhiteSpace(win32ErrorMessage))
            {
                errorMessage = win32ErrorMessage;
                return false;
            }

            errorMessage = (int)lStatus.ToHRESULT() switch
            {
                HRESULT.TRUST_E_SUBJECT_NOT_TRUSTED => "The signature is present, but not trusted.",
                HRESULT.TRUST_E_BAD_DIGEST => "The signature is present, but invalid.",
                HRESULT.TRUST_E_NOSIGNATURE => GetNoSignatureError(lStatus.ToHRESULT()),
                HRESULT.TRUST_E_EXPLICIT_DISTRUST => "The signature is present, but specifically disallowed.",
                HRESULT.CRYPT_E_SECURITY_SETTINGS => "CRYPT_E_SECURITY_SETTINGS - The hash representing the subject or the publisher wasn't explicitly trusted by the admin and admin policy has disabled user trust. No signature, publisher or timestamp errors.",
                _ => $"Error is: {lStatus}",
            };
            return false;
        }
    }
}

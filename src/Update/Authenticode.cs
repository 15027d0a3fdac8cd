/*
 * Checks the Authenticode signature of a file through WinVerifyTrust, with the generic verify
 * policy, no user interface and no revocation check. GameUpdater asks it about a downloaded
 * partial file, before that file replaces a target that must be signed.
 */
using System;
using System.Runtime.InteropServices;

namespace BrataRen.Update
{
    /// <summary>
    /// Authenticode check for downloaded files.
    /// </summary>
    public static class Authenticode
    {
        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2, the policy Windows uses for signed files.</summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// True only when WinVerifyTrust returns 0, and then reason is null. Otherwise reason holds
        /// the HRESULT in hex, for example "0x800B0100" for a file without a signature.
        /// </summary>
        public static bool IsTrusted(string path, out string reason)
        {
            IntPtr filePath = Marshal.StringToHGlobalUni(path);
            IntPtr fileInfo = IntPtr.Zero;
            try
            {
                var file = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                };
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(file, fileInfo, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfo,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                };
                Guid action = GenericVerifyV2;
                uint result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                reason = result == 0 ? null : "0x" + result.ToString("X8");
                return result == 0;
            }
            finally
            {
                // So a memoria nativa; as structs sao copias.
                Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(filePath);
            }
        }

        // ---------- Win32 ----------

        [DllImport("wintrust.dll")]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;    // UTF-16
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// pFile stands for the union, of which only the file choice is used. Field order and
        /// widths follow wintrust.h, so the natural alignment gives the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}

/*
 * Checks a file's Authenticode signature in two stages. WinVerifyTrustFile passes the path to the
 * Windows WinVerifyTrust API through unmanaged buffers. Only if that call returns zero does
 * SignerMatches read the signing certificate and search its subject for the expected text. The
 * verify call leaves state that a second call with the close action, on the same buffer, must
 * release before the buffers are freed. Any exception in either stage yields false instead of
 * propagating.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace ObbeTra.Service;

[SupportedOSPlatform("windows")]
internal static class AuthenticodeVerifier
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Values written into WINTRUST_DATA: no UI is shown, no revocation checks are requested, and
    /// the union holds file info.
    /// </summary>
    private const uint WTD_UI_NONE = 0x00000002;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_CHOICE_FILE = 0x00000001;
    private const uint WTD_STATEACTION_VERIFY = 0x00000001;
    private const uint WTD_STATEACTION_CLOSE = 0x00000002;
    private const uint WTD_SAFER_FLAG = 0x00000100;

    /// <summary>
    /// Sequential layout matches the native structure field by field, and cbStruct is set to its
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// Marshalled as a pointer to a native wide string that StructureToPtr allocates and
        /// DestroyStructure frees.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, nint pWVTData);

    /// <summary>
    /// Is true only when the signature verifies and the signer subject contains the expected text,
    /// ignoring case, so "CN=Foo Ltd" matches "foo ltd".
    /// </summary>
    public static bool IsTrustedObdanor(string filePath, string expectedSignerSubstring)
    {
        if (!WinVerifyTrustFile(filePath)) return false;
        return SignerMatches(filePath, expectedSignerSubstring);
    }

    private static bool SignerMatches(string filePath, string expected)
    {
        try
        {
            // Throws for a file with no embedded signature, which the catch turns into false.
            var baseCert = X509Certificate.CreateFromSignedFile(filePath);
            using var cert = new X509Certificate2(baseCert);
            return cert.Subject.Contains(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool WinVerifyTrustFile(string filePath)
    {
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = 0,
            pgKnownSubject = 0
        };
        // An unmanaged copy is needed because pFile must hold a pointer to it; the outer finally
        // frees it after the inner one destroys its contents.
        nint pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG
            };
            nint pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            try
            {
                Marshal.StructureToPtr(data, pData, false);
                // Zero means the signature verified; any nonzero status becomes false after
                // cleanup.
                int rc = WinVerifyTrust(0, ref action, pData);
                // The verify call allocates state data in hWVTStateData, and a second call with
                // the close action is needed to release it.
                // The struct is read back from the buffer first, so the close call receives the
                // state handle set by the verify call.
                data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // With true, the old contents are destroyed first; the struct holds only integers
                // and pointers, so nothing extra is freed.
                Marshal.StructureToPtr(data, pData, true);
                WinVerifyTrust(0, ref action, pData);
                return rc == 0;
            }
            // The path string that StructureToPtr allocated for the file info is freed with it.
            finally { Marshal.FreeHGlobal(pData); Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pInfo); }
        }
        catch { return false; }
        finally { Marshal.FreeHGlobal(pInfo); }
    }
}

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ObbeTra.Service;

/// <summary>
/// Pure-.NET protection of small secrets (e.g. the device token) bound to the
/// local machine identity.
///
/// <para>Uses <see cref="ProtectedData"/> (DPAPI) at LocalMachine scope
/// (works from a SYSTEM service).
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecureStore
{
    /// <summary>
    /// Ciphertext made with different entropy will not unprotect; changing this value makes every
    /// stored secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ObbeTra.v1");

    /// <summary>DPAPI-protects a small UTF-8 secret. Returns base64.</summary>
    public static string? Protect(string? plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return null;
        var data = Encoding.UTF8.GetBytes(plaintext);
        // LocalMachine scope lets any process on this machine unprotect the data. It is tied to
        // the machine, not to a user.
        var protectedBytes = ProtectedData.Protect(
            data, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>Reverse of <see cref="Protect"/>. Null on failure.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        // Bad base64, a different machine, or different entropy all return null and do not throw.
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            var data = Convert.FromBase64String(protectedBase64);
            var plain = ProtectedData.Unprotect(
                data, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }
}

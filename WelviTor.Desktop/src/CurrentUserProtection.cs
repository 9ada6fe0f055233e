/*
 * Wraps Windows DPAPI with current-user scope and a fixed application entropy, so only the same
 * Windows user, passing the same entropy, can unprotect the bytes. Null input throws before any
 * cryptography runs.
 */
using System.Security.Cryptography;

namespace WelviTor.Desktop;

/// <summary>Windows current-user protection (DPAPI) for secrets kept in memory or on disk.</summary>
public static class CurrentUserProtection
{
    /// <summary>
    /// Protect and Unprotect must use identical entropy, so changing it makes all earlier protected
    /// bytes fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = "WelviTor.Desktop.CurrentUser.v1"u8.ToArray();

    public static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain ?? throw new ArgumentNullException(nameof(plain)), Entropy, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] protectedBytes) =>
        ProtectedData.Unprotect(protectedBytes ?? throw new ArgumentNullException(nameof(protectedBytes)), Entropy, DataProtectionScope.CurrentUser);
}

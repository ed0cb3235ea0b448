using System.Security.Cryptography;

namespace AldaLor.Core;

/// <summary>Seals bytes to this user on this PC (Windows DPAPI), with extra entropy.</summary>
internal static class Dpapi
{
    internal static byte[] Protect(byte[] data, byte[] entropy) =>
        ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);

    /// <summary>Throws CryptographicException when the data was sealed elsewhere or changed.</summary>
    internal static byte[] Unprotect(byte[] data, byte[] entropy) =>
        ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
}

/*
 * Encrypts and decrypts strings with Windows DPAPI scoped to the current user, adds a fixed
 * entropy value to each call, and stores the ciphertext as Base64 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Prisalin.Companion.SongOverlay;

internal sealed class SongOverlaySecretProtector
{
    private static readonly byte[] Entropy = "Prisalin.Companion.SongOverlay.v1"u8.ToArray();

    public string Protect(string value)
    {
        // Blank or whitespace input gives an empty string instead of ciphertext.
        if (string.IsNullOrWhiteSpace(value)) return "";
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        try
        {
            var rawBytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(rawBytes);
        }
        catch (CryptographicException)
        {
            return "";
        }
    }
}

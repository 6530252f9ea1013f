// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. It really encrypts: AES-GCM with a per-user key kept
// in the user's local data folder, the entropy bound in as associated data, so the wrong entropy
// or changed bytes throw CryptographicException. Linked as source into the projects that call it.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

internal static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = output.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagBytes);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The data is not protected data.");
        }
        var output = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(UserKey(), TagBytes);
        // AesGcm throws AuthenticationTagMismatchException, a CryptographicException, on the wrong
        // entropy or key and on any changed byte.
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes), encryptedData.AsSpan(NonceBytes, TagBytes), output, optionalEntropy);
        return output;
    }

    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DataProtectionStandIn");
        var path = Path.Combine(folder, "user.key");
        lock (KeyGate)
        {
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            {
                file.Write(key);
            }
            return key;
        }
    }
}

/*
 * Keeps the device credential on disk, encrypted with Windows DPAPI for the current user with
 * fixed entropy, and keeps a separate plain-text install id. Save writes to a per-process
 * temporary file and then moves it over the credential, so a failed write does not replace an
 * existing credential.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Prisalin.Companion.Protocol;
namespace Prisalin.Companion.Core;
public sealed class SecureCredentialStore(string root) {
    private readonly string _path = Path.Combine(root, "device.credential");
    private readonly string _installIdPath = Path.Combine(root, "install.id");
    public void Save(DeviceCredential credential) {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var body = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credential, ProtocolV1.JsonOptions), "Prisalin.Companion.Device.v1"u8.ToArray(), DataProtectionScope.CurrentUser);
        // The process id in the temporary name keeps two running companions from writing the same
        // temporary file.
        var temporary = $"{_path}.{Environment.ProcessId}.tmp";
        try {
            File.WriteAllBytes(temporary, body);
            File.Move(temporary, _path, true);
        } finally {
            // After a successful move the temporary file no longer exists. The delete only removes
            // a leftover from a failed write or move.
            File.Delete(temporary);
        }
    }
    public DeviceCredential? Load() {
        if (!File.Exists(_path)) return null;
        // Decryption needs the same entropy bytes and the same Windows user account that saved the
        // file.
        var body = ProtectedData.Unprotect(File.ReadAllBytes(_path), "Prisalin.Companion.Device.v1"u8.ToArray(), DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<DeviceCredential>(body, ProtocolV1.JsonOptions);
    }
    /// <summary>
    /// Removes only the credential. The install id is kept, so re-pairing reuses it.
    /// </summary>
    public void Remove() => File.Delete(_path);
    public string GetOrCreateInstallId() {
        Directory.CreateDirectory(Path.GetDirectoryName(_installIdPath)!);
        // A missing file, or one whose contents do not parse as a GUID, gets a new id that is
        // written in its place.
        if (File.Exists(_installIdPath) && Guid.TryParse(File.ReadAllText(_installIdPath).Trim(), out var existing)) {
            return existing.ToString();
        }
        var created = Guid.NewGuid().ToString();
        File.WriteAllText(_installIdPath, created);
        return created;
    }
}

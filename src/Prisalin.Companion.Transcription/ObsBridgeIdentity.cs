using System.Security.Cryptography;
using System.Text;

namespace Prisalin.Companion.Transcription;

/// <summary>
/// The current user's identity hash that names the OBS bridge pipe, so the companion and the
/// bridge in OBS of the same user meet and other users' never do.
/// </summary>
public static class ObsBridgeIdentity
{
    public static string CurrentUserHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.UserDomainName}\\{Environment.UserName}")))[..16].ToLowerInvariant();
}

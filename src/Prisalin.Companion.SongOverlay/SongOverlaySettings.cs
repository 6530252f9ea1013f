/*
 * Holds the song overlay options, with defaults, and Normalize brings loaded or edited values back
 * into range before use.
 */
namespace Prisalin.Companion.SongOverlay;

public sealed class SongOverlaySettings
{
    public bool Enabled { get; set; } = true;
    public string ProviderId { get; set; } = "spotify";
    public HashSet<string> EnabledSources { get; set; } = MediaSourceCatalog.Defaults();
    public int HeartbeatSeconds { get; set; } = 30;
    public int SeekThresholdMilliseconds { get; set; } = 1500;
    public bool SendCoverArt { get; set; } = true;
    public bool UseSearchLinkFallback { get; set; } = true;
    public string SpotifyClientId { get; set; } = "";
    public string ProtectedSpotifyRefreshToken { get; set; } = "";

    public void Normalize()
    {
        // Normalize always sets the provider to this value, whatever was stored or set by default.
        ProviderId = "windows-media";
        // A null set, such as from JSON holding null, falls back to the catalog defaults before it
        // is filtered.
        EnabledSources ??= MediaSourceCatalog.Defaults();
        // Drops any id not in the catalog and rebuilds the set with ordinal comparison.
        EnabledSources = EnabledSources.Where(id => MediaSourceCatalog.All.Any(source => source.Id == id))
            .ToHashSet(StringComparer.Ordinal);
        // For example, 5 becomes 15 and 600 becomes 300.
        HeartbeatSeconds = Math.Clamp(HeartbeatSeconds, 15, 300);
        SeekThresholdMilliseconds = Math.Clamp(SeekThresholdMilliseconds, 500, 10000);
    }
}

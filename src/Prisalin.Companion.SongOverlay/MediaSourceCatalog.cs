/*
 * Sorts a media session into one of a fixed set of source ids by checking its app id and track
 * metadata, and keeps a catalog of labels and default-on flags for those ids. It also defines the
 * JSON records for now-playing events. Detect checks the app id first and looks at the metadata
 * only for browser sessions. DetectEnabled reroutes browser sessions when youtube is off, and
 * Label turns an id back into display text.
 */
using System.Text.Json.Serialization;
namespace Prisalin.Companion.SongOverlay;
/// <summary>
/// JSON key names come from the JsonPropertyName attributes, so renaming a property leaves the
/// serialized keys unchanged.
/// </summary>
internal sealed record TrackPayload( [property:JsonPropertyName("key")] string Key,[property:JsonPropertyName("title")] string Title,[property:JsonPropertyName("artist")] string Artist,[property:JsonPropertyName("album")] string Album,[property:JsonPropertyName("release_year")] string ReleaseYear,[property:JsonPropertyName("link")] string Link,[property:JsonPropertyName("cover")] CoverPayload Cover);
/// <summary>
/// The event record nests the playback and track records under the "playback" and "track" keys.
/// </summary>
internal sealed record PlaybackPayload( [property:JsonPropertyName("status")] string Status,[property:JsonPropertyName("position_ms")] long PositionMilliseconds,[property:JsonPropertyName("duration_ms")] long DurationMilliseconds,[property:JsonPropertyName("rate")] double Rate); internal sealed record NowPlayingEventPayload( [property:JsonPropertyName("protocol_version")] int ProtocolVersion,[property:JsonPropertyName("provider")] string Provider,[property:JsonPropertyName("session_id")] string SessionId,[property:JsonPropertyName("sequence")] long Sequence,[property:JsonPropertyName("event")] string Event,[property:JsonPropertyName("occurred_at")] long OccurredAt,[property:JsonPropertyName("playback")] PlaybackPayload Playback,[property:JsonPropertyName("track")] TrackPayload Track);

public sealed record MediaSourceDefinition(string Id,string Label,string Detail,bool EnabledByDefault);

public static class MediaSourceCatalog
{
    public static IReadOnlyList<MediaSourceDefinition> All { get; } = [
        new("wmp","Windows Media Player","Windows Media Player and the modern Windows Media Player app",true),
        new("youtube","YouTube / YouTube Music","YouTube playback exposed by Chrome or Edge",true),
        new("spotify","Spotify","Spotify desktop playback",true),
        new("vlc","VLC","VLC media playback",false),
        new("apple_music","iTunes / Apple Music","iTunes and Apple Music for Windows",false),
        new("soundcloud","SoundCloud","SoundCloud playback exposed by a browser or app",false),
        new("tidal","TIDAL","TIDAL playback exposed by a browser or app",false),
        new("bandcamp","Bandcamp","Bandcamp playback exposed by a browser",false),
        new("qobuz","Qobuz","Qobuz playback exposed by a browser or app",false)];

    /// <summary>
    /// The set uses ordinal comparison, so ids match case-sensitively; with this catalog it holds
    /// wmp, youtube and spotify.
    /// </summary>
    public static HashSet<string> Defaults() => All.Where(static source=>source.EnabledByDefault).Select(static source=>source.Id).ToHashSet(StringComparer.Ordinal);

    public static string? Detect(string? sourceAppId,string? title,string? artist,string? album)
    {
        // A null app id becomes empty, matches no check below, and so Detect returns null.
        var source=(sourceAppId??"").ToLowerInvariant();
        // string.Join treats null fields as empty, so missing metadata only leaves extra spaces.
        var metadata=string.Join(" ",new[]{title,artist,album}).ToLowerInvariant();
        // App id checks come before the browser check, so an app id containing "spotify" yields
        // spotify even if the title mentions youtube.
        if(source.Contains("spotify"))return "spotify";
        if(source.Contains("vlc"))return "vlc";
        if(source.Contains("itunes")||source.Contains("applemusic")||source.Contains("apple music"))return "apple_music";
        if(source.Contains("soundcloud"))return "soundcloud";
        if(source.Contains("tidal"))return "tidal";
        if(source.Contains("bandcamp"))return "bandcamp";
        if(source.Contains("qobuz"))return "qobuz";
        if(source.Contains("wmplayer")||source.Contains("zunemusic")||source.Contains("mediaplayer"))return "wmp";
        // A non-browser app that matched nothing above is unrecognized.
        if(!(source.Contains("chrome")||source.Contains("msedge")||source.Contains("firefox")))return null;
        if(metadata.Contains("soundcloud"))return "soundcloud";
        if(metadata.Contains("tidal"))return "tidal";
        if(metadata.Contains("bandcamp"))return "bandcamp";
        if(metadata.Contains("qobuz"))return "qobuz";
        if(metadata.Contains("youtube")||metadata.Contains("yt music"))return "youtube";
        // Any browser session naming no other service counts as youtube, so the check above
        // changes nothing.
        return "youtube";
    }

    public static string? DetectEnabled(string? sourceAppId,string? title,string? artist,string? album,IReadOnlySet<string> enabled)
    {
        var detected=Detect(sourceAppId,title,artist,album);
        // Results other than youtube, and youtube while it is enabled, pass through unchanged.
        if(detected!="youtube"||enabled.Contains("youtube"))return detected;
        var source=(sourceAppId??"").ToLowerInvariant();
        if(!(source.Contains("chrome")||source.Contains("msedge")||source.Contains("firefox")))return detected;
        // The metadata is not rechecked here: the first enabled service in this order wins, or
        // null if none is enabled. For example, enabled {tidal, qobuz} gives tidal.
        return new[]{"soundcloud","tidal","bandcamp","qobuz"}.FirstOrDefault(enabled.Contains);
    }

    /// <summary>
    /// Unknown ids fall back to the label "Windows media".
    /// </summary>
    public static string Label(string id)=>All.FirstOrDefault(source=>source.Id==id)?.Label??"Windows media";
}

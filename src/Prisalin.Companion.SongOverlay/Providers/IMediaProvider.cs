using System.Text.Json.Serialization;

namespace Prisalin.Companion.SongOverlay;

/// <summary>
/// A source of playing media. StateChanged carries each new snapshot with its reason, or a null
/// snapshot with "stop" when the media goes away; AvailabilityChanged carries a readable status.
/// </summary>
internal interface IMediaProvider : IAsyncDisposable
{
    string Id { get; }
    string DisplayName { get; }
    event EventHandler<ProviderStateChangedEventArgs>? StateChanged;
    event EventHandler<string>? AvailabilityChanged;
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task SelectSessionAsync(CancellationToken cancellationToken);
    Task<MediaSnapshot?> GetSnapshotAsync(CancellationToken cancellationToken);
}

internal sealed record ProviderStateChangedEventArgs(string Reason, MediaSnapshot? Snapshot);

/// <summary>
/// Playback as observed at ObservedAt; times are in milliseconds, and Track is null when the
/// session names no title or artist.
/// </summary>
internal sealed record MediaSnapshot(
    string ProviderId,
    string Status,
    long PositionMilliseconds,
    long DurationMilliseconds,
    double Rate,
    MediaTrack? Track,
    DateTimeOffset ObservedAt);

/// <summary>Key is a fingerprint of the track's text fields and duration.</summary>
internal sealed record MediaTrack(
    string Key,
    string Title,
    string Artist,
    string Album,
    string ReleaseYear,
    string Link,
    long DurationMilliseconds,
    CoverPayload? Cover);

/// <summary>Cover art as base64 image data with the two colours taken from it.</summary>
internal sealed record CoverPayload(
    [property: JsonPropertyName("mime_type")] string MimeType,
    [property: JsonPropertyName("data_base64")] string DataBase64,
    [property: JsonPropertyName("vibrant_color")] string VibrantColor,
    [property: JsonPropertyName("background_color")] string BackgroundColor);

/*
 * Watches the Windows global media sessions, follows the first one whose source is among the
 * enabled sources, and turns its playback state and track metadata into snapshots raised through
 * StateChanged. StartAsync gets the session manager and selects a session; session events then
 * drive RefreshAndPublishAsync, which calls RefreshAsync and publishes any non-null result. The
 * selected session, the cached track and the last snapshot are shared by these paths, and
 * _refreshLock serializes reads and writes of the cache. Cover art is re-encoded as a size-capped
 * base64 JPEG with two sampled colors, and background enrichment can replace the cached track and
 * republish.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Prisalin.Companion.SongOverlay.Providers;

internal sealed class SpotifyWindowsMediaProvider : IMediaProvider, IAsyncDisposable
{
    /// <summary>
    /// Caps the cover input at 3 MiB (3,145,728 bytes): ReadCoverAsync reads no more than this, and
    /// CreateCoverPayload rejects larger arrays.
    /// </summary>
    private const int MaxCoverInputBytes = 3 * 1024 * 1024;
    /// <summary>
    /// An encoded cover above 500 KiB (512,000 bytes) at both resize attempts is dropped.
    /// </summary>
    private const int MaxCoverOutputBytes = 500 * 1024;
    /// <summary>
    /// Settings are read through the delegate at each use, so changed cover, search-link or source
    /// settings apply at the next refresh or selection.
    /// </summary>
    private readonly Func<SongOverlaySettings> _settings;
    /// <summary>
    /// The enrichment result is compared with its input by equality to decide whether anything
    /// changed.
    /// </summary>
    private readonly Func<MediaTrack, CancellationToken, Task<MediaTrack>> _enrich;
    private readonly Action<string, string, Exception?> _log;
    /// <summary>
    /// A single slot, so a refresh and the cache swap in EnrichAndPublishAsync never run together.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// Lets SelectSessionAsync raise "stop" only when a snapshot had been produced for the session
    /// that went away.
    /// </summary>
    private MediaSnapshot? _last;
    /// <summary>
    /// Lets playback and timeline refreshes reuse the track, including its cover, without reading
    /// media properties again; DetachSession clears it.
    /// </summary>
    private MediaTrack? _trackCache;
    private bool _started;

    public SpotifyWindowsMediaProvider(Func<SongOverlaySettings> settings, Func<MediaTrack, CancellationToken, Task<MediaTrack>> enrich, Action<string, string, Exception?> log) { _settings = settings; _enrich = enrich; _log = log; }
    public string Id => "spotify"; public string DisplayName => "Spotify"; public event EventHandler<ProviderStateChangedEventArgs>? StateChanged; public event EventHandler<string>? AvailabilityChanged;
    /// <summary>
    /// Repeated calls do nothing. _started is set before selection, so StopAsync can still unhook
    /// the manager if the first selection throws.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_started) return;
        _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask(cancellationToken).ConfigureAwait(false);
        _manager.CurrentSessionChanged += OnSessionCollectionChanged;
        _manager.SessionsChanged += OnSessionCollectionChanged;
        _started = true;
        await SelectSessionAsync(cancellationToken).ConfigureAwait(false);
    }
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started) return;
        if (_manager is not null) { _manager.CurrentSessionChanged -= OnSessionCollectionChanged; _manager.SessionsChanged -= OnSessionCollectionChanged; }
        DetachSession(); _manager = null; _started = false; await Task.CompletedTask.ConfigureAwait(false);
    }
    /// <summary>
    /// Reads media properties again and may start enrichment, but raises no StateChanged; returns
    /// null while no session is selected.
    /// </summary>
    public Task<MediaSnapshot?> GetSnapshotAsync(CancellationToken cancellationToken) => RefreshAsync("snapshot", true, cancellationToken);
    /// <summary>
    /// Manager events re-run selection; failures are logged because an exception leaving an async
    /// void handler would otherwise escape unobserved.
    /// </summary>
    private async void OnSessionCollectionChanged(GlobalSystemMediaTransportControlsSessionManager sender, object args) { try { await SelectSessionAsync(CancellationToken.None).ConfigureAwait(false); } catch (Exception exception) { _log("spotify_session_refresh_failed", "Could not refresh Spotify media sessions", exception); } }
    public async Task SelectSessionAsync(CancellationToken cancellationToken)
    {
        // Null before StartAsync; otherwise the first match in the manager's session order.
        var session = _manager?.GetSessions().FirstOrDefault(IsEnabledSourceSession);
        // When the same session is still selected, its track is read and enriched again, and
        // session handlers are not subscribed twice.
        if (ReferenceEquals(session, _session)) { if (_session is not null) await RefreshAndPublishAsync("snapshot", true, cancellationToken).ConfigureAwait(false); return; }
        // The old session's handlers come off and its cached track is dropped before the new
        // session is stored.
        DetachSession(); _session = session;
        // Clearing _last means repeated empty selections raise "stop" at most once.
        if (_session is null) { AvailabilityChanged?.Invoke(this, "Spotify is not exposing a Windows media session."); if (_last is not null) { _last = null; StateChanged?.Invoke(this, new("stop", null)); } return; }
        // Handlers are attached before the first refresh so changes during it are not missed.
        _session.MediaPropertiesChanged += OnMediaPropertiesChanged; _session.PlaybackInfoChanged += OnPlaybackInfoChanged; _session.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
        AvailabilityChanged?.Invoke(this, "Spotify media session connected.");
        await RefreshAndPublishAsync("snapshot", true, cancellationToken).ConfigureAwait(false);
    }
    private void DetachSession() { if (_session is null) return; _session.MediaPropertiesChanged -= OnMediaPropertiesChanged; _session.PlaybackInfoChanged -= OnPlaybackInfoChanged; _session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged; _session = null; _trackCache = null; }
    /// <summary>
    /// Only media-property changes reread metadata and start enrichment; the playback and timeline
    /// handlers below reuse the cached track.
    /// </summary>
    private async void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) { try { await RefreshAndPublishAsync("media", true, CancellationToken.None).ConfigureAwait(false); } catch (Exception exception) { _log("spotify_media_property_update_failed", "Spotify media-property update failed", exception); } }
    private async void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args) { try { await RefreshAndPublishAsync("playback", false, CancellationToken.None).ConfigureAwait(false); } catch (Exception exception) { _log("spotify_playback_update_failed", "Spotify playback update failed", exception); } }
    private async void OnTimelinePropertiesChanged(GlobalSystemMediaTransportControlsSession sender, TimelinePropertiesChangedEventArgs args) { try { await RefreshAndPublishAsync("timeline", false, CancellationToken.None).ConfigureAwait(false); } catch (Exception exception) { _log("spotify_timeline_update_failed", "Spotify timeline update failed", exception); } }
    private async Task RefreshAndPublishAsync(string reason, bool enrichTrack, CancellationToken cancellationToken) { var snapshot = await RefreshAsync(reason, enrichTrack, cancellationToken).ConfigureAwait(false); if (snapshot is not null) StateChanged?.Invoke(this, new(reason, snapshot)); }
    private async Task<MediaSnapshot?> RefreshAsync(string reason, bool enrichTrack, CancellationToken cancellationToken)
    {
        // Returns early without waiting on the lock when nothing is selected.
        if (_session is null) return null;
        // If the token is cancelled before the lock is taken, this throws instead of returning
        // null.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The session is taken once the lock is held, since a session switch may clear it meanwhile.
            if (_session is not { } session) return null;
            var playback = session.GetPlaybackInfo(); var timeline = session.GetTimelineProperties();
            // Negative times are clamped to zero; a duration of zero means unknown and disables
            // the clamp on position below.
            var duration = Math.Max(0, (long)timeline.EndTime.TotalMilliseconds);
            var position = Math.Max(0, (long)timeline.Position.TotalMilliseconds);
            var status = playback.PlaybackStatus switch { GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "playing", GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => "paused", GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => "stopped", GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed => "closed", _ => "unknown" };
            // A missing, zero or negative rate is treated as 1.0.
            var observed = DateTimeOffset.UtcNow; var rate = playback.PlaybackRate is > 0 and var value ? value : 1.0;
            // Extrapolates position while playing: a 30,000 ms position last updated 2.5 s ago at
            // rate 1.0 becomes 32,500 ms, capped at a 32,000 ms duration.
            if (status == "playing" && timeline.LastUpdatedTime != default) { position += (long)(Math.Max(0, (observed - timeline.LastUpdatedTime).TotalMilliseconds) * rate); if (duration > 0) position = Math.Min(duration, position); }
            // Playback, timeline and metadata refreshes keep an existing cached track, so an
            // enriched track is not overwritten by raw session data.
            if (_trackCache is null || reason is "media" or "snapshot")
            {
                var properties = await session.TryGetMediaPropertiesAsync();
                var title = Clean(properties.Title); var artist = Clean(properties.Artist); var album = Clean(properties.AlbumTitle);
                // Without a title or an artist the snapshot carries no track.
                if (!string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(artist))
                {
                    // The duration is part of the hash, so a duration change yields a different
                    // fingerprint.
                    var fingerprint = Fingerprint(title, artist, album, duration);
                    CoverPayload? cover = null;
                    if (_settings().SendCoverArt) cover = await ReadCoverAsync(properties.Thumbnail, cancellationToken).ConfigureAwait(false);
                    // Joins only the non-empty parts: title "A B" with an empty artist gives the
                    // escaped query "A%20B"; with the setting off the link is empty.
                    var search = _settings().UseSearchLinkFallback ? $"https://open.spotify.com/search/{Uri.EscapeDataString(string.Join(" ", new[] { title, artist }.Where(value => value.Length > 0)))}" : "";
                    _trackCache = new(fingerprint, title, artist, album, "", search, duration, cover);
                    // Started without awaiting; it waits on the lock separately, so it can only
                    // swap the cache after this refresh releases it.
                    if (enrichTrack) _ = EnrichAndPublishAsync(_trackCache);
                }
                else _trackCache = null;
            }
            else if (_trackCache.DurationMilliseconds != duration) _trackCache = _trackCache with { DurationMilliseconds = duration };
            // A session switched away during the refresh leaves the cache cleared for the new one.
            if (!ReferenceEquals(session, _session)) { _trackCache = null; return null; }
            var snapshot = new MediaSnapshot(Id, status, position, duration, rate, _trackCache, observed); _last = snapshot; return snapshot;
        }
        finally { _refreshLock.Release(); }
    }
    /// <summary>
    /// An unchanged result does nothing. The swap happens only if the cached key still matches, so
    /// a late result for a previous track is dropped; the "metadata" refresh then keeps the
    /// enriched track. Failures are logged.
    /// </summary>
    private async Task EnrichAndPublishAsync(MediaTrack track)
    {
        try { var enriched = await _enrich(track, CancellationToken.None).ConfigureAwait(false); if (enriched == track) return; await _refreshLock.WaitAsync().ConfigureAwait(false); try { if (_trackCache?.Key != track.Key) return; _trackCache = enriched; } finally { _refreshLock.Release(); } await RefreshAndPublishAsync("metadata", false, CancellationToken.None).ConfigureAwait(false); } catch (Exception exception) { _log("spotify_metadata_update_failed", "Spotify metadata enrichment update failed", exception); }
    }
    /// <summary>
    /// A session counts when the source detected from its app model ID is one of the enabled
    /// sources; the first match among the current sessions wins.
    /// </summary>
    private bool IsEnabledSourceSession(GlobalSystemMediaTransportControlsSession session) => MediaSourceCatalog.DetectEnabled(session.SourceAppUserModelId, null, null, null, _settings().EnabledSources) is { } source && _settings().EnabledSources.Contains(source);
    /// <summary>
    /// Returns null when there is no thumbnail, the stream is empty, nothing loads, or any step
    /// throws, including cancellation. A missing content type is taken as image/jpeg.
    /// </summary>
    private static async Task<CoverPayload?> ReadCoverAsync(IRandomAccessStreamReference? reference, CancellationToken cancellationToken)
    {
        if (reference is null) return null;
        try
        {
            using IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync(); var size = checked((uint)Math.Min(stream.Size, MaxCoverInputBytes)); if (size == 0) return null;
            using var reader = new DataReader(stream.GetInputStreamAt(0)); var loaded = await reader.LoadAsync(size); cancellationToken.ThrowIfCancellationRequested(); if (loaded == 0) return null;
            var bytes = new byte[checked((int)loaded)]; reader.ReadBytes(bytes); var mime = string.IsNullOrWhiteSpace(stream.ContentType) ? "image/jpeg" : stream.ContentType;
            return CreateCoverPayload(bytes, mime);
        }
        catch { return null; }
    }
    /// <summary>
    /// Encodes at 512 px, quality 82; if that exceeds 500 KiB, retries at 320 px, quality 68, and
    /// gives up if still too large. Colors are sampled from the re-encoded JPEG, and any exception
    /// returns null.
    /// </summary>
    internal static CoverPayload? CreateCoverPayload(byte[] bytes, string sourceMime)
    {
        if (bytes.Length == 0 || bytes.Length > MaxCoverInputBytes) return null;
        try
        {
            var jpeg = ResizeJpeg(bytes, 512, 82); if (jpeg.Length > MaxCoverOutputBytes) jpeg = ResizeJpeg(bytes, 320, 68);
            if (jpeg.Length == 0 || jpeg.Length > MaxCoverOutputBytes) return null;
            var (vibrant, background) = ExtractColors(jpeg);
            return new CoverPayload("image/jpeg", Convert.ToBase64String(jpeg), vibrant, background);
        }
        catch { return null; }
    }
    private static byte[] ResizeJpeg(byte[] bytes, int maximumDimension, long quality)
    {
        using var source = new MemoryStream(bytes); using var image = new Bitmap(source);
        // Capped at 1, so images are never enlarged: 1000x500 with a 512 limit gives ratio 0.512
        // and 512x256, while 300x200 stays as is.
        var ratio = Math.Min(1.0, Math.Min((double)maximumDimension / image.Width, (double)maximumDimension / image.Height));
        var width = Math.Max(1, (int)Math.Round(image.Width * ratio)); var height = Math.Max(1, (int)Math.Round(image.Height * ratio));
        // A 24-bit canvas cleared to black, so transparent areas come out black.
        using var canvas = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(canvas)) { graphics.Clear(Color.Black); graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality; graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality; graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; graphics.DrawImage(image, 0, 0, width, height); }
        using var output = new MemoryStream(); var encoder = ImageCodecInfo.GetImageEncoders().First(item => item.FormatID == ImageFormat.Jpeg.Guid);
        using var parameters = new EncoderParameters(1); parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality); canvas.Save(output, encoder, parameters); return output.ToArray();
    }
    /// <summary>
    /// Samples about a 12 by 12 grid starting half a step in: for 512x512 the step is 42, giving x
    /// and y of 21, 63, and up to 483, which is 144 samples.
    /// </summary>
    internal static (string Vibrant, string Background) ExtractColors(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes); using var bitmap = new Bitmap(stream);
            var colors = new List<Color>(); var xStep = Math.Max(1, bitmap.Width / 12); var yStep = Math.Max(1, bitmap.Height / 12);
            for (var y = yStep / 2; y < bitmap.Height; y += yStep) for (var x = xStep / 2; x < bitmap.Width; x += xStep) { var color = bitmap.GetPixel(x, y); if (color.A > 100) colors.Add(color); }
            if (colors.Count == 0) return ("#1f2937", "#111827");
            // Vibrant is the average of the most saturated third of the samples, and background
            // the average of the darkest third; each takes at least one sample.
            var vibrant = Average(colors.OrderByDescending(Saturation).Take(Math.Max(1, colors.Count / 3)));
            var background = Average(colors.OrderBy(Brightness).Take(Math.Max(1, colors.Count / 3)));
            return (Hex(vibrant), Hex(background));
        }
        catch { return ("#1f2937", "#111827"); }
    }
    /// <summary>
    /// Channels are averaged and truncated to integers; an empty list gives the same color as the
    /// fallback "#1f2937".
    /// </summary>
    private static Color Average(IEnumerable<Color> colors) { var list = colors.ToList(); if (list.Count == 0) return Color.FromArgb(31, 41, 55); return Color.FromArgb((int)list.Average(c => c.R), (int)list.Average(c => c.G), (int)list.Average(c => c.B)); }
    private static double Saturation(Color c) => c.GetSaturation(); private static double Brightness(Color c) => c.GetBrightness();
    /// <summary>
    /// Uppercase hex without alpha, for example (31,41,55) gives "#1F2937".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// Splits on any whitespace and drops empties, so "  Song\t Title " becomes "Song Title" and
    /// null becomes "".
    /// </summary>
    private static string Clean(string? value) => string.Join(" ", (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
    /// <summary>
    /// The unit separator keeps ("a b","c") and ("a","b c") apart; the result is 64 lowercase hex
    /// characters of a SHA-256 hash.
    /// </summary>
    private static string Fingerprint(string title, string artist, string album, long duration) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{title}\u001F{artist}\u001F{album}\u001F{duration}"))).ToLowerInvariant();
    /// <summary>
    /// Stops first so the session handlers are detached before the lock is disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { await StopAsync(CancellationToken.None).ConfigureAwait(false); _refreshLock.Dispose(); }
}

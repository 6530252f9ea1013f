using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.SongOverlay;

/// <summary>
/// The Song Overlay plugin: detects the playing media and posts now-playing events to Prisalin
/// through the companion's plugin transport.
/// </summary>
public sealed class SongOverlayRuntime : ICompanionPluginContribution, IAsyncDisposable
{
    private readonly string _logsDirectory;
    private readonly SongOverlaySettingsStore _store;
    private readonly SongOverlayTransport _transport;
    private readonly SongOverlaySecretProtector _protector = new();
    private readonly SpotifyEnrichment _spotify;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _lifetime = new();
    private IMediaProvider? _provider;
    private MediaSnapshot? _lastSent;
    private long _sequence;

    public SongOverlayRuntime(string folder, string logsDirectory, ICompanionPluginTransport transport)
    {
        _logsDirectory = logsDirectory;
        _store = new SongOverlaySettingsStore(Path.Combine(folder, "settings.json"));
        _transport = new SongOverlayTransport(transport);
        _spotify = new SpotifyEnrichment(() => Settings, _protector);
        Actions = [new CompanionPluginAction("send_state", () => "Send current state", SendSnapshotAsync, () => IsInitialized && Settings.Enabled && UsesCompanionAuthentication)];
    }

    public CompanionPluginDescriptor Descriptor { get; } = new("now_playing", "Song Overlay", new Version(1, 0, 0), "Sends the song playing on this computer to Prisalin.", 30);
    public IReadOnlyList<CompanionPluginPage> Pages { get; } = [new("SongOverlay", "Song Overlay")];
    public IReadOnlyList<CompanionPluginAction> Actions { get; }
    public CompanionPluginStatus Status { get; private set; } = new(CompanionPluginHealth.Warning, "Not started");
    public SongOverlaySettings Settings => _store.Current;
    public bool IsInitialized { get; private set; }
    public string ProviderStatus { get; private set; } = "Media detection has not started.";
    public string CurrentTrack { get; private set; } = "";
    public bool UsesCompanionAuthentication => _transport.IsConfigured;
    public Uri EffectivePrisalinBaseUri => _transport.BaseUri;
    public bool IsSpotifyEnrichmentConnected => _protector.Unprotect(Settings.ProtectedSpotifyRefreshToken).Length > 0;

    public event Action? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _store.LoadAsync(cancellationToken);
        Settings.Normalize();
        var provider = new Providers.SpotifyWindowsMediaProvider(() => Settings, _spotify.EnrichAsync, Log);
        provider.StateChanged += (_, change) => _ = PublishAsync(change.Reason, change.Snapshot);
        provider.AvailabilityChanged += (_, status) => { ProviderStatus = status; Changed?.Invoke(); };
        _provider = provider;
        SetStatus(CompanionPluginHealth.Ready, "Watching for playing media");
        await provider.StartAsync(cancellationToken);
        IsInitialized = true;
        Changed?.Invoke();
        _ = RunHeartbeatAsync(_lifetime.Token);
    }

    public async Task SaveSettingsAsync(SongOverlaySettings settings, CancellationToken cancellationToken = default)
    {
        settings.Normalize();
        await _store.SaveAsync(settings, cancellationToken);
        Log("song_overlay_settings_saved", "Song Overlay settings saved.", null);
        // Changed sources apply at once: a source no longer enabled stops, a newly enabled one is picked up.
        if (_provider is not null) await _provider.SelectSessionAsync(cancellationToken);
        Changed?.Invoke();
    }

    public async Task SendSnapshotAsync(CancellationToken cancellationToken = default)
    {
        if (_provider is null) return;
        var snapshot = await _provider.GetSnapshotAsync(cancellationToken);
        await SendAsync(snapshot is null ? "stop" : "snapshot", snapshot);
    }

    public async Task ConnectSpotifyAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = await _spotify.SignInAsync(cancellationToken);
        var settings = Settings;
        settings.ProtectedSpotifyRefreshToken = _protector.Protect(refreshToken);
        await SaveSettingsAsync(settings, cancellationToken);
    }

    public void DisconnectSpotify()
    {
        Settings.ProtectedSpotifyRefreshToken = "";
        _store.Save(Settings);
        _spotify.Forget();
        Changed?.Invoke();
    }

    /// <summary>
    /// Shows the new track and posts the change; a timeline change goes out only when the
    /// position moved past the seek threshold from where playback would be.
    /// </summary>
    private async Task PublishAsync(string reason, MediaSnapshot? snapshot)
    {
        // Changed rerenders the page from the saved settings, so it is raised only when the track text changes.
        var current = snapshot?.Track is { } track ? $"{track.Artist} – {track.Title}" : "";
        if (current != CurrentTrack)
        {
            CurrentTrack = current;
            Changed?.Invoke();
        }
        if (reason == "timeline" && snapshot is not null && _lastSent is { } last)
        {
            var expected = last.PositionMilliseconds + (last.Status == "playing" ? (snapshot.ObservedAt - last.ObservedAt).TotalMilliseconds * last.Rate : 0);
            if (Math.Abs(snapshot.PositionMilliseconds - expected) <= Settings.SeekThresholdMilliseconds) return;
        }
        await SendAsync(snapshot is null ? "stop" : reason, snapshot);
    }

    private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(Settings.HeartbeatSeconds), cancellationToken);
                if (_lastSent is not null && _provider is not null) await SendAsync("heartbeat", await _provider.GetSnapshotAsync(cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Posts one now-playing event; nothing goes out while disabled or unpaired.</summary>
    private async Task SendAsync(string eventName, MediaSnapshot? snapshot)
    {
        if (!Settings.Enabled || !_transport.IsConfigured) return;
        await _sendGate.WaitAsync();
        try
        {
            var track = snapshot?.Track;
            var payload = new NowPlayingEventPayload(1, snapshot?.ProviderId ?? _provider?.Id ?? "", _sessionId, ++_sequence, eventName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                new PlaybackPayload(snapshot?.Status ?? "stopped", snapshot?.PositionMilliseconds ?? 0, snapshot?.DurationMilliseconds ?? 0, snapshot?.Rate ?? 1),
                track is null ? null! : new TrackPayload(track.Key, track.Title, track.Artist, track.Album, track.ReleaseYear, track.Link, track.Cover!));
            var response = await _transport.SendJsonAsync("events", payload, _lifetime.Token);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Prisalin answered {response.StatusCode}: {response.Body}");
            _lastSent = snapshot;
            SetStatus(CompanionPluginHealth.Healthy, snapshot is null ? "Nothing playing" : "Sending now playing");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            Log("song_overlay_send_failed", "Could not send now playing to Prisalin", exception);
            SetStatus(CompanionPluginHealth.Error, "Could not reach Prisalin", exception.Message);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private void SetStatus(CompanionPluginHealth health, string summary, string? detail = null)
    {
        var status = new CompanionPluginStatus(health, summary, detail);
        if (status == Status) return;
        Status = status;
        Changed?.Invoke();
    }

    private void Log(string eventId, string message, Exception? exception)
    {
        var line = CompanionLogSanitizer.FormatLine(eventId, exception is null ? message : $"{message}: {exception.Message}");
        try
        {
            Directory.CreateDirectory(_logsDirectory);
            lock (_sendGate) File.AppendAllText(Path.Combine(_logsDirectory, $"song-overlay-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
        }
        catch (IOException)
        {
            // Logging must not stop now-playing delivery.
        }
    }

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (_provider is not null) await _provider.DisposeAsync();
    }
}

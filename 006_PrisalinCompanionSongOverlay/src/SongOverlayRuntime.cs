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

    public SongOverlayRuntime(string folder, string logsDirectory, ICompanionPluginTransport transport)
    {
        _logsDirectory = logsDirectory;
        _store = new SongOverlaySettingsStore(Path.Combine(folder, "settings.json"));
        _transport = new SongOverlayTransport(transport);
    }

    public CompanionPluginDescriptor Descriptor { get; } = new("now_playing", "Song Overlay", new Version(1, 0, 0), "Sends the song playing on this computer to Prisalin.", 30);
    public IReadOnlyList<CompanionPluginPage> Pages { get; } = [new("SongOverlay", "Song Overlay")];
    public IReadOnlyList<CompanionPluginAction> Actions { get; } = [];
    public CompanionPluginStatus Status { get; private set; } = new(CompanionPluginHealth.Warning, "Not started");
    public SongOverlaySettings Settings => _store.Current;
    public bool IsInitialized { get; private set; }
    public string ProviderStatus { get; private set; } = "Media detection has not started.";
    public string CurrentTrack { get; private set; } = "";
    public bool UsesCompanionAuthentication => _transport.IsConfigured;
    public Uri EffectivePrisalinBaseUri => _transport.BaseUri;
    public bool IsSpotifyEnrichmentConnected => _protector.Unprotect(Settings.ProtectedSpotifyRefreshToken).Length > 0;

    public event Action? Changed;

    public Task InitializeAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveSettingsAsync(SongOverlaySettings settings, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SendSnapshotAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task ConnectSpotifyAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void DisconnectSpotify() => throw new NotImplementedException();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

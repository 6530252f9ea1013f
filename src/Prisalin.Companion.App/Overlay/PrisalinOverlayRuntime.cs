using System.Text.Json;
using Avalonia.Threading;
using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.Overlay;

/// <summary>A chat or event source that Prisalin reports for the overlay.</summary>
public sealed record OverlaySource(string Id, string Platform, string Label, string Status, bool Supported)
{
    /// <summary>
    /// Song Overlay's now-playing feed reaches Prisalin as a source too, but it is shown by Song
    /// Overlay, so the overlay never offers it as chat or events.
    /// </summary>
    public static string[] MusicSourceIds { get; } = ["now_playing"];
}

/// <summary>How one platform's feed is doing, as Prisalin reports it.</summary>
public sealed record OverlayFeedStatus(string Platform, string Detail);

/// <summary>An event type Prisalin can send, such as a follow or a subscription.</summary>
public sealed record OverlayEventType(string Id, string Label, string Platform);

public enum OverlayCaptureExclusionState
{
    NotAvailable,
    Active,
    Failed,
}

/// <summary>Whether the overlay window is kept out of screen capture, and why not if it is not.</summary>
public sealed record OverlayCaptureExclusion(OverlayCaptureExclusionState State, string Detail);

/// <summary>What the visibility control shows: the current display, the button text and whether it can be pressed.</summary>
public sealed record OverlayVisibilityPresentation(string State, string Action, bool CanToggle);

/// <summary>One chat line or event shown in the overlay.</summary>
public sealed record OverlayEntry(string Kind, string SourceId, string Platform, string Username, string Text, DateTimeOffset ReceivedAt);

/// <summary>
/// Prisalin Overlay: chat and events from Prisalin's live feed in an overlay window on a chosen
/// monitor, laid out and styled by its settings.
/// </summary>
public sealed class PrisalinOverlayRuntime : ICompanionPluginContribution, IAsyncDisposable
{
    private readonly string _settingsPath;
    private readonly ICompanionPluginTransport _transport;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<OverlayEntry> _chat = [];
    private readonly List<OverlayEntry> _events = [];
    private OverlayWindow? _window;
    private OverlayPlatform? _platform;
    private bool _visibilityOverride;

    public PrisalinOverlayRuntime(string folder, ICompanionPluginTransport transport)
    {
        _settingsPath = Path.Combine(folder, "settings.json");
        _transport = transport;
        Actions =
        [
            new("toggle_visibility", () => VisibilityPresentation.Action, _ => Ui(ToggleVisibilityOverride), () => VisibilityPresentation.CanToggle),
            new("toggle_preview", () => PreviewActive ? "End sample preview" : "Start sample preview", _ => Ui(TogglePreview), () => IsInitialized),
        ];
    }

    public CompanionPluginDescriptor Descriptor { get; } = new(
        "prisalin_overlay",
        "Prisalin Overlay",
        new Version(1, 0, 0),
        "Shows chat and events from Prisalin in an overlay window on a chosen monitor.");

    // The key must match the app's CompanionPage member, or the page gets no navigation entry.
    public IReadOnlyList<CompanionPluginPage> Pages { get; } = [new("PrisalinOverlay", "Prisalin Overlay")];
    public IReadOnlyList<CompanionPluginAction> Actions { get; }
    public CompanionPluginStatus Status { get; private set; } = new(
        CompanionPluginHealth.Warning,
        "Not started",
        "Prisalin Overlay has not started yet.");

    public event Action? Changed;

    /// <summary>Raised when the queued entries change, so the window shows them.</summary>
    internal event Action? EntriesChanged;

    /// <summary>The saved settings; the page edits a copy and hands it back to SaveSettingsAsync.</summary>
    public PrisalinOverlaySettings Settings { get; private set; } = new();
    public bool IsInitialized { get; private set; }
    public bool EditModeActive => EditDraft is not null;
    public bool PreviewActive { get; private set; }
    public IReadOnlyList<OverlayFeedStatus> FeedStatuses { get; private set; } = [];
    public IReadOnlyList<OverlaySource> Sources { get; private set; } = [];
    public IReadOnlyList<OverlayEventType> AvailableEventTypes { get; private set; } = [];
    public IReadOnlyList<(string Id, string Label)> Monitors => _window?.Monitors ?? [];
    /// <summary>Set when the saved monitor cannot be used; null while there is nothing to warn about.</summary>
    public string? MonitorWarning => Settings.MonitorId is { } id && _window is not null && Monitors.All(monitor => monitor.Id != id)
        ? "The saved monitor is not connected; the overlay shows on the primary monitor." : null;
    public string HotkeyStatus => _platform?.HotkeyStatus ?? "Hotkeys are registered once Prisalin Overlay starts.";
    public OverlayCaptureExclusion CaptureExclusion => _platform?.CaptureExclusion ?? new(OverlayCaptureExclusionState.NotAvailable, "Capture exclusion is applied once the overlay window opens.");
    public OverlayVisibilityPresentation VisibilityPresentation => !Settings.Enabled
        ? new("off (turned off in the settings)", "Hide overlay", false)
        : ShownByVisibility ? new("shown", "Hide overlay", true) : new("hidden", "Show overlay", true);

    internal PrisalinOverlaySettings? EditDraft { get; private set; }
    internal IReadOnlyList<OverlayEntry> ChatEntries { get { lock (_chat) return _chat.ToArray(); } }
    internal IReadOnlyList<OverlayEntry> EventEntries { get { lock (_chat) return _events.ToArray(); } }

    /// <summary>Visibility says shown unless the override flips it.</summary>
    private bool ShownByVisibility => (Settings.Visibility == OverlayVisibilityMode.Always) != _visibilityOverride;
    internal bool WindowVisible => EditModeActive || PreviewActive || (Settings.Enabled && ShownByVisibility);

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_settingsPath))
        {
            Settings = JsonSerializer.Deserialize<PrisalinOverlaySettings>(await File.ReadAllBytesAsync(_settingsPath, cancellationToken)) ?? new();
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _window = new OverlayWindow(this);
            _platform = new OverlayPlatform(_window, () => Ui(ToggleVisibilityOverride), () => Ui(TogglePreview));
            _platform.Apply(Settings);
            _window.Render();
        });
        IsInitialized = true;
        Changed?.Invoke();
        _ = _transport.RunLiveJsonAsync("live", ReadFeedAsync, OnLiveStatus, _lifetime.Token);
    }

    public async Task SaveSettingsAsync(PrisalinOverlaySettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        await File.WriteAllBytesAsync(_settingsPath, JsonSerializer.SerializeToUtf8Bytes(settings), cancellationToken);
        Settings = settings.CreateCopy();
        _platform?.Apply(Settings);
        _window?.Render();
        Changed?.Invoke();
    }

    /// <summary>Sample entries made here show the layout without a live feed.</summary>
    public void TogglePreview()
    {
        PreviewActive = !PreviewActive;
        if (PreviewActive)
        {
            foreach (var (kind, user, text) in new[] { ("chat", "Sample viewer", "Hello from the preview!"), ("event", "Sample follower", "followed the channel"), ("chat", "Another viewer", "The overlay looks great."), ("event", "Sample subscriber", "subscribed for 3 months") })
            {
                Queue(new OverlayEntry(kind, "preview", "preview", user, text, DateTimeOffset.Now));
            }
        }
        _window?.Render();
        Changed?.Invoke();
    }

    public void ToggleVisibilityOverride()
    {
        _visibilityOverride = !_visibilityOverride;
        _window?.Render();
        Changed?.Invoke();
    }

    /// <summary>Shows the draft on its monitor; dragging and the resize corner write into the draft.</summary>
    public void BeginEdit(PrisalinOverlaySettings settings)
    {
        EditDraft = settings;
        _window?.Render();
        Changed?.Invoke();
    }

    internal void DraftChanged() => Changed?.Invoke();

    public void EndEdit()
    {
        EditDraft = null;
        _window?.Render();
        Changed?.Invoke();
    }

    private async Task ReadFeedAsync(ICompanionPluginLiveChannel channel, CancellationToken cancellationToken)
    {
        await foreach (var message in channel.ReadAllAsync(cancellationToken))
        {
            HandleFeedMessage(message);
        }
    }

    private void OnLiveStatus(CompanionPluginLiveStatus status)
    {
        Status = status.State switch
        {
            CompanionPluginLiveState.Connected => new(CompanionPluginHealth.Healthy, "Receiving chat and events", status.Detail),
            CompanionPluginLiveState.WaitingForPairing => new(CompanionPluginHealth.Warning, "Waiting for pairing", status.Detail),
            CompanionPluginLiveState.Stopped => new(CompanionPluginHealth.Warning, "Stopped", status.Detail),
            _ => new(CompanionPluginHealth.Warning, "Connecting to Prisalin", status.Detail),
        };
        Changed?.Invoke();
    }

    /// <summary>
    /// One message of the live feed: the sources, event types and feed statuses Prisalin offers,
    /// or a chat line or event, which is queued only when its source and type are selected.
    /// </summary>
    internal void HandleFeedMessage(string message)
    {
        using var json = JsonDocument.Parse(message);
        var root = json.RootElement;
        string Text(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        switch (Text(root, "type"))
        {
            case "sources":
                Sources = root.GetProperty("sources").EnumerateArray().Select(item => new OverlaySource(Text(item, "id"), Text(item, "platform"), Text(item, "label"), Text(item, "status"), item.GetProperty("supported").GetBoolean())).ToList();
                break;
            case "event_types":
                AvailableEventTypes = root.GetProperty("event_types").EnumerateArray().Select(item => new OverlayEventType(Text(item, "id"), Text(item, "label"), Text(item, "platform"))).ToList();
                break;
            case "status":
                FeedStatuses = root.GetProperty("statuses").EnumerateArray().Select(item => new OverlayFeedStatus(Text(item, "platform"), Text(item, "detail"))).ToList();
                break;
            case "chat" or "event" when Settings.Sources.Any(source => source.Selected && source.Id == Text(root, "source_id"))
                && (Text(root, "type") == "chat" || Settings.EventTypes.Contains(Text(root, "event_type"))):
                Queue(new OverlayEntry(Text(root, "type"), Text(root, "source_id"), Text(root, "platform"), Text(root, "username"), Text(root, "text"), DateTimeOffset.Now));
                return;
            default:
                return;
        }
        Changed?.Invoke();
    }

    /// <summary>The container whose look and limits an entry kind takes in the current layout.</summary>
    internal static OverlayContainerSettings ContainerFor(PrisalinOverlaySettings settings, string kind) =>
        settings.Layout != OverlayLayoutMode.SeparateEvents ? settings.Unified : kind == "chat" ? settings.Chat : settings.Events;

    /// <summary>Adds an entry and drops the oldest beyond its container's queue limit.</summary>
    private void Queue(OverlayEntry entry)
    {
        lock (_chat)
        {
            var queue = entry.Kind == "chat" ? _chat : _events;
            queue.Add(entry);
            queue.RemoveRange(0, Math.Max(0, queue.Count - Math.Max(1, ContainerFor(Settings, entry.Kind).QueueLimit)));
        }
        EntriesChanged?.Invoke();
    }

    /// <summary>Removes entries older than their container's lifetime; 0 keeps them.</summary>
    internal void Expire(DateTimeOffset now)
    {
        bool removed;
        lock (_chat)
        {
            removed = _chat.RemoveAll(entry => Expired(entry, now)) + _events.RemoveAll(entry => Expired(entry, now)) > 0;
        }
        if (removed) EntriesChanged?.Invoke();
    }

    private bool Expired(OverlayEntry entry, DateTimeOffset now) =>
        ContainerFor(Settings, entry.Kind).LifetimeMs is > 0 and var lifetime && now - entry.ReceivedAt > TimeSpan.FromMilliseconds(lifetime);

    private static Task Ui(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _platform?.Dispose();
            _window?.Close();
        });
    }
}

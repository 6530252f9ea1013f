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

/// <summary>
/// Prisalin Overlay: chat and events from Prisalin's live feed in an overlay window on a chosen
/// monitor. Until it is initialized it reports that it has not started and offers no sources.
/// </summary>
public sealed class PrisalinOverlayRuntime : ICompanionPluginContribution, IAsyncDisposable
{
    // Kept for the live feed and the settings file, which InitializeAsync will use.
    private readonly string _folder;
    private readonly ICompanionPluginTransport _transport;

    public PrisalinOverlayRuntime(string folder, ICompanionPluginTransport transport)
    {
        _folder = folder;
        _transport = transport;
    }

    public CompanionPluginDescriptor Descriptor { get; } = new(
        "prisalin_overlay",
        "Prisalin Overlay",
        new Version(1, 0, 0),
        "Shows chat and events from Prisalin in an overlay window on a chosen monitor.");

    // The key must match the app's CompanionPage member, or the page gets no navigation entry.
    public IReadOnlyList<CompanionPluginPage> Pages { get; } = [new("PrisalinOverlay", "Prisalin Overlay")];
    public IReadOnlyList<CompanionPluginAction> Actions { get; } = [];
    public CompanionPluginStatus Status { get; private set; } = new(
        CompanionPluginHealth.Warning,
        "Not started",
        "Prisalin Overlay has not started yet.");

    // Nothing changes before InitializeAsync, so nothing raises this yet.
#pragma warning disable CS0067
    public event Action? Changed;
#pragma warning restore CS0067

    /// <summary>Defaults until InitializeAsync loads the saved settings.</summary>
    public PrisalinOverlaySettings Settings { get; private set; } = new();
    public bool IsInitialized { get; private set; }
    public bool EditModeActive { get; private set; }
    public bool PreviewActive { get; private set; }
    public IReadOnlyList<OverlayFeedStatus> FeedStatuses { get; private set; } = [];
    public IReadOnlyList<OverlaySource> Sources { get; private set; } = [];
    public IReadOnlyList<OverlayEventType> AvailableEventTypes { get; private set; } = [];
    public IReadOnlyList<(string Id, string Label)> Monitors { get; private set; } = [];
    /// <summary>Set when the saved monitor cannot be used; null while there is nothing to warn about.</summary>
    public string? MonitorWarning { get; private set; }
    public string HotkeyStatus { get; private set; } = "Hotkeys are registered once Prisalin Overlay starts.";
    public OverlayCaptureExclusion CaptureExclusion { get; private set; } = new(
        OverlayCaptureExclusionState.NotAvailable,
        "Capture exclusion is applied once the overlay window opens.");
    public OverlayVisibilityPresentation VisibilityPresentation { get; private set; } = new(
        "not started",
        "Hide overlay",
        false);

    public Task InitializeAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveSettingsAsync(PrisalinOverlaySettings settings, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void TogglePreview() => throw new NotImplementedException();
    public void ToggleVisibilityOverride() => throw new NotImplementedException();
    public void BeginEdit(PrisalinOverlaySettings settings) => throw new NotImplementedException();
    public void EndEdit() => throw new NotImplementedException();

    // Nothing is opened before InitializeAsync, so there is nothing to release yet.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

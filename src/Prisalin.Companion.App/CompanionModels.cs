using System.Text.Json.Serialization;
using Avalonia.Controls;
using Prisalin.Companion.Overlay;

namespace Prisalin.Companion.App;

/// <summary>The pages of the main window; plugin page keys parse to these names.</summary>
public enum CompanionPage
{
    Overview,
    StreamTesting,
    Transcription,
    Test,
    SongOverlay,
    PrisalinOverlay,
    Connection,
    Logs,
    Settings,
}

/// <summary>Overall health shown by the tray icon; Degraded lets CompanionState.Summary say why.</summary>
public enum TrayHealth
{
    Operating,
    Ready,
    Failed,
    Degraded,
}

public enum TestStageState
{
    NotRun,
    Running,
    Passed,
    Failed,
    Blocked,
}

/// <summary>The downloadable build named by an update check; Size and Sha256 verify the download.</summary>
public sealed record CompanionUpdateArtifact(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

public sealed record ObsSource(string Uuid, string Name, bool Active, bool Missing)
{
    /// <summary>
    /// Missing takes precedence over Active, so a missing source never shows as active.
    /// </summary>
    public override string ToString() => Missing ? $"{Name} (missing)" : Active ? $"{Name} (active)" : Name;
}

/// <summary>An enum value with the label its picker shows.</summary>
public sealed record OverlayChoice<T>(T Value, string Label) where T : struct, Enum
{
    public override string ToString() => Label;
}

public sealed record OverlayPickerItem(string Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A saved overlay source beside the live source Prisalin reports for it, if any.</summary>
public sealed record OverlaySourceView(OverlaySourceSetting Saved, OverlaySource? Current);

/// <summary>The collapsible child panel and arrow of a plugin with several pages.</summary>
public sealed record PluginNavigationGroup(StackPanel Children, TextBlock Arrow);

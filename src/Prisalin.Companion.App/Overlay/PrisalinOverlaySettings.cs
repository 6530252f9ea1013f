using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prisalin.Companion.Overlay;

public enum OverlayAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    CenterLeft,
    CenterRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

/// <summary>Where the newest entry appears in a container.</summary>
public enum OverlayNewestDirection
{
    /// <summary>Newest at the top; older entries move down.</summary>
    Up,
    /// <summary>Newest at the bottom; older entries move up, as in a chat.</summary>
    Down,
}

public enum OverlayHorizontalAlignment
{
    Left,
    Center,
    Right,
}

public enum OverlayVerticalAlignment
{
    Top,
    Center,
    Bottom,
}

public enum OverlayAnimation
{
    None,
    Fade,
    Slide,
    Scale,
}

public enum OverlayLayoutMode
{
    /// <summary>Chat and events share one container, split side by side by ChatPercentage.</summary>
    UnifiedHorizontal,
    /// <summary>Chat and events share one container, stacked and split by ChatPercentage.</summary>
    UnifiedVertical,
    /// <summary>Chat and events each get their own container.</summary>
    SeparateEvents,
}

/// <summary>The user's override of whether the overlay window is shown.</summary>
public enum OverlayVisibilityMode
{
    Always,
    Hidden,
}

public sealed class PrisalinOverlaySettings
{
    public bool Enabled { get; set; }
    public OverlayVisibilityMode Visibility { get; set; } = OverlayVisibilityMode.Always;
    public OverlayLayoutMode Layout { get; set; } = OverlayLayoutMode.UnifiedVertical;
    /// <summary>Share of a unified container given to chat, in percent; events get the rest.</summary>
    public int ChatPercentage { get; set; } = 60;
    /// <summary>Null until a monitor is picked; the form then falls back to the first monitor.</summary>
    public string? MonitorId { get; set; }
    public string? ToggleVisibilityHotkey { get; set; }
    public string? TogglePreviewHotkey { get; set; }
    public List<OverlaySourceSetting> Sources { get; set; } = [];
    // Populate keeps the ordinal set made here when JSON is read, instead of a new set.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> EventTypes { get; set; } = new(StringComparer.Ordinal);
    public OverlayContainerSettings Unified { get; set; } = new();
    public OverlayContainerSettings Chat { get; set; } = new();
    public OverlayContainerSettings Events { get; set; } = new();

    /// <summary>
    /// A deep copy, so a form draft never shares sources, event types or containers with the
    /// saved settings.
    /// </summary>
    public PrisalinOverlaySettings CreateCopy() =>
        JsonSerializer.Deserialize<PrisalinOverlaySettings>(JsonSerializer.Serialize(this))!;
}

/// <summary>
/// Placement and look of one overlay container. Sizes, paddings, shadow offsets and distances are
/// whole pixels and times are milliseconds, since the form edits them as whole numbers.
/// </summary>
public sealed class OverlayContainerSettings
{
    public OverlayAnchor Anchor { get; set; } = OverlayAnchor.BottomLeft;
    public OverlayNewestDirection NewestDirection { get; set; } = OverlayNewestDirection.Down;
    public OverlayHorizontalAlignment HorizontalAlignment { get; set; } = OverlayHorizontalAlignment.Left;
    public OverlayVerticalAlignment VerticalAlignment { get; set; } = OverlayVerticalAlignment.Bottom;
    public int Width { get; set; } = 420;
    public int Height { get; set; } = 520;
    public string CardBackground { get; set; } = "#CC111827";
    public string TextColor { get; set; } = "#FFFFFF";
    public string FontFamily { get; set; } = "Inter";
    public double FontSize { get; set; } = 18;
    public OverlayAnimation EntryAnimation { get; set; } = OverlayAnimation.Fade;
    public OverlayAnimation ExitAnimation { get; set; } = OverlayAnimation.Fade;
    /// <summary>How long an entry stays before its exit animation starts.</summary>
    public int LifetimeMs { get; set; } = 12000;
    /// <summary>Most entries shown at once; the oldest leaves when a new one would exceed it.</summary>
    public int QueueLimit { get; set; } = 8;
    public int PaddingTop { get; set; } = 24;
    public int PaddingRight { get; set; } = 24;
    public int PaddingBottom { get; set; } = 24;
    public int PaddingLeft { get; set; } = 24;
    /// <summary>Colour of the text shadow.</summary>
    public string TextShadow { get; set; } = "#99000000";
    public int ShadowX { get; set; }
    public int ShadowY { get; set; } = 2;
    public int ShadowBlur { get; set; } = 6;
    public int EntryDurationMs { get; set; } = 250;
    public int ExitDurationMs { get; set; } = 250;
    /// <summary>Distance a Slide animation travels.</summary>
    public int SlideDistance { get; set; } = 24;
    /// <summary>Size a Scale animation starts from (entry) or ends at (exit), 1 being full size.</summary>
    public double ScaleAmount { get; set; } = 0.92;
    public string Easing { get; set; } = "ease-out";
    public bool ShowAvatar { get; set; } = true;
    public bool ShowUsername { get; set; } = true;
    public bool ShowPlatform { get; set; } = true;
}

/// <summary>
/// A source as saved. Platform and label are kept so a source Prisalin no longer reports can
/// still be listed by name.
/// </summary>
public sealed class OverlaySourceSetting
{
    public string Id { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Selected { get; set; }
}

/*
 * Draws the overlay as a borderless, transparent, topmost window that is sized and moved to cover
 * just the union of its containers on the chosen monitor. Render rebuilds the containers from the
 * edit draft or the saved settings, Arrange places them and fits the window, and Sync turns the
 * runtime's chat and event queues into cards with entry and exit animations. The runtime calls
 * Render and signals queue changes through EntriesChanged, while a timer asks it to expire old
 * entries. In edit mode, pointer handlers on each container write moves and resizes straight into
 * the draft.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Prisalin.Companion.Overlay;

/// <summary>
/// The overlay itself: a borderless, transparent, topmost window over the chosen monitor, with the
/// containers placed by anchor, padding and size. In edit mode a container is dragged to move it
/// and resized from its lower-right corner, which writes into the draft being edited.
/// </summary>
internal sealed class OverlayWindow : Window
{
    private readonly PrisalinOverlayRuntime _runtime;
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Maps each shown entry to its card, matched by record value equality; Sync compares these
    /// keys with the runtime's queues to find added and removed entries.
    /// </summary>
    private readonly Dictionary<OverlayEntry, Control> _visuals = new();
    /// <summary>
    /// Lists by kind, "chat" and "event"; Sync skips entries whose kind has no list.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _lists = new();
    private readonly DispatcherTimer _expiry;
    /// <summary>
    /// Each container's border paired with the settings object it was built from, which Arrange
    /// places and the edit handlers change.
    /// </summary>
    private readonly List<(Border Region, OverlayContainerSettings Container)> _regions = [];
    private Screen? _monitor;

    public OverlayWindow(PrisalinOverlayRuntime runtime)
    {
        _runtime = runtime;
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Title = "Prisalin Overlay";
        Content = _canvas;
        // The feed can raise EntriesChanged off the UI thread, so Sync is posted to the UI
        // dispatcher.
        runtime.EntriesChanged += () => Dispatcher.UIThread.Post(Sync);
        // Every 250 ms the runtime drops entries past their lifetime; the EntriesChanged this
        // raises runs Sync, which animates them out.
        _expiry = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => runtime.Expire(DateTimeOffset.Now));
        _expiry.Start();
    }

    public IReadOnlyList<(string Id, string Label)> Monitors => Screens.All
        .Select(screen => (MonitorId(screen), $"{screen.DisplayName ?? "Monitor"} · {screen.Bounds.Width}×{screen.Bounds.Height}{(screen.IsPrimary ? " · primary" : "")}")).ToList();

    /// <summary>
    /// A monitor is identified by its pixel bounds, such as "1920,0,2560x1440", so the id holds
    /// only while the screen keeps its position and resolution.
    /// </summary>
    private static string MonitorId(Screen screen) => $"{screen.Bounds.X},{screen.Bounds.Y},{screen.Bounds.Width}x{screen.Bounds.Height}";

    /// <summary>
    /// Rebuilds the containers from the settings, or from the draft while editing. Outside edit
    /// mode the window covers only its containers, so the rest of the monitor stays usable.
    /// </summary>
    public void Render()
    {
        var settings = _runtime.EditDraft ?? _runtime.Settings;
        // When the saved id matches no screen, the primary screen is used, then any screen.
        _monitor = Screens.All.FirstOrDefault(screen => MonitorId(screen) == settings.MonitorId) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        // Everything is rebuilt, so existing cards vanish without an exit animation and Sync below
        // recreates every queued entry with its entry animation.
        _canvas.Children.Clear();
        _regions.Clear();
        _lists.Clear();
        _visuals.Clear();
        if (settings.Layout == OverlayLayoutMode.SeparateEvents)
        {
            AddRegion(settings.Chat, List("chat", settings.Chat));
            AddRegion(settings.Events, List("event", settings.Events));
        }
        else
        {
            // One container shared by chat and events, split by ChatPercentage along the layout's axis.
            var vertical = settings.Layout == OverlayLayoutMode.UnifiedVertical;
            var split = new Grid();
            // Clamping keeps both parts non-empty: 30 gives "30*,70*", while 0 becomes "1*,99*".
            var share = Math.Clamp(settings.ChatPercentage, 1, 99);
            if (vertical) split.RowDefinitions = RowDefinitions.Parse($"{share}*,{100 - share}*");
            else split.ColumnDefinitions = ColumnDefinitions.Parse($"{share}*,{100 - share}*");
            var events = List("event", settings.Unified);
            // Chat stays in row and column 0; events go to row 1 when vertical and to column 1
            // otherwise.
            Grid.SetRow(events, vertical ? 1 : 0);
            Grid.SetColumn(events, vertical ? 0 : 1);
            split.Children.Add(List("chat", settings.Unified));
            split.Children.Add(events);
            AddRegion(settings.Unified, split);
        }
        Arrange();
        Sync();
        // The window is shown while editing or previewing, even when the overlay is turned off or
        // hidden.
        if (_runtime.WindowVisible) Show();
        else Hide();
    }

    /// <summary>
    /// Places each container on the monitor by anchor and padding, and fits the window to them, so
    /// the rest of the monitor stays usable, in edit mode too.
    /// </summary>
    private void Arrange()
    {
        // Placement is in device-independent units relative to the monitor's top-left corner.
        foreach (var (region, container) in _regions) Place(region, container);
        // With no containers the window covers the whole monitor; otherwise it covers the smallest
        // rectangle holding every container.
        var covered = _regions.Count == 0 ? new Rect(MonitorSize) : _regions.Select(pair => new Rect(Canvas.GetLeft(pair.Region), Canvas.GetTop(pair.Region), pair.Region.Width, pair.Region.Height)).Aggregate((union, next) => union.Union(next));
        foreach (var (region, _) in _regions)
        {
            // Shifting by the union's origin puts the leftmost and topmost edges at canvas 0,
            // because the window itself moves to that origin.
            Canvas.SetLeft(region, Canvas.GetLeft(region) - covered.X);
            Canvas.SetTop(region, Canvas.GetTop(region) - covered.Y);
        }
        // The offset is scaled to pixels: at scaling 1.5, an offset of (100, 40) moves the window
        // by (150, 60) pixels from the monitor's corner.
        if (_monitor is not null) Position = _monitor.Bounds.Position + PixelPoint.FromPoint(covered.Position, _monitor.Scaling);
        (Width, Height) = (covered.Width, covered.Height);
    }

    /// <summary>
    /// At scaling 2, 2560×1440 pixels become 1280×720 units; with no monitor, 1280×720 is assumed.
    /// </summary>
    private Size MonitorSize => _monitor is null ? new Size(1280, 720) : new Size(_monitor.Bounds.Width / _monitor.Scaling, _monitor.Bounds.Height / _monitor.Scaling);

    private StackPanel List(string kind, OverlayContainerSettings container)
    {
        var list = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = container.VerticalAlignment switch { OverlayVerticalAlignment.Top => VerticalAlignment.Top, OverlayVerticalAlignment.Center => VerticalAlignment.Center, _ => VerticalAlignment.Bottom },
            ClipToBounds = true,
        };
        // Registered by kind so Sync can find where to insert new cards.
        _lists[kind] = list;
        return list;
    }

    private void AddRegion(OverlayContainerSettings container, Control content)
    {
        // The border holds the container's size; Place sets its canvas position afterwards.
        var region = new Border { Width = container.Width, Height = container.Height, Child = content, Background = Brushes.Transparent };
        _canvas.Children.Add(region);
        _regions.Add((region, container));
        // Edit handlers are attached only when a region is built during edit mode, so entering or
        // leaving it needs a new Render.
        if (_runtime.EditModeActive) MakeEditable(region, container);
    }

    private void Place(Control region, OverlayContainerSettings container)
    {
        // The anchor's enum name decides each axis: ending in Left or Right pins that side,
        // starting with Top or Bottom pins that edge, and anything else centres. BottomRight with
        // width 400 and right padding 20 on a 1280-wide monitor gives left 1280 - 400 - 20 = 860.
        var name = container.Anchor.ToString();
        var monitor = MonitorSize;
        Canvas.SetLeft(region, name.EndsWith("Left") ? container.PaddingLeft : name.EndsWith("Right") ? monitor.Width - container.Width - container.PaddingRight : (monitor.Width - container.Width) / 2);
        Canvas.SetTop(region, name.StartsWith("Top") ? container.PaddingTop : name.StartsWith("Bottom") ? monitor.Height - container.Height - container.PaddingBottom : (monitor.Height - container.Height) / 2);
    }

    /// <summary>Dragging moves the container by its anchored paddings; the corner grip changes its size.</summary>
    private void MakeEditable(Border region, OverlayContainerSettings container)
    {
        region.BorderBrush = new SolidColorBrush(Color.Parse("#E58B2B"));
        region.BorderThickness = new Thickness(2);
        region.Background = new SolidColorBrush(Color.Parse("#33176B75"));
        var grip = new Border { Width = 18, Height = 18, Background = new SolidColorBrush(Color.Parse("#E58B2B")), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = new Cursor(StandardCursorType.BottomRightCorner) };
        // The content is detached before it goes into the new panel, since a control has one
        // parent; the grip then sits over the content's lower-right corner.
        var content = region.Child!;
        region.Child = null;
        region.Child = new Panel { Children = { content, grip } };
        // The last pointer position in screen units, null while no drag is in progress; all three
        // handlers below share it.
        Point? last = null;
        var resizing = false;
        // Screen positions, since the window moves with the container while it is dragged.
        region.PointerPressed += (_, args) => { last = this.PointToScreen(args.GetPosition(this)).ToPoint(RenderScaling); resizing = args.Source == grip; args.Pointer.Capture(region); };
        // The page re-reads the draft on Changed, so the form shows where the container went.
        region.PointerReleased += (_, _) => { last = null; _runtime.DraftChanged(); };
        region.PointerMoved += (_, args) =>
        {
            // Moves count only between press and release.
            if (last is not { } start) return;
            var now = this.PointToScreen(args.GetPosition(this)).ToPoint(RenderScaling);
            // Deltas are truncated to whole units and last advances by only those, so fractions
            // add up across moves: 0.6 then another 0.6 gives dx 0, then 1.
            var (dx, dy) = ((int)(now.X - start.X), (int)(now.Y - start.Y));
            if (dx == 0 && dy == 0) return;
            last = new Point(start.X + dx, start.Y + dy);
            var name = container.Anchor.ToString();
            if (resizing)
            {
                // Size follows the drag but never drops below 120×80.
                container.Width = Math.Max(120, container.Width + dx);
                container.Height = Math.Max(80, container.Height + dy);
                (region.Width, region.Height) = (container.Width, container.Height);
            }
            else
            {
                // Moving right adds to a left padding but takes from a right padding, so the
                // container follows the pointer whichever side it is pinned to. Paddings stop at
                // 0, and a centred axis ignores the drag.
                if (name.EndsWith("Left")) container.PaddingLeft = Math.Max(0, container.PaddingLeft + dx);
                if (name.EndsWith("Right")) container.PaddingRight = Math.Max(0, container.PaddingRight - dx);
                if (name.StartsWith("Top")) container.PaddingTop = Math.Max(0, container.PaddingTop + dy);
                if (name.StartsWith("Bottom")) container.PaddingBottom = Math.Max(0, container.PaddingBottom - dy);
            }
            // This moves the window as well, which is why the handlers read pointer positions in
            // screen coordinates.
            Arrange();
        };
    }

    /// <summary>Adds visuals for new entries with their entry animation and plays the exit animation for removed ones.</summary>
    private void Sync()
    {
        // While editing, the animations use the draft's look.
        var settings = _runtime.EditDraft ?? _runtime.Settings;
        // Copies of both queues, taken under the runtime's lock.
        var entries = _runtime.ChatEntries.Concat(_runtime.EventEntries).ToHashSet();
        foreach (var (entry, visual) in _visuals.Where(pair => !entries.Contains(pair.Key)).ToList())
        {
            _visuals.Remove(entry);
            var container = PrisalinOverlayRuntime.ContainerFor(settings, entry.Kind);
            Animate(visual, container.ExitAnimation, container.ExitDurationMs, container, leaving: true);
            // The card leaves its list once the exit animation has had time to run; the 1 ms
            // minimum keeps removal after this pass even at zero duration.
            DispatcherTimer.RunOnce(() => (visual.Parent as Panel)?.Children.Remove(visual), TimeSpan.FromMilliseconds(Math.Max(1, container.ExitDurationMs)));
        }
        // Oldest first, so with NewestDirection Up each later entry lands above the earlier ones,
        // and otherwise below them.
        foreach (var entry in entries.Where(entry => !_visuals.ContainsKey(entry)).OrderBy(entry => entry.ReceivedAt))
        {
            if (!_lists.TryGetValue(entry.Kind, out var list)) continue;
            var container = PrisalinOverlayRuntime.ContainerFor(settings, entry.Kind);
            var visual = EntryVisual(entry, container);
            _visuals[entry] = visual;
            list.Children.Insert(container.NewestDirection == OverlayNewestDirection.Up ? 0 : list.Children.Count, visual);
            Animate(visual, container.EntryAnimation, container.EntryDurationMs, container, leaving: false);
        }
    }

    private static Control EntryVisual(OverlayEntry entry, OverlayContainerSettings container)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(40, container.Width - (container.ShowAvatar ? container.FontSize * 1.6 + 40 : 32)),
            FontFamily = new FontFamily(container.FontFamily),
            FontSize = container.FontSize,
            Foreground = Brush(container.TextColor, Brushes.White),
            Effect = new DropShadowEffect { Color = Color.TryParse(container.TextShadow, out var shadow) ? shadow : Colors.Black, OffsetX = container.ShadowX, OffsetY = container.ShadowY, BlurRadius = container.ShadowBlur },
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (container.ShowPlatform) text.Inlines!.Add(new Avalonia.Controls.Documents.Run($"[{entry.Platform}] ") { FontSize = container.FontSize * 0.75 });
        // Chat reads "Name: text", while events read "Name text", such as "Name followed the
        // channel".
        if (container.ShowUsername) text.Inlines!.Add(new Avalonia.Controls.Documents.Run(entry.Username + (entry.Kind == "chat" ? ": " : " ")) { FontWeight = FontWeight.Bold });
        text.Inlines!.Add(new Avalonia.Controls.Documents.Run(entry.Text));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The circle is 1.6 times the font size across, and a corner radius equal to the font size
        // rounds it fully; an empty username gives an empty initial.
        if (container.ShowAvatar)
        {
            // Prisalin sends no avatar images in this feed, so the avatar is the name's initial.
            row.Children.Add(new Border { Width = container.FontSize * 1.6, Height = container.FontSize * 1.6, CornerRadius = new CornerRadius(container.FontSize), Background = Brush("#176B75", Brushes.Teal), Child = new TextBlock { Text = entry.Username[..Math.Min(1, entry.Username.Length)].ToUpperInvariant(), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        }
        row.Children.Add(text);
        return new Border
        {
            Background = Brush(container.CardBackground, Brushes.Black),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            Child = row,
            HorizontalAlignment = container.HorizontalAlignment switch { OverlayHorizontalAlignment.Left => HorizontalAlignment.Left, OverlayHorizontalAlignment.Center => HorizontalAlignment.Center, _ => HorizontalAlignment.Right },
        };
    }

    /// <summary>
    /// Color text that does not parse falls back to the given brush.
    /// </summary>
    private static IBrush Brush(string color, IBrush fallback) => Color.TryParse(color, out var parsed) ? new SolidColorBrush(parsed) : fallback;

    /// <summary>Runs an entry or exit animation through transitions from one end state to the other.</summary>
    private static void Animate(Control visual, OverlayAnimation animation, int durationMs, OverlayContainerSettings container, bool leaving)
    {
        // Without an animation, an exit just becomes invisible and Sync's timer still removes it,
        // while an entry appears at once.
        if (animation == OverlayAnimation.None || durationMs <= 0)
        {
            if (leaving) visual.Opacity = 0;
            return;
        }
        // Unknown easing names fall back to cubic ease-out.
        var easing = container.Easing switch { "linear" => (Easing)new LinearEasing(), "ease-in" => new CubicEaseIn(), "ease-in-out" => new CubicEaseInOut(), _ => new CubicEaseOut() };
        var duration = TimeSpan.FromMilliseconds(durationMs);
        // The hidden state is a slide offset, a scale, or no transform for a fade. Invariant
        // culture keeps 0.8 from being written as "0,8".
        var away = animation switch { OverlayAnimation.Slide => $"translateY({container.SlideDistance}px)", OverlayAnimation.Scale => $"scale({container.ScaleAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)})", _ => "none" };
        // Transitions are cleared first so the jump to the start state is not animated.
        visual.Transitions = null;
        visual.Opacity = leaving ? 1 : 0;
        visual.RenderTransform = TransformOperations.Parse(leaving ? "none" : away);
        visual.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = easing }, new TransformOperationsTransition { Property = RenderTransformProperty, Duration = duration, Easing = easing }];
        // Setting the end state in a later pass at render priority lets the transitions run from
        // the start state to it.
        Dispatcher.UIThread.Post(() =>
        {
            visual.Opacity = leaving ? 0 : 1;
            visual.RenderTransform = TransformOperations.Parse(leaving ? away : "none");
        }, DispatcherPriority.Render);
    }
}

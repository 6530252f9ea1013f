/*
 * Keeps the main window's overlay settings form in step with a draft of the overlay settings.
 * RenderPrisalinOverlay fills every control from the draft and from live overlay state such as
 * status, monitors, sources and event types. It then hands the per-container fields to
 * RenderPrisalinOverlayContainer, and CapturePrisalinOverlayContainer writes those fields back.
 * The container picker chooses which of the Chat, Events or Unified container objects those fields
 * read and write. The _renderingPrisalinOverlay flag marks a render in progress, so a render
 * started during another one does not capture half-filled controls into the draft.
 */
using Avalonia.Controls;
using Prisalin.Companion.Overlay;

namespace Prisalin.Companion.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole overlay form from the draft. With force true, unsaved form edits
    /// are first copied into the draft so the rebuild does not discard them; pass false to reset
    /// the form to the draft as it stands.
    /// </summary>
    private void RenderPrisalinOverlay(bool force = true)
    {
        // Before initialization nothing is drawn and no draft is created.
        if (!_prisalinOverlay.IsInitialized) return;
        if (_prisalinOverlayDraft is null)
        {
            // On the first render the draft comes from Settings.CreateCopy(). The capture branch
            // is skipped because the form holds nothing yet.
            _prisalinOverlayDraft = _prisalinOverlay.Settings.CreateCopy();
        }
        else if (force && !_renderingPrisalinOverlay && !_prisalinOverlay.EditModeActive)
        {
            // The form is captured only when force is true, no render is already running and edit
            // mode is off. Otherwise the draft is rendered exactly as it stands.
            CapturePrisalinOverlayForm(_prisalinOverlayDraft);
        }

        // The flag is set before any control changes and is cleared in the finally block, even if
        // filling a control throws.
        _renderingPrisalinOverlay = true;
        try
        {
        var settings = _prisalinOverlayDraft;
        PrisalinOverlayFeedStatus.Text = _prisalinOverlay.Status.Summary;
        // When the status has no Detail, the summary is shown a second time instead.
        PrisalinOverlayFeedDetail.Text = _prisalinOverlay.Status.Detail ?? _prisalinOverlay.Status.Summary;
        // Each feed is shown as "Platform: Detail", and the entries are joined by a spaced dot.
        // For example, two feeds give "A: x  ·  B: y".
        PrisalinOverlayProviderStatus.Text = _prisalinOverlay.FeedStatuses.Count == 0
            ? "Provider status will appear after Prisalin connects."
            : string.Join("  ·  ", _prisalinOverlay.FeedStatuses.Select(status => status.Platform + ": " + status.Detail));
        PrisalinOverlayCaptureStatus.Text = _prisalinOverlay.CaptureExclusion.State.ToString();
        PrisalinOverlayCaptureDetail.Text = _prisalinOverlay.CaptureExclusion.Detail;
        PrisalinOverlayMonitorWarning.Text = _prisalinOverlay.MonitorWarning ?? "";
        PrisalinOverlayMonitorWarning.IsVisible = _prisalinOverlay.MonitorWarning is not null;
        PrisalinOverlayEnabledToggle.IsChecked = settings.Enabled;
        SelectOverlayChoice(PrisalinOverlayVisibilityPicker, settings.Visibility);
        SelectOverlayChoice(PrisalinOverlayLayoutPicker, settings.Layout);
        PrisalinOverlayChatPercentageBox.Value = settings.ChatPercentage;
        UpdatePrisalinOverlayLayoutPresentation(settings.Layout);
        PrisalinOverlayPreviewButton.Content = _prisalinOverlay.PreviewActive
            ? "End sample preview"
            : "Start sample preview";
        var visibility = _prisalinOverlay.VisibilityPresentation;
        PrisalinOverlayVisibilityState.Text = "Current display: " + visibility.State;
        PrisalinOverlayVisibilityButton.Content = visibility.Action;
        PrisalinOverlayVisibilityButton.IsEnabled = visibility.CanToggle;
        _visibilityHotkeyCapture.Hotkey = settings.ToggleVisibilityHotkey;
        _previewHotkeyCapture.Hotkey = settings.TogglePreviewHotkey;
        PrisalinOverlayHotkeyStatus.Text = _prisalinOverlay.HotkeyStatus;
        PrisalinOverlayEditButton.Content = _prisalinOverlay.EditModeActive
            ? "End edit mode"
            : "Start edit mode";
        PrisalinOverlayEditStatus.Text = _prisalinOverlay.EditModeActive
            ? "Edit mode is active on the selected monitor. Drag to move; use the lower-right corner to resize."
            : "Edit mode is off. Changes remain a draft until saved.";
        var monitors = _prisalinOverlay.Monitors.Select(value =>
            new OverlayPickerItem(value.Id, value.Label)).ToList();
        var savedMonitor = settings.MonitorId;
        // If the saved monitor id is not among the current monitors, a placeholder for it is put
        // first. For example, saved "m2" with only "m1" present gives [m2 unavailable, m1], and m2
        // stays selected. A null or empty id adds nothing.
        if (savedMonitor is { Length: > 0 } && monitors.All(value => !string.Equals(value.Id, savedMonitor, StringComparison.Ordinal)))
        {
            monitors.Insert(0, new OverlayPickerItem(savedMonitor, "Previously selected monitor · unavailable"));
        }
        PrisalinOverlayMonitorPicker.ItemsSource = monitors;
        // When nothing matches, the first item is selected. The selection is null only when the
        // list is empty.
        PrisalinOverlayMonitorPicker.SelectedItem = monitors.FirstOrDefault(value => value.Id == settings.MonitorId)
            ?? monitors.FirstOrDefault();

        // The dictionary and the panel are cleared together, so every check box in the panel has
        // exactly one entry keyed by source id.
        _overlaySourceChecks.Clear();
        PrisalinOverlaySourcesPanel.Children.Clear();
        // Reported sources are looked up by ordinal id. Two reported sources with the same id make
        // ToDictionary throw.
        var available = _prisalinOverlay.Sources.ToDictionary(source => source.Id, StringComparer.Ordinal);
        // Each saved source becomes a row. Current is null when the provider no longer reports
        // that id, which marks the row as unavailable below.
        var rows = settings.Sources.Select(source => new OverlaySourceView(source, available.GetValueOrDefault(source.Id))).ToList();
        // Reported sources that have no saved entry get a new setting built from the reported id,
        // platform and label. This way every available source appears in the list.
        foreach (var source in _prisalinOverlay.Sources.Where(source => settings.Sources.All(saved => saved.Id != source.Id)))
        {
            rows.Add(new OverlaySourceView(new OverlaySourceSetting
            {
                Id = source.Id,
                Platform = source.Platform,
                Label = source.Label
            }, source));
        }
        // Rows are sorted by saved label, ignoring case. Each check box is keyed by the saved id,
        // so a later row with the same id replaces the earlier dictionary entry while both boxes
        // stay in the panel.
        foreach (var row in rows.OrderBy(value => value.Saved.Label, StringComparer.OrdinalIgnoreCase))
        {
            var check = new CheckBox
            {
                Content = row.Current is null
                    ? row.Saved.Label + " · unavailable"
                    : row.Current.Label + " · " + row.Current.Status,
                IsChecked = row.Saved.Selected
            };
            PrisalinOverlaySourcesPanel.Children.Add(check);
            _overlaySourceChecks[row.Saved.Id] = check;
        }
        // The muted hint appears only when no source rows were made at all.
        if (_overlaySourceChecks.Count == 0)
        {
            PrisalinOverlaySourcesPanel.Children.Add(new TextBlock
            {
                Text = "No configured provider sources are available.",
                Classes = { "muted" }
            });
        }

        _overlayEventChecks.Clear();
        PrisalinOverlayEventsPanel.Children.Clear();
        // As with sources, duplicate reported event ids make ToDictionary throw.
        var availableEvents = _prisalinOverlay.AvailableEventTypes.ToDictionary(value => value.Id, StringComparer.Ordinal);
        // Events are listed by platform and then by label, and each box is checked only if its id
        // is in the draft's EventTypes.
        foreach (var value in availableEvents.Values.OrderBy(value => value.Platform).ThenBy(value => value.Label))
        {
            var check = new CheckBox
            {
                Content = value.Label + " · " + value.Platform,
                IsChecked = settings.EventTypes.Contains(value.Id)
            };
            PrisalinOverlayEventsPanel.Children.Add(check);
            _overlayEventChecks[value.Id] = check;
        }
        // Saved event ids that are no longer reported stay as checked "unavailable" boxes. This
        // keeps them in the dictionary the form is read back from, rather than dropping them
        // silently.
        foreach (var saved in settings.EventTypes.Where(id => !availableEvents.ContainsKey(id)).OrderBy(id => id))
        {
            var check = new CheckBox
            {
                Content = saved + " · unavailable",
                IsChecked = true
            };
            PrisalinOverlayEventsPanel.Children.Add(check);
            _overlayEventChecks[saved] = check;
        }
        if (_overlayEventChecks.Count == 0)
        {
            PrisalinOverlayEventsPanel.Children.Add(new TextBlock
            {
                Text = "No event types were reported by Prisalin.",
                Classes = { "muted" }
            });
        }
        // The container fields are filled while the render flag is still set.
        RenderPrisalinOverlayContainer();
        }
        finally { _renderingPrisalinOverlay = false; }
    }

    private OverlayContainerSettings SelectedOverlayContainer()
    {
        // The tag is null when nothing is selected or the item is not a ComboBoxItem. In that case
        // OverlayContainer falls back to Unified.
        var tag = (PrisalinOverlayContainerPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // Before a draft exists, this returns the container of the live Settings itself.
        return OverlayContainer(tag, _prisalinOverlayDraft ?? _prisalinOverlay.Settings);
    }

    /// <summary>
    /// Any tag other than "chat" or "events", null included, maps to Unified.
    /// </summary>
    private static OverlayContainerSettings OverlayContainer(string? tag, PrisalinOverlaySettings settings) => tag switch
    {
        "chat" => settings.Chat,
        "events" => settings.Events,
        _ => settings.Unified
    };

    private void RenderPrisalinOverlayContainer()
    {
        var value = SelectedOverlayContainer();
        SelectOverlayChoice(PrisalinOverlayAnchorPicker, value.Anchor);
        SelectOverlayChoice(PrisalinOverlayDirectionPicker, value.NewestDirection);
        SelectOverlayChoice(PrisalinOverlayHorizontalAlignPicker, value.HorizontalAlignment);
        SelectOverlayChoice(PrisalinOverlayVerticalAlignPicker, value.VerticalAlignment);
        PrisalinOverlayWidthBox.Value = value.Width;
        PrisalinOverlayHeightBox.Value = value.Height;
        PrisalinOverlayCardColorBox.Text = value.CardBackground;
        PrisalinOverlayTextColorBox.Text = value.TextColor;
        PrisalinOverlayFontBox.SelectedItem = value.FontFamily;
        // FontSize and ScaleAmount are doubles, while the numeric boxes take decimals, so both are
        // converted on the way in and converted back on capture.
        PrisalinOverlayFontSizeBox.Value = Convert.ToDecimal(value.FontSize);
        SelectOverlayChoice(PrisalinOverlayEntryPicker, value.EntryAnimation);
        SelectOverlayChoice(PrisalinOverlayExitPicker, value.ExitAnimation);
        PrisalinOverlayLifetimeBox.Value = value.LifetimeMs;
        PrisalinOverlayQueueBox.Value = value.QueueLimit;
        PrisalinOverlayPaddingTopBox.Value = value.PaddingTop;
        PrisalinOverlayPaddingRightBox.Value = value.PaddingRight;
        PrisalinOverlayPaddingBottomBox.Value = value.PaddingBottom;
        PrisalinOverlayPaddingLeftBox.Value = value.PaddingLeft;
        PrisalinOverlayShadowColorBox.Text = value.TextShadow;
        PrisalinOverlayShadowXBox.Value = value.ShadowX;
        PrisalinOverlayShadowYBox.Value = value.ShadowY;
        PrisalinOverlayShadowBlurBox.Value = value.ShadowBlur;
        PrisalinOverlayEntryDurationBox.Value = value.EntryDurationMs;
        PrisalinOverlayExitDurationBox.Value = value.ExitDurationMs;
        PrisalinOverlaySlideDistanceBox.Value = value.SlideDistance;
        PrisalinOverlayScaleAmountBox.Value = Convert.ToDecimal(value.ScaleAmount);
        PrisalinOverlayEasingPicker.SelectedItem = value.Easing;
        // Padding availability is refreshed only after all values are loaded, so it sees the new
        // container's settings.
        UpdatePrisalinOverlayPaddingAvailability();
        PrisalinOverlayAvatarToggle.IsChecked = value.ShowAvatar;
        PrisalinOverlayUsernameToggle.IsChecked = value.ShowUsername;
        PrisalinOverlayPlatformToggle.IsChecked = value.ShowPlatform;
    }

    /// <summary>
    /// Passing a target writes the form into that container. Without one it writes into the
    /// picker's current container, which is the live Settings if no draft exists yet.
    /// </summary>
    private void CapturePrisalinOverlayContainer(OverlayContainerSettings? target = null)
    {
        var value = target ?? SelectedOverlayContainer();
        // A picker value is applied only when its selection is an OverlayChoice of the matching
        // enum. Otherwise the field keeps its current value.
        if (PrisalinOverlayAnchorPicker.SelectedItem is OverlayChoice<OverlayAnchor> anchor) value.Anchor = anchor.Value;
        if (PrisalinOverlayDirectionPicker.SelectedItem is OverlayChoice<OverlayNewestDirection> direction) value.NewestDirection = direction.Value;
        if (PrisalinOverlayHorizontalAlignPicker.SelectedItem is OverlayChoice<OverlayHorizontalAlignment> horizontal) value.HorizontalAlignment = horizontal.Value;
        if (PrisalinOverlayVerticalAlignPicker.SelectedItem is OverlayChoice<OverlayVerticalAlignment> vertical) value.VerticalAlignment = vertical.Value;
        if (PrisalinOverlayEntryPicker.SelectedItem is OverlayChoice<OverlayAnimation> entry) value.EntryAnimation = entry.Value;
        if (PrisalinOverlayExitPicker.SelectedItem is OverlayChoice<OverlayAnimation> exit) value.ExitAnimation = exit.Value;
        // An empty numeric box keeps the current value. decimal.ToInt32 truncates toward zero, so
        // 120.7 becomes 120, and a value outside the int range throws.
        value.Width = decimal.ToInt32(PrisalinOverlayWidthBox.Value ?? value.Width);
        value.Height = decimal.ToInt32(PrisalinOverlayHeightBox.Value ?? value.Height);
        // Text fields are trimmed, and a null text keeps the current value. Text that is empty or
        // only whitespace is stored as an empty string.
        value.CardBackground = PrisalinOverlayCardColorBox.Text?.Trim() ?? value.CardBackground;
        value.TextColor = PrisalinOverlayTextColorBox.Text?.Trim() ?? value.TextColor;
        value.FontFamily = PrisalinOverlayFontBox.SelectedItem?.ToString()?.Trim() ?? value.FontFamily;
        value.FontSize = Convert.ToDouble(PrisalinOverlayFontSizeBox.Value ?? Convert.ToDecimal(value.FontSize));
        value.LifetimeMs = decimal.ToInt32(PrisalinOverlayLifetimeBox.Value ?? value.LifetimeMs);
        value.QueueLimit = decimal.ToInt32(PrisalinOverlayQueueBox.Value ?? value.QueueLimit);
        value.PaddingTop = decimal.ToInt32(PrisalinOverlayPaddingTopBox.Value ?? value.PaddingTop);
        value.PaddingRight = decimal.ToInt32(PrisalinOverlayPaddingRightBox.Value ?? value.PaddingRight);
        value.PaddingBottom = decimal.ToInt32(PrisalinOverlayPaddingBottomBox.Value ?? value.PaddingBottom);
        value.PaddingLeft = decimal.ToInt32(PrisalinOverlayPaddingLeftBox.Value ?? value.PaddingLeft);
        value.TextShadow = PrisalinOverlayShadowColorBox.Text?.Trim() ?? value.TextShadow;
        value.ShadowX = decimal.ToInt32(PrisalinOverlayShadowXBox.Value ?? value.ShadowX);
        value.ShadowY = decimal.ToInt32(PrisalinOverlayShadowYBox.Value ?? value.ShadowY);
        value.ShadowBlur = decimal.ToInt32(PrisalinOverlayShadowBlurBox.Value ?? value.ShadowBlur);
        value.EntryDurationMs = decimal.ToInt32(PrisalinOverlayEntryDurationBox.Value ?? value.EntryDurationMs);
        value.ExitDurationMs = decimal.ToInt32(PrisalinOverlayExitDurationBox.Value ?? value.ExitDurationMs);
        value.SlideDistance = decimal.ToInt32(PrisalinOverlaySlideDistanceBox.Value ?? value.SlideDistance);
        value.ScaleAmount = Convert.ToDouble(PrisalinOverlayScaleAmountBox.Value ?? Convert.ToDecimal(value.ScaleAmount));
        // Unlike the font name, the easing name is stored without trimming.
        value.Easing = PrisalinOverlayEasingPicker.SelectedItem?.ToString() ?? value.Easing;
        // An unchecked or indeterminate toggle both store false, whereas the fields above keep
        // their old value when the control is empty.
        value.ShowAvatar = PrisalinOverlayAvatarToggle.IsChecked == true;
        value.ShowUsername = PrisalinOverlayUsernameToggle.IsChecked == true;
        value.ShowPlatform = PrisalinOverlayPlatformToggle.IsChecked == true;
    }
}

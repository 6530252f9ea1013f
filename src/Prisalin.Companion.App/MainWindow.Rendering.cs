/*
 * Drives the main window's settings pages by copying Avalonia controls into settings objects and
 * redrawing controls from runtime state for the Prisalin overlay, song overlay, OBS sources, path
 * tests, benchmarks, voice level and recent logs. For the Prisalin overlay, the form is read into
 * a reusable draft that feeds edit mode and saving, and the draft is rebuilt from the stored
 * settings after each save. Render methods raise a `_rendering…` flag while they set controls, and
 * the song overlay's checkbox handlers use it to tell code-driven changes from user edits. Closing
 * hides the window unless exit was allowed, and a static factory wires the runtime, settings store
 * and plugin runtimes together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Overlay;
using Prisalin.Companion.SongOverlay;

namespace Prisalin.Companion.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the current form state into `settings`. A null chat percentage box keeps the existing
    /// value, and a missing picker selection leaves that field unchanged.
    /// </summary>
    private void CapturePrisalinOverlayForm(PrisalinOverlaySettings settings)
    {
        // The container fields go into the container settings that `OverlayContainer` returns for
        // whichever container the picker is currently editing.
        CapturePrisalinOverlayContainer(OverlayContainer(_editingOverlayContainer, settings));
        settings.Enabled = PrisalinOverlayEnabledToggle.IsChecked ?? false;
        if (PrisalinOverlayVisibilityPicker.SelectedItem is OverlayChoice<OverlayVisibilityMode> visibility) settings.Visibility = visibility.Value;
        if (PrisalinOverlayLayoutPicker.SelectedItem is OverlayChoice<OverlayLayoutMode> layout) settings.Layout = layout.Value;
        // `decimal.ToInt32` drops the fraction, so 33.7 becomes 33.
        settings.ChatPercentage = decimal.ToInt32(PrisalinOverlayChatPercentageBox.Value ?? settings.ChatPercentage);
        if (PrisalinOverlayMonitorPicker.SelectedItem is OverlayPickerItem monitor) settings.MonitorId = monitor.Id;
        settings.ToggleVisibilityHotkey = _visibilityHotkeyCapture.Hotkey;
        settings.TogglePreviewHotkey = _previewHotkeyCapture.Hotkey;
        // Live sources are keyed by exact Id. `ToDictionary` throws if the runtime reports the
        // same Id twice.
        var liveSources = _prisalinOverlay.Sources.ToDictionary(source => source.Id, source => source, StringComparer.Ordinal);
        foreach (var source in settings.Sources)
        {
            // A saved source with no checkbox keeps its previous Selected value. A matching live
            // source refreshes its platform and label.
            if (_overlaySourceChecks.TryGetValue(source.Id, out var check)) source.Selected = check.IsChecked ?? false;
            if (liveSources.TryGetValue(source.Id, out var live))
            {
                source.Platform = live.Platform;
                source.Label = live.Label;
            }
        }
        // Appends live sources that are supported, not one of the music source Ids and not yet
        // saved. Selected comes from their checkbox, or is false without one.
        foreach (var source in liveSources.Values.Where(static source => source.Supported && !Array.Exists(OverlaySource.MusicSourceIds, id => string.Equals(id, source.Id, StringComparison.Ordinal))).Where(source => settings.Sources.All(saved => saved.Id != source.Id)))
            settings.Sources.Add(new OverlaySourceSetting { Id = source.Id, Platform = source.Platform, Label = source.Label, Selected = _overlaySourceChecks.GetValueOrDefault(source.Id)?.IsChecked ?? false });
        // Replaces the event set completely. Only boxes whose IsChecked is exactly true count, so
        // indeterminate boxes are left out.
        settings.EventTypes = _overlayEventChecks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The chat share editor appears only for UnifiedHorizontal and UnifiedVertical. Every layout
    /// except SeparateEvents counts as unified for the container options.
    /// </summary>
    private void UpdatePrisalinOverlayLayoutPresentation(OverlayLayoutMode layout)
    {
        var showRatio = layout is OverlayLayoutMode.UnifiedHorizontal or OverlayLayoutMode.UnifiedVertical;
        PrisalinOverlayChatShareLabel.IsVisible = PrisalinOverlayChatShareEditor.IsVisible = showRatio;
        var unified = layout != OverlayLayoutMode.SeparateEvents;
        PrisalinOverlayUnifiedContainerOption.IsVisible = unified;
        PrisalinOverlayChatContainerOption.IsVisible = !unified;
        PrisalinOverlayEventContainerOption.IsVisible = !unified;
        // With a unified layout the picker is forced to "unified"; with SeparateEvents "unified"
        // becomes "chat" and a chat or event choice is kept.
        var wanted = unified ? "unified" : _editingOverlayContainer == "unified" ? "chat" : _editingOverlayContainer;
        // `First` throws if no picker item carries the wanted tag, so the picker items must
        // include "unified", "chat" and "event" tags.
        var option = PrisalinOverlayContainerPicker.Items.OfType<ComboBoxItem>().First(item => string.Equals(item.Tag?.ToString(), wanted, StringComparison.Ordinal));
        // The field is updated before the selection is assigned, so it already holds the new
        // container when the picker changes.
        _editingOverlayContainer = wanted;
        PrisalinOverlayContainerPicker.SelectedItem = option;
    }

    private void UpdatePrisalinOverlayPaddingAvailability()
    {
        // With nothing selected the anchor is treated as BottomLeft.
        var anchor = (PrisalinOverlayAnchorPicker.SelectedItem as OverlayChoice<OverlayAnchor>)?.Value ?? OverlayAnchor.BottomLeft;
        // Each padding box is enabled when the anchor can be offset from that edge. For example,
        // TopLeft enables top and left, BottomCenter enables right, bottom and left, and
        // CenterLeft enables top, bottom and left.
        PrisalinOverlayPaddingTopBox.IsEnabled = anchor is OverlayAnchor.TopLeft or OverlayAnchor.TopCenter or OverlayAnchor.TopRight or OverlayAnchor.CenterLeft or OverlayAnchor.CenterRight;
        PrisalinOverlayPaddingRightBox.IsEnabled = anchor is OverlayAnchor.TopCenter or OverlayAnchor.TopRight or OverlayAnchor.CenterRight or OverlayAnchor.BottomCenter or OverlayAnchor.BottomRight;
        PrisalinOverlayPaddingBottomBox.IsEnabled = anchor is OverlayAnchor.CenterLeft or OverlayAnchor.CenterRight or OverlayAnchor.BottomLeft or OverlayAnchor.BottomCenter or OverlayAnchor.BottomRight;
        PrisalinOverlayPaddingLeftBox.IsEnabled = anchor is OverlayAnchor.TopLeft or OverlayAnchor.TopCenter or OverlayAnchor.CenterLeft or OverlayAnchor.BottomLeft or OverlayAnchor.BottomCenter;
    }

    /// <summary>
    /// Selects the choice whose value equals `value`. If no choice matches or ItemsSource is null,
    /// SelectedItem becomes null and the selection is cleared.
    /// </summary>
    private static void SelectOverlayChoice<T>(ComboBox picker, T value) where T : struct, Enum => picker.SelectedItem = picker.ItemsSource?.OfType<OverlayChoice<T>>().FirstOrDefault(item => EqualityComparer<T>.Default.Equals(item.Value, value));
    private void TogglePrisalinOverlayEditMode()
    {
        // The draft is made once and reused across toggles, so edits build up in it rather than in
        // _prisalinOverlay.Settings.
        _prisalinOverlayDraft ??= _prisalinOverlay.Settings.CreateCopy();
        if (_prisalinOverlay.EditModeActive)
        {
            _prisalinOverlay.EndEdit();
            RenderPrisalinOverlay();
            return;
        }
        // The form is captured before BeginEdit, so edit mode starts from the unsaved values on
        // screen.
        CapturePrisalinOverlayForm(_prisalinOverlayDraft);
        _prisalinOverlay.BeginEdit(_prisalinOverlayDraft);
        RenderPrisalinOverlay();
    }

    private async Task SavePrisalinOverlayAsync()
    {
        // Does nothing while the overlay form is being rendered.
        if (_renderingPrisalinOverlay) return;
        SavePrisalinOverlayButton.IsEnabled = false;
        PrisalinOverlayFeedback.Text = "Saving…";
        try
        {
            // Saves the draft when one exists, otherwise a fresh copy of the stored settings.
            var settings = _prisalinOverlayDraft ?? _prisalinOverlay.Settings.CreateCopy();
            // Edit mode is ended and the page re-rendered before the form is captured.
            if (_prisalinOverlay.EditModeActive)
            {
                _prisalinOverlay.EndEdit();
                RenderPrisalinOverlay();
            }
            CapturePrisalinOverlayForm(settings);
            // `ConfigureAwait(true)` resumes on the UI thread, which the control updates that
            // follow need.
            await _prisalinOverlay.SaveSettingsAsync(settings).ConfigureAwait(true);
            // The draft is rebuilt from what was stored, so later edits start from the saved
            // state.
            _prisalinOverlayDraft = _prisalinOverlay.Settings.CreateCopy();
            PrisalinOverlayFeedback.Text = "Prisalin Overlay settings saved and applied.";
        }
        catch (Exception error)
        {
            PrisalinOverlayFeedback.Text = "Could not save Prisalin Overlay: " + error.Message;
        }
        finally
        {
            SavePrisalinOverlayButton.IsEnabled = true;
            // Runs on success and failure alike, so the button is always re-enabled and the page
            // redrawn.
            RenderPrisalinOverlay(true);
        }
    }

    private void RenderSongOverlay()
    {
        // While this flag is set, checkbox change handlers do not mark the sources dirty.
        _renderingSongOverlay = true;
        try
        {
            var settings = _songOverlay.Settings;
            SongOverlayStatusTitle.Text = _songOverlay.Status.Summary;
            SongOverlayStatusDetail.Text = _songOverlay.ProviderStatus;
            SongOverlayCurrentTrack.Text = !string.IsNullOrEmpty(_songOverlay.CurrentTrack) ? "Current: " + _songOverlay.CurrentTrack : "No active song";
            SongOverlayEnabledToggle.IsChecked = settings.Enabled;
            SongOverlayPrisalinAuthenticationText.Text = _songOverlay.UsesCompanionAuthentication
                ? $"Authenticated through Companion · {_songOverlay.EffectivePrisalinBaseUri}"
                : "Pair Companion to enable Song Overlay delivery";
            // Stored values are shown clamped. A heartbeat of 5 displays as 15, and a seek
            // threshold of 20000 displays as 10000.
            SongOverlayHeartbeatBox.Value = Math.Clamp(settings.HeartbeatSeconds, 15, 300);
            SongOverlaySeekBox.Value = Math.Clamp(settings.SeekThresholdMilliseconds, 500, 10000);
            SongOverlayCoverToggle.IsChecked = settings.SendCoverArt;
            SongOverlaySearchLinkToggle.IsChecked = settings.UseSearchLinkFallback;
            // The source checkboxes are built once, on the first render. Each one marks the
            // sources dirty when the user changes it.
            if (_songOverlaySourceChecks.Count == 0)
            {
                foreach (var source in MediaSourceCatalog.All)
                {
                    var check = new CheckBox { Content = source.Label, IsChecked = settings.EnabledSources.Contains(source.Id) };
                    ToolTip.SetTip(check, source.Detail);
                    check.IsCheckedChanged += delegate { if (!_renderingSongOverlay) _songOverlaySourcesDirty = true; };
                    SongOverlaySourcesPanel.Children.Add(check);
                    _songOverlaySourceChecks[source.Id] = check;
                }
            }
            else if (!_songOverlaySourcesDirty)
            {
                foreach (var source in MediaSourceCatalog.All) if (_songOverlaySourceChecks.TryGetValue(source.Id, out var check)) check.IsChecked = settings.EnabledSources.Contains(source.Id);
            }
            // The client ID box is not overwritten while it has focus, so typed text is kept.
            if (!SongOverlaySpotifyClientIdBox.IsFocused) SongOverlaySpotifyClientIdBox.Text = settings.SpotifyClientId;
            SongOverlaySpotifyStatus.Text = _songOverlay.IsSpotifyEnrichmentConnected ? "Connected. Exact links, release year and official artwork can be enriched on song changes." : "Not connected. Core playback detection still works through Windows.";
            DisconnectSongOverlaySpotifyButton.IsEnabled = _songOverlay.IsSpotifyEnrichmentConnected;
            // Sending state needs the runtime initialized, the overlay enabled and companion
            // authentication.
            SendSongOverlayStateButton.IsEnabled = _songOverlay.IsInitialized && settings.Enabled && _songOverlay.UsesCompanionAuthentication;
        }
        finally { _renderingSongOverlay = false; }
    }

    private void RenderSources(IReadOnlyList<ObsSource> sources)
    {
        // The flag stays raised while the picker's items and selection are set.
        _renderingSources = true;
        SourcePicker.ItemsSource = sources;
        SourcePicker.IsEnabled = sources.Count > 0;
        // Selects the source whose Uuid matches the saved primary source, or none when there is no
        // match.
        SourcePicker.SelectedItem = sources.FirstOrDefault(source => source.Uuid == _settings.Current.PrimarySourceUuid);
        SourceHelp.Text = sources.Count == 0 ? "OBS is connected, but no audio sources were reported." : "Choose the source that carries the primary speaker.";
        _renderingSources = false;
    }

    private void RenderTestStages(IReadOnlyList<TestStage> stages)
    {
        // Rebuilds the rows each time. Each row has a 28-pixel symbol column, a 180-pixel name
        // column and a detail column that takes the rest.
        TestStagesPanel.Children.Clear();
        foreach (var stage in stages)
        {
            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("28,180,*"), ColumnSpacing = 10 };
            grid.Children.Add(new TextBlock { Text = stage.State switch { TestStageState.Passed => "✓", TestStageState.Running => "…", TestStageState.Blocked => "△", TestStageState.Failed => "!", _ => "○" }, FontSize = 17, VerticalAlignment = VerticalAlignment.Center });
            var name = new TextBlock { Text = stage.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1); grid.Children.Add(name);
            var detail = new TextBlock { Text = stage.Detail, Foreground = new SolidColorBrush(Color.Parse("#5A6872")), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(detail, 2); grid.Children.Add(detail);
            TestStagesPanel.Children.Add(new Border { Classes = { "soft" }, Child = grid, Padding = new Thickness(14, 11) });
        }
        // An empty stage list is never complete. A test counts as complete only when at least one
        // stage exists and every stage passed.
        var complete = stages.Count > 0 && stages.All(stage => stage.State == TestStageState.Passed);
        // The step also shows as ready when the runtime reports a still-valid earlier path test.
        var ready = complete || _runtime.State.PathTestValid;
        TestStepSymbol.Text = ready ? "✓" : "○";
        TestStepDetail.Text = complete ? "Passed just now; this result will be reused while the relevant setup stays unchanged." : _runtime.State.PathTestDetail;
        RunTestButton.Content = _runtime.State.TestRunning ? "Testing…" : "Run full path test";
        // The test can start only when transcription is enabled and no path test, benchmark or
        // stream test is running.
        RunTestButton.IsEnabled = _settings.Current.TranscriptionEnabled && !_runtime.State.TestRunning && !_runtime.State.BenchmarkRunning && !_runtime.State.StreamTestRunning;
    }

    private void RenderBenchmark(BenchmarkSnapshot benchmark)
    {
        BenchmarkTranscript.Text = string.IsNullOrWhiteSpace(benchmark.Transcript) ? "Finalized speech will appear here." : benchmark.Transcript;
        RenderMetric(LatencyStatsPanel, benchmark.Latency, value => $"{value:0} ms");
        RenderMetric(ConfidenceStatsPanel, benchmark.Confidence, value => $"{value:P0}");
    }

    private void RenderVoiceLevel(double level)
    {
        // Levels are clamped to -60..0 dBFS before they are shown.
        var clamped = Math.Clamp(level, -60, 0);
        VoiceLevelMeter.Value = clamped;
        VoiceLevelText.Text = $"{clamped:0} dBFS";
        // The first colour is for -30..-12, the second for the rest of -40..-2, and the third
        // otherwise. For example, -20 gets the first, -35 the second, and -1 or -50 the third.
        var optimal = clamped is >= -30 and <= -12;
        var nearClip = clamped >= -40 && clamped <= -2;
        VoiceLevelMeter.Foreground = new SolidColorBrush(Color.Parse(optimal ? "#23845B" : nearClip ? "#E58B2B" : "#BD4D4D"));
    }

    /// <summary>
    /// Draws seven statistic tiles in a fixed order. A null statistic shows a dash instead of going
    /// through `formatter`.
    /// </summary>
    private static void RenderMetric(Panel panel, MetricStatistics metric, Func<double,string> formatter)
    {
        panel.Children.Clear();
        foreach (var tile in new(string Label,double?Value)[] { ("Minimum", metric.Minimum), ("Low 1% avg", metric.LowOnePercentAverage), ("Median", metric.Median), ("Average", metric.Average), ("P99", metric.P99), ("High 1% avg", metric.HighOnePercentAverage), ("Maximum", metric.Maximum) })
        {
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(new TextBlock { Text = tile.Label, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#5A6872")) });
            stack.Children.Add(new TextBlock { Text = tile.Value is { } value ? formatter(value) : "—", FontWeight = FontWeight.SemiBold });
            panel.Children.Add(new Border { Classes = { "soft" }, Child = stack, MinWidth = 96, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 9) });
        }
    }

    private void AddLog(string line)
    {
        // Removes the lone "Waiting…" placeholder before the first real line is added.
        if (RecentLogsPanel.Children.Count == 1 && RecentLogsPanel.Children[0] is TextBlock first && first.Text?.StartsWith("Waiting", StringComparison.Ordinal) == true) RecentLogsPanel.Children.Clear();
        // Lines are inserted at the top, so the newest appears first.
        RecentLogsPanel.Children.Insert(0, new TextBlock { Text = line, Foreground = new SolidColorBrush(Color.Parse("#CFDADD")), FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        while (RecentLogsPanel.Children.Count > 20) RecentLogsPanel.Children.RemoveAt(RecentLogsPanel.Children.Count - 1);
    }

    /// <summary>
    /// Unless `AllowExit` was called, closing ends overlay edit mode, cancels the close and hides
    /// the window instead.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs args) { if (_allowExit) return; if (_prisalinOverlay.EditModeActive) _prisalinOverlay.EndEdit(); args.Cancel = true; Hide(); }
    /// <summary>
    /// Returns true without asking when the runtime needs no confirmation. Otherwise it returns the
    /// dialog's result.
    /// </summary>
    public async Task<bool> ConfirmQuitAsync() => _runtime.State.RequiresQuitConfirmation ? await new DecisionWindow("Quit while OBS is active?", _runtime.State.QuitWarning, "Quit Companion").ShowDialog<bool>(this) : true;
    public void AllowExit() => _allowExit = true;
    /// <summary>
    /// Builds the services from the current user's paths. Each plugin runtime gets its own folder
    /// under Root/plugins and a transport from the runtime named by the same id.
    /// </summary>
    private static (CompanionRuntime Runtime, CompanionSettingsStore Settings, SongOverlayRuntime SongOverlay, PrisalinOverlayRuntime PrisalinOverlay, IReadOnlyList<ICompanionPluginContribution> Plugins) CreateDefaultServices()
    {
        var paths = CompanionPaths.ForCurrentUser();
        var store = new CompanionSettingsStore(paths.SettingsPath);
        var runtime = new CompanionRuntime(paths, store);
        var songOverlay = new SongOverlayRuntime(Path.Combine(paths.Root, "plugins", "now_playing"), paths.LogsDirectory, runtime.CreatePluginTransport("now_playing"));
        var prisalinOverlay = new PrisalinOverlayRuntime(Path.Combine(paths.Root, "plugins", "prisalin_overlay"), runtime.CreatePluginTransport("prisalin_overlay"));
        // The plugin contributions are listed in this order: transcription, Prisalin overlay, song
        // overlay.
        return (runtime, store, songOverlay, prisalinOverlay, new ICompanionPluginContribution[] { new TranscriptionPluginContribution(runtime), prisalinOverlay, songOverlay });
    }
}

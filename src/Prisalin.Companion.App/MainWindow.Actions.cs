/*
 * Fills the window's controls from the runtime's state and settings and runs the buttons' actions.
 * Each action goes through RunUiActionAsync, which disables its button while it runs and turns any
 * exception into the feedback line and a log entry. While RenderSettings writes the toggles it
 * sets a guard flag, so the toggles' change handlers don't save the values back. A dialog must
 * confirm before the device is forgotten or an update is applied. The Song Overlay form is saved
 * whole and rendered again after each action, and the Prisalin Overlay pickers get their enum
 * choices before values are selected.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Overlay;
using Prisalin.Companion.SongOverlay;

namespace Prisalin.Companion.App;

public partial class MainWindow
{
    private readonly CompanionRuntime _runtime;
    private readonly CompanionSettingsStore _settings;
    private readonly SongOverlayRuntime _songOverlay;
    private readonly PrisalinOverlayRuntime _prisalinOverlay;
    private readonly IReadOnlyList<ICompanionPluginContribution> _plugins;
    private readonly HotkeyCaptureBinding _visibilityHotkeyCapture;
    private readonly HotkeyCaptureBinding _previewHotkeyCapture;
    private PrisalinOverlaySettings? _prisalinOverlayDraft;
    private bool _renderingPrisalinOverlay;
    private bool _renderingSongOverlay;
    private bool _renderingSources;
    /// <summary>
    /// Set while RenderSettings fills the toggles; SaveTranscriptionEnabledAsync returns while it
    /// is set.
    /// </summary>
    private bool _renderingSettings;
    /// <summary>
    /// Cleared after each Song Overlay save.
    /// </summary>
    private bool _songOverlaySourcesDirty;
    private bool _allowExit;

    private void RenderState(CompanionState state)
    {
        StatusSummary.Text = state.Summary;
        StatusDetail.Text = state.Detail;
        // The first unmet step wins: unpaired asks to pair, paired but offline to reconnect, a
        // missing or outdated bridge to set up OBS, and otherwise the path test.
        NextActionButton.Content = !state.Paired ? "Pair with Prisalin" : !state.Connected ? "Reconnect" : state.ObsBridgeUpdateAvailable || !state.ObsBridgeInstalled ? "Set up OBS" : "Run the full path test";
        ConnectionStatus.Text = !state.Paired ? "This device is not paired with Prisalin."
            : $"{state.DeviceName} · {state.Host} · {(state.Connected ? "connected" : "offline")}" + (state.LastConnectedAt is { } at ? $" · last connected {at.LocalDateTime:g}" : "");
        // Reconnect, WebUI and Forget need a paired device.
        ReconnectButton.IsEnabled = OpenWebButton.IsEnabled = ForgetButton.IsEnabled = state.Paired;
        // Streaming is reported ahead of recording when both are on.
        ObsStatus.Text = !state.ObsConnected ? "OBS is not connected." : state.ObsStreaming ? "OBS is streaming." : state.ObsRecording ? "OBS is recording." : "OBS is connected.";
        // A dash stands for a version that is not known.
        BridgeStatus.Text = $"{state.ObsBridgeDetail} Bundled {state.ObsBridgeBundledVersion ?? "—"} · installed {state.ObsBridgeInstalledVersion ?? "—"} · loaded in OBS {state.ObsBridgeLoadedVersion ?? "—"}";
        InstallBridgeButton.Content = state.ObsBridgeRepairNeeded ? "Repair OBS bridge" : state.ObsBridgeInstalled ? "Reinstall OBS bridge" : "Install OBS bridge";
        // Install is enabled only when a bridge package is available; the label above prefers
        // repair over reinstall.
        InstallBridgeButton.IsEnabled = state.ObsBridgePackageAvailable;
        RemoveBridgeButton.IsEnabled = state.ObsBridgeInstalled;
        OverviewUpdateBridgeButton.IsVisible = ConnectionUpdateBridgeButton.IsVisible = state.ObsBridgeUpdateAvailable || state.ObsBridgeRepairNeeded;
        UpdateStatus.Text = state.UpdateAvailable ? $"Version {state.AvailableVersion} is available. {state.UpdateDetail}" : state.UpdateDetail;
        CheckUpdateButton.IsEnabled = !state.UpdateCheckRunning;
        ApplyUpdateButton.IsVisible = state.UpdateAvailable;
        BenchmarkStatus.Text = state.BenchmarkDetail;
        // The benchmark, the path test and the stream test exclude each other: each start button
        // is disabled while another of them runs.
        StartBenchmarkButton.IsEnabled = !state.BenchmarkRunning && !state.TestRunning && !state.StreamTestRunning;
        StopBenchmarkButton.IsEnabled = state.BenchmarkRunning;
        StreamTestStatus.Text = state.StreamTestDetail + (state.StreamTestObsRestartRequired ? " Restart OBS to finish restoring its streaming service." : "");
        // Congestion is a fraction shown as a whole percent, so 0.12 shows as about 12%.
        StreamTestMetrics.Text = state.StreamTestSessionId is null ? "No private stream test is running."
            : $"Session {state.StreamTestSessionId} · {state.StreamTestBitrateKbps:0} kbps · {state.StreamTestDroppedFrames} of {state.StreamTestTotalFrames} frames dropped · congestion {state.StreamTestCongestion:P0}";
        // A stream test needs OBS connected but neither streaming nor recording.
        StartStreamTestButton.IsEnabled = state.ObsConnected && !state.ObsStreaming && !state.ObsRecording && !state.StreamTestRunning && !state.TestRunning && !state.BenchmarkRunning;
        StopStreamTestButton.IsEnabled = state.StreamTestRunning;
        RepairStreamTestButton.IsVisible = state.StreamTestRecoveryRequired;
        // The test page's button and summary depend on the state as well as on the stages.
        RenderTestStages(_runtime.TestStages);
    }

    private void RenderSettings(CompanionSettings settings)
    {
        // Filling the toggles must not save them back through their change handlers.
        _renderingSettings = true;
        AutoStartToggle.IsChecked = settings.AutoStartWithWindows;
        StartWithObsToggle.IsChecked = settings.StartWithObs;
        TranscriptionEnabledToggle.IsChecked = settings.TranscriptionEnabled;
        AdvancedToggle.IsChecked = settings.AdvancedMode;
        _renderingSettings = false;
    }

    /// <summary>
    /// Runs a window action with its button disabled; a failure is shown above the pages and
    /// logged instead of escaping into the UI thread.
    /// </summary>
    private async Task RunUiActionAsync(Func<Task> action, Button button)
    {
        button.IsEnabled = false;
        // The previous message is cleared, so any text shown belongs to the latest action.
        ActionFeedback.Text = "";
        try
        {
            await action();
        }
        catch (Exception error)
        {
            ActionFeedback.Text = error.Message;
            _runtime.Log("ui_action_failed", error.Message);
        }
        finally
        {
            // The button is re-enabled whatever the outcome.
            button.IsEnabled = true;
        }
    }

    private async Task ChoosePairingPackageAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the pairing package from Prisalin",
            FileTypeFilter = [new FilePickerFileType("Pairing package") { Patterns = ["*.json"] }, FilePickerFileTypes.All],
        });
        // A cancelled picker returns no files and a file without a local path is skipped; nothing
        // is paired in either case.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            await RunUiActionAsync(() => _runtime.PairAsync(path), PairButton);
        }
    }

    private async Task ForgetDeviceAsync()
    {
        // Forget runs only when the dialog returns true.
        if (await new DecisionWindow("Forget this device?", "The stored credential is removed and the companion disconnects from Prisalin. Pair again to reconnect.", "Forget device").ShowDialog<bool>(this))
        {
            await RunUiActionAsync(() => _runtime.ForgetDeviceAsync(), ForgetButton);
        }
    }

    /// <summary>
    /// IsChecked == true treats both unchecked and indeterminate as off.
    /// </summary>
    private Task SaveSettingsAsync() => RunUiActionAsync(() => _settings.SaveAsync(_settings.Current with
    {
        AutoStartWithWindows = AutoStartToggle.IsChecked == true,
        StartWithObs = StartWithObsToggle.IsChecked == true,
        TranscriptionEnabled = TranscriptionEnabledToggle.IsChecked == true,
        AdvancedMode = AdvancedToggle.IsChecked == true,
    }), SaveSettingsButton);

    private async Task SaveTranscriptionEnabledAsync()
    {
        // Only a user change saves: the value is skipped while toggles are being filled or when it
        // already matches the saved one. SaveSettingsButton is the button disabled during the
        // save.
        if (_renderingSettings || TranscriptionEnabledToggle.IsChecked == _settings.Current.TranscriptionEnabled) return;
        await RunUiActionAsync(() => _settings.SaveAsync(_settings.Current with { TranscriptionEnabled = TranscriptionEnabledToggle.IsChecked == true }), SaveSettingsButton);
    }

    /// <summary>Applying quits the companion, so it asks first when OBS work is active.</summary>
    private async Task ApplyUpdateAsync()
    {
        if (await ConfirmQuitAsync())
        {
            await RunUiActionAsync(() => _runtime.ApplyUpdateAsync(), ApplyUpdateButton);
        }
    }

    private Task InstallBridgeAsync(Button button) => RunUiActionAsync(() => _runtime.InstallBridgeAsync(), button);

    private Task RemoveBridgeAsync() => RunUiActionAsync(() => _runtime.RemoveBridgeAsync(), RemoveBridgeButton);

    /// <summary>
    /// Reads the Song Overlay form back. A save that is not forced, as before connecting Spotify,
    /// is skipped when the client id the connection needs is already saved.
    /// </summary>
    private async Task SaveSongOverlayAsync(bool force)
    {
        var current = _songOverlay.Settings;
        var clientId = SongOverlaySpotifyClientIdBox.Text?.Trim() ?? "";
        // Example: a non-forced save whose box holds " abc ", trimmed to "abc", returns when "abc"
        // is already saved; any other id saves the whole form.
        if (!force && clientId == current.SpotifyClientId) return;
        // Source keys compare ordinally; an empty number box keeps the saved value, and
        // decimal.ToInt32 drops the fraction, so 2.9 becomes 2. The stored refresh token is
        // carried over, as the form has no field for it.
        var settings = new SongOverlaySettings
        {
            Enabled = SongOverlayEnabledToggle.IsChecked == true,
            EnabledSources = _songOverlaySourceChecks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToHashSet(StringComparer.Ordinal),
            HeartbeatSeconds = decimal.ToInt32(SongOverlayHeartbeatBox.Value ?? current.HeartbeatSeconds),
            SeekThresholdMilliseconds = decimal.ToInt32(SongOverlaySeekBox.Value ?? current.SeekThresholdMilliseconds),
            SendCoverArt = SongOverlayCoverToggle.IsChecked == true,
            UseSearchLinkFallback = SongOverlaySearchLinkToggle.IsChecked == true,
            SpotifyClientId = clientId,
            ProtectedSpotifyRefreshToken = current.ProtectedSpotifyRefreshToken,
        };
        await RunSongOverlayActionAsync(() => _songOverlay.SaveSettingsAsync(settings), SaveSongOverlayButton);
        _songOverlaySourcesDirty = false;
    }

    private async Task RunSongOverlayActionAsync(Func<Task> action, Button button)
    {
        await RunUiActionAsync(action, button);
        // Runs after the action even when it failed, since RunUiActionAsync does not rethrow, so
        // the form shows the settings the overlay now holds.
        RenderSongOverlay();
    }

    /// <summary>Fills the overlay pickers once; RenderPrisalinOverlay then selects values in them.</summary>
    private void PreparePrisalinOverlayControls()
    {
        PrisalinOverlayVisibilityPicker.ItemsSource = Choices<OverlayVisibilityMode>();
        PrisalinOverlayLayoutPicker.ItemsSource = Choices<OverlayLayoutMode>();
        PrisalinOverlayAnchorPicker.ItemsSource = Choices<OverlayAnchor>();
        PrisalinOverlayDirectionPicker.ItemsSource = Choices<OverlayNewestDirection>();
        PrisalinOverlayHorizontalAlignPicker.ItemsSource = Choices<OverlayHorizontalAlignment>();
        PrisalinOverlayVerticalAlignPicker.ItemsSource = Choices<OverlayVerticalAlignment>();
        PrisalinOverlayEntryPicker.ItemsSource = Choices<OverlayAnimation>();
        // Entry and exit share the same animation choices.
        PrisalinOverlayExitPicker.ItemsSource = Choices<OverlayAnimation>();
        // Inter is added to the system fonts, then duplicates are dropped and the list is sorted.
        PrisalinOverlayFontBox.ItemsSource = FontManager.Current.SystemFonts.Select(font => font.Name).Append("Inter").Distinct().Order().ToList();
        PrisalinOverlayEasingPicker.ItemsSource = new[] { "linear", "ease-in", "ease-out", "ease-in-out" };
    }

    /// <summary>Each enum value with its name split into words, so TopLeft reads "Top Left".</summary>
    private static List<OverlayChoice<T>> Choices<T>() where T : struct, Enum =>
        Enum.GetValues<T>().Select(value => new OverlayChoice<T>(value, Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " "))).ToList();
}

/*
 * Tests the companion app's window, settings store and tray state. The assembly attribute points
 * Avalonia's headless test runner at this class, so each [AvaloniaFact] runs on a UI thread with
 * no display, while the plain [Fact] and [Theory] tests run without one. OpenWindow builds a
 * runtime, a settings store, the song overlay and the Prisalin overlay over a fresh temporary
 * folder, then shows the main window. The state tests fix the order in which the summary and the
 * quit warning choose among conditions that hold at the same time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.App;
using Prisalin.Companion.Overlay;
using Prisalin.Companion.SongOverlay;

[assembly: AvaloniaTestApplication(typeof(Prisalin.Companion.Tests.AppTests))]

namespace Prisalin.Companion.Tests;

public sealed class AppTests
{
    /// <summary>
    /// The headless runner calls this static method on the type named in the assembly attribute to
    /// start App.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static CompanionPaths TempPaths()
    {
        // Every call makes a new temporary folder, so no test reads another test's settings or
        // logs.
        var root = Directory.CreateTempSubdirectory().FullName;
        return new CompanionPaths(root, Path.Combine(root, "settings.json"), Path.Combine(root, "logs"), Path.Combine(root, "obs-bridge"), Path.Combine(root, "updates"));
    }

    private static (MainWindow, PrisalinOverlayRuntime) OpenWindow()
    {
        var paths = TempPaths();
        var settings = new CompanionSettingsStore(paths.SettingsPath);
        var runtime = new CompanionRuntime(paths, settings);
        var songOverlay = new SongOverlayRuntime(Path.Combine(paths.Root, "song"), paths.LogsDirectory, runtime.CreatePluginTransport("now_playing"));
        var overlay = new PrisalinOverlayRuntime(Path.Combine(paths.Root, "overlay"), runtime.CreatePluginTransport("prisalin_overlay"));
        // Three plugin contributions are passed, and the first test counts three navigation
        // buttons from them.
        var window = new MainWindow(runtime, settings, songOverlay, overlay, new ICompanionPluginContribution[] { new TranscriptionPluginContribution(runtime), overlay, songOverlay });
        window.Show();
        return (window, overlay);
    }

    [AvaloniaFact]
    public void MainWindow_ShowsEachPageAlone()
    {
        var (window, _) = OpenWindow();

        foreach (var page in Enum.GetValues<CompanionPage>())
        {
            window.ShowPage(page);
            // Each page's panel is found by the enum name plus "Page". For example, value X looks
            // up "XPage", so exactly the page just shown must be visible.
            var visible = Enum.GetValues<CompanionPage>().Where(other => window.FindControl<Control>(other + "Page")!.IsVisible);
            Assert.Equal([page], visible);
        }
        // The transcription plugin's two pages nest under one group; the one-page plugins get a button each.
        Assert.Equal(3, window.FindControl<StackPanel>("PluginNavigation")!.Children.Count);
    }

    [AvaloniaFact]
    public async Task OverlayLayout_OffersTheContainersItUses()
    {
        var (window, overlay) = OpenWindow();
        await overlay.InitializeAsync();
        // Runs the UI-thread work queued by InitializeAsync so the layout picker is filled before
        // the test reads it.
        Dispatcher.UIThread.RunJobs();
        var layouts = window.FindControl<ComboBox>("PrisalinOverlayLayoutPicker")!;
        (bool, bool, bool) Offered() => (window.FindControl<ComboBoxItem>("PrisalinOverlayUnifiedContainerOption")!.IsVisible, window.FindControl<ComboBoxItem>("PrisalinOverlayChatContainerOption")!.IsVisible, window.FindControl<ComboBoxItem>("PrisalinOverlayEventContainerOption")!.IsVisible);
        // SeparateEvents shows only the chat and event container options. UnifiedVertical shows
        // only the unified one.
        layouts.SelectedItem = layouts.Items.OfType<OverlayChoice<OverlayLayoutMode>>().Single(choice => choice.Value == OverlayLayoutMode.SeparateEvents);
        Assert.Equal((false, true, true), Offered());
        layouts.SelectedItem = layouts.Items.OfType<OverlayChoice<OverlayLayoutMode>>().Single(choice => choice.Value == OverlayLayoutMode.UnifiedVertical);
        Assert.Equal((true, false, false), Offered());
        await overlay.DisposeAsync();
    }

    [Fact]
    public async Task SettingsStore_SavesLoadsAndFallsBackToDefaults()
    {
        var path = TempPaths().SettingsPath;
        var store = new CompanionSettingsStore(path);
        var changes = new List<CompanionSettings>();
        store.Changed += changes.Add;
        // Saving raises Changed once. A second store loading the same file must match the saved
        // settings.
        await store.SaveAsync(new CompanionSettings(TranscriptionEnabled: false, PrimarySourceUuid: "mic"));

        var loaded = new CompanionSettingsStore(path);
        await loaded.LoadAsync();
        Assert.Equal(store.Current, loaded.Current);
        Assert.Equal("mic", Assert.Single(changes).PrimarySourceUuid);

        // A corrupt file loads as default settings and raises Changed again. The count is 2: one
        // from the save and one from this load, because the first load happened before the handler
        // was added.
        await File.WriteAllTextAsync(path, "{ not json");
        loaded.Changed += changes.Add;
        await loaded.LoadAsync();
        Assert.Equal(new CompanionSettings(), loaded.Current);
        Assert.Equal(2, changes.Count);
    }

    [Theory]
    [InlineData(TrayHealth.Ready, false, false, false, "Ready")]
    [InlineData(TrayHealth.Degraded, false, true, true, "Setup required")]
    [InlineData(TrayHealth.Degraded, true, false, true, "Prisalin offline")]
    [InlineData(TrayHealth.Degraded, true, true, false, "OBS update required")]
    [InlineData(TrayHealth.Degraded, true, true, true, "OBS setup required")]
    public void State_SummaryFollowsHealthThenPairingConnectionAndBridge(TrayHealth health, bool paired, bool connected, bool bridgeCurrent, string summary) =>
        Assert.Equal(summary, new CompanionState(Paired: paired, Connected: connected, Health: health, ObsBridgeUpdateAvailable: !bridgeCurrent).Summary);

    [Fact]
    public void State_QuitWarningTakesTheHighestPriority()
    {
        // A running test alone asks for no confirmation. In each later line the added condition's
        // warning wins: streaming over recording, then a transcription benchmark over streaming,
        // then stream-test recovery over the benchmark.
        Assert.False(new CompanionState(TestRunning: true).RequiresQuitConfirmation);
        Assert.StartsWith("OBS is recording", new CompanionState(ObsRecording: true).QuitWarning);
        Assert.StartsWith("OBS is streaming", new CompanionState(ObsRecording: true, ObsStreaming: true).QuitWarning);
        Assert.StartsWith("A transcription", new CompanionState(ObsStreaming: true, BenchmarkRunning: true).QuitWarning);
        Assert.StartsWith("A private stream test", new CompanionState(BenchmarkRunning: true, StreamTestRecoveryRequired: true).QuitWarning);
    }
}

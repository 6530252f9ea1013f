/*
 * Main companion window: it takes the runtime, settings store, song overlay runtime, overlay
 * runtime and plugin contributions, builds the sidebar navigation, and wires every button and
 * picker to its action. Navigation buttons carry a page name in their Tag; OnNavigate parses it
 * into a CompanionPage, and ShowPage shows the matching page, marks its button and expands its
 * plugin group. Service events can be raised off the UI thread, so each subscription posts its
 * re-render through Dispatcher.UIThread. The constructor order matters: fields are set first, then
 * controls are created, navigation is built and actions are wired, then the window is rendered
 * once before the event subscriptions start.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Overlay;
using Prisalin.Companion.SongOverlay;

namespace Prisalin.Companion.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the default services with CreateDefaultServices and passes the resulting tuple on to
    /// the tuple-unpacking constructor.
    /// </summary>
    public MainWindow()
        : this(CreateDefaultServices())
    {
    }

    /// <summary>
    /// A constructor initializer cannot declare locals, so this overload takes the whole tuple and
    /// spreads its five items into the public constructor.
    /// </summary>
    private MainWindow(
        (
            CompanionRuntime Runtime,
            CompanionSettingsStore Settings,
            SongOverlayRuntime SongOverlay,
            PrisalinOverlayRuntime PrisalinOverlay,
            IReadOnlyList<ICompanionPluginContribution> Plugins
        ) services)
        : this(
            services.Runtime,
            services.Settings,
            services.SongOverlay,
            services.PrisalinOverlay,
            services.Plugins)
    {
    }

    /// <summary>
    /// Maps each page to its sidebar button so ShowPage can toggle the "selected" class; it holds
    /// both plugin buttons and the fixed built-in buttons.
    /// </summary>
    private readonly Dictionary<CompanionPage, Button> _navigationButtons = new();
    /// <summary>
    /// Only holds pages that live inside a nested plugin group, so ShowPage can expand the group
    /// holding the page it shows.
    /// </summary>
    private readonly Dictionary<CompanionPage, PluginNavigationGroup> _pluginNavigationGroups = new();
    private readonly Dictionary<string, CheckBox> _overlaySourceChecks = new();
    private readonly Dictionary<string, CheckBox> _overlayEventChecks = new();
    private readonly Dictionary<string, CheckBox> _songOverlaySourceChecks = new();

    /// <summary>
    /// Name of the overlay container whose settings the form is editing; the container picker saves
    /// the draft for this name before replacing it.
    /// </summary>
    private string _editingOverlayContainer = "unified";

    /// <summary>
    /// Plugins are ordered by Descriptor.Order and then by name, ignoring case, so the sidebar
    /// order stays stable across runs.
    /// </summary>
    private void BuildPluginNavigation()
    {
        // Clearing first lets the sidebar be rebuilt without stacking duplicate buttons.
        PluginNavigation.Children.Clear();
        foreach (var plugin in _plugins.OrderBy(item => item.Descriptor.Order).ThenBy(item => item.Descriptor.Name, StringComparer.OrdinalIgnoreCase))
        {
            var pages = new List<(CompanionPluginPage Page, CompanionPage Target)>();
            foreach (var page in plugin.Pages.OrderBy(item => item.Order))
            {
                // Pages whose Key is not a CompanionPage name are dropped, and a plugin left with
                // no pages gets no sidebar entry.
                if (Enum.TryParse<CompanionPage>(page.Key, out var target))
                {
                    pages.Add((page, target));
                }
            }

            if (pages.Count == 0)
            {
                continue;
            }

            // Without nested navigation, only the first page gets a button, labelled with the
            // plugin name; any further pages of that plugin get no button.
            if (!CompanionPluginNavigation.UsesNestedNavigation(pages.Select(item => item.Page).ToList()))
            {
                var (page, target) = pages[0];
                var button = new Button
                {
                    Content = plugin.Descriptor.Name,
                    Tag = page.Key,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                button.Classes.Add("nav");
                button.Click += OnNavigate;
                PluginNavigation.Children.Add(button);
                // If two plugins target the same page, the later one in the sort order overwrites
                // the earlier entry here.
                _navigationButtons[target] = button;
                continue;
            }

            // Child buttons start hidden, so every group begins collapsed until it is clicked or
            // one of its pages is shown.
            var children = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(8, 1, 0, 6),
                IsVisible = false
            };
            var arrow = new TextBlock
            {
                Text = "›",
                FontSize = 17,
                Foreground = new SolidColorBrush(Color.Parse("#5A6872")),
                VerticalAlignment = VerticalAlignment.Center
            };
            var header = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
                Children =
                {
                    new TextBlock { Text = plugin.Descriptor.Name, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            Grid.SetColumn(arrow, 1);
            header.Children.Add(arrow);

            var parent = new Button
            {
                Content = header,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            parent.Classes.Add("nav");
            parent.Classes.Add("navRoot");
            // The group header has no Tag and no OnNavigate handler; a click only toggles its
            // children and the arrow.
            parent.Click += (_, _) => SetPluginNavigationExpanded(children, arrow, !children.IsVisible);

            foreach (var (page, target) in pages)
            {
                var button = new Button
                {
                    Content = page.Label,
                    Tag = page.Key,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                button.Classes.Add("nav");
                button.Click += OnNavigate;
                children.Children.Add(button);
                _navigationButtons[target] = button;
                // Every child page points to the same group, so showing any one of them expands
                // the shared panel.
                _pluginNavigationGroups[target] = new PluginNavigationGroup(children, arrow);
            }

            var group = new StackPanel { Spacing = 1 };
            group.Children.Add(parent);
            group.Children.Add(children);
            PluginNavigation.Children.Add(group);
        }

        // The built-in buttons are registered after the plugins, so they win if a plugin page key
        // names one of these pages.
        _navigationButtons[CompanionPage.Overview] = OverviewNav;
        _navigationButtons[CompanionPage.StreamTesting] = StreamTestingNav;
        _navigationButtons[CompanionPage.Connection] = ConnectionNav;
        _navigationButtons[CompanionPage.Logs] = LogsNav;
        _navigationButtons[CompanionPage.Settings] = SettingsNav;
    }

    public MainWindow(
        CompanionRuntime runtime,
        CompanionSettingsStore settings,
        SongOverlayRuntime songOverlay,
        PrisalinOverlayRuntime prisalinOverlay,
        IReadOnlyList<ICompanionPluginContribution> plugins)
    {
        _runtime = runtime;
        _settings = settings;
        _songOverlay = songOverlay;
        _prisalinOverlay = prisalinOverlay;
        _plugins = plugins;
        // Named controls only exist after InitializeComponent, so the hotkey bindings and every
        // step below must come after it.
        InitializeComponent();
        _visibilityHotkeyCapture = new HotkeyCaptureBinding(PrisalinOverlayVisibilityHotkeyBox);
        _previewHotkeyCapture = new HotkeyCaptureBinding(PrisalinOverlayPreviewHotkeyBox);
        // Navigation is built before WireActions; plugin buttons get OnNavigate here, while
        // WireActions attaches it to the built-in buttons.
        BuildPluginNavigation();
        WireActions();
        RenderState(runtime.State);
        RenderSettings(settings.Current);
        RenderTestStages(runtime.TestStages);
        RenderBenchmark(runtime.Benchmark);
        RenderSongOverlay();
        PreparePrisalinOverlayControls();
        RenderPrisalinOverlay(force: true);
        Closing += OnClosing;
        // A state change also re-renders the song overlay, which reads from the same runtime
        // state.
        runtime.StateChanged += state => Dispatcher.UIThread.Post(() =>
        {
            RenderState(state);
            RenderSongOverlay();
        });
        runtime.TestStagesChanged += stages => Dispatcher.UIThread.Post(() => RenderTestStages(stages));
        runtime.ObsSourcesChanged += sources => Dispatcher.UIThread.Post(() => RenderSources(sources));
        runtime.BenchmarkChanged += benchmark => Dispatcher.UIThread.Post(() => RenderBenchmark(benchmark));
        runtime.VoiceLevelChanged += level => Dispatcher.UIThread.Post(() => RenderVoiceLevel(level));
        // Only simulated captions are shown; live captions raised here are ignored by the window.
        runtime.CaptionReceived += (text, simulated) => Dispatcher.UIThread.Post(() =>
        {
            if (simulated)
            {
                SimulatedCaption.Text = text;
            }
        });
        runtime.LogAdded += line => Dispatcher.UIThread.Post(() => AddLog(line));
        // After a settings change the state is re-rendered from runtime.State at that moment, not
        // from a captured copy.
        settings.Changed += value => Dispatcher.UIThread.Post(() =>
        {
            RenderSettings(value);
            RenderState(runtime.State);
        });
        songOverlay.Changed += () => Dispatcher.UIThread.Post(RenderSongOverlay);
        prisalinOverlay.Changed += () => Dispatcher.UIThread.Post(() => RenderPrisalinOverlay(force: true));
    }

    private void WireActions()
    {
        OverviewNav.Click += OnNavigate;
        StreamTestingNav.Click += OnNavigate;
        // Every button in TechnicalNavigation gets OnNavigate, so each one needs a Tag naming a
        // CompanionPage.
        foreach (var button in TechnicalNavigation.Children.OfType<Button>())
        {
            button.Click += OnNavigate;
        }

        NextActionButton.Click += OnNextAction;
        PairButton.Click += async (_, _) => await ChoosePairingPackageAsync();
        ReconnectButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.RetryConnectionAsync(),
            ReconnectButton);
        OpenWebButton.Click += (_, _) =>
        {
            _runtime.OpenPrisalinWebUi();
        };
        OpenLogsButton.Click += (_, _) => _runtime.OpenLogsDirectory();
        RunTestButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.RunTestAsync(),
            RunTestButton);
        StartStreamTestButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.StartStreamTestAsync(),
            StartStreamTestButton);
        StopStreamTestButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.StopStreamTestAsync("requested"),
            StopStreamTestButton);
        OpenStreamTestWebButton.Click += (_, _) => _runtime.OpenStreamTestingWebUi();
        RepairStreamTestButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.RepairStreamTestRecoveryAsync(),
            RepairStreamTestButton);
        StartBenchmarkButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.StartBenchmarkAsync(),
            StartBenchmarkButton);
        StopBenchmarkButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.StopBenchmarkAsync("benchmark_complete"),
            StopBenchmarkButton);
        ForgetButton.Click += async (_, _) => await ForgetDeviceAsync();
        SaveSettingsButton.Click += async (_, _) => await SaveSettingsAsync();
        CheckUpdateButton.Click += async (_, _) => await RunUiActionAsync(
            () => _runtime.CheckForUpdatesAsync(),
            CheckUpdateButton);
        ApplyUpdateButton.Click += async (_, _) => await ApplyUpdateAsync();
        InstallBridgeButton.Click += async (_, _) => await InstallBridgeAsync(InstallBridgeButton);
        OverviewUpdateBridgeButton.Click += async (_, _) => await InstallBridgeAsync(OverviewUpdateBridgeButton);
        ConnectionUpdateBridgeButton.Click += async (_, _) => await InstallBridgeAsync(ConnectionUpdateBridgeButton);
        RemoveBridgeButton.Click += async (_, _) => await RemoveBridgeAsync();
        // The panel shows only when IsChecked is exactly true; an indeterminate (null) toggle
        // hides it.
        AdvancedToggle.IsCheckedChanged += (_, _) => AdvancedPanel.IsVisible = AdvancedToggle.IsChecked == true;
        TranscriptionEnabledToggle.IsCheckedChanged += async (_, _) => await SaveTranscriptionEnabledAsync();
        SaveSongOverlayButton.Click += async (_, _) => await SaveSongOverlayAsync(force: true);
        SavePrisalinOverlayButton.Click += async (_, _) => await SavePrisalinOverlayAsync();
        PrisalinOverlayEditButton.Click += (_, _) => TogglePrisalinOverlayEditMode();
        PrisalinOverlayPreviewButton.Click += (_, _) =>
        {
            _prisalinOverlay.TogglePreview();
            RenderPrisalinOverlay(force: true);
        };
        PrisalinOverlayVisibilityButton.Click += (_, _) =>
        {
            _prisalinOverlay.ToggleVisibilityOverride();
            RenderPrisalinOverlay(force: true);
        };
        // Selection changes made while the overlay is being rendered are ignored. The old
        // container's edits are saved before _editingOverlayContainer changes, or they would be
        // filed under the newly chosen container.
        PrisalinOverlayContainerPicker.SelectionChanged += (_, _) =>
        {
            if (_renderingPrisalinOverlay)
            {
                return;
            }
            SaveEditingContainerDraft();
            _editingOverlayContainer = SelectedPrisalinOverlayContainer();
            RenderPrisalinOverlay(force: false);
        };
        // The form is captured into the draft before re-rendering, so a layout change keeps
        // unsaved edits; nothing happens while no draft exists.
        PrisalinOverlayLayoutPicker.SelectionChanged += (_, _) =>
        {
            if (_renderingPrisalinOverlay || _prisalinOverlayDraft is null)
            {
                return;
            }
            CapturePrisalinOverlayForm(_prisalinOverlayDraft);
            RenderPrisalinOverlay(force: false);
        };
        PrisalinOverlayAnchorPicker.SelectionChanged += (_, _) =>
        {
            if (_renderingPrisalinOverlay)
            {
                return;
            }
            UpdatePrisalinOverlayPaddingAvailability();
        };
        SendSongOverlayStateButton.Click += async (_, _) => await RunSongOverlayActionAsync(
            () => _songOverlay.SendSnapshotAsync(),
            SendSongOverlayStateButton);
        // Song overlay settings are saved, with force false, before connecting, so the connection
        // uses what is in the form.
        ConnectSongOverlaySpotifyButton.Click += async (_, _) =>
        {
            await SaveSongOverlayAsync(force: false);
            await RunSongOverlayActionAsync(
                () => _songOverlay.ConnectSpotifyAsync(),
                ConnectSongOverlaySpotifyButton);
        };
        DisconnectSongOverlaySpotifyButton.Click += (_, _) =>
        {
            _songOverlay.DisconnectSpotify();
            RenderSongOverlay();
        };
        // Selections made while the source list is being rendered, or items that are not
        // ObsSource, are not sent to the runtime.
        SourcePicker.SelectionChanged += async (_, _) =>
        {
            if (!_renderingSources && SourcePicker.SelectedItem is ObsSource source)
            {
                await _runtime.SelectSourceAsync(source);
            }
        };
    }

    /// <summary>
    /// Senders whose Tag is missing, not a string or not a CompanionPage name are ignored without
    /// error.
    /// </summary>
    private void OnNavigate(object? sender, RoutedEventArgs args)
    {
        if (sender is Button button &&
            button.Tag is string key &&
            Enum.TryParse<CompanionPage>(key, out var page))
        {
            ShowPage(page);
        }
    }

    public void ShowPage(CompanionPage page)
    {
        // Leaving the overlay page while edit mode is active ends the edit, so the overlay does
        // not stay in edit mode out of sight.
        if (page != CompanionPage.PrisalinOverlay && _prisalinOverlay.EditModeActive)
        {
            _prisalinOverlay.EndEdit();
            RenderPrisalinOverlay(force: false);
        }

        // A page missing from this map, such as another plugin page, leaves every listed page
        // hidden when shown.
        var pages = new Dictionary<CompanionPage, Control>
        {
            [CompanionPage.Overview] = OverviewPage,
            [CompanionPage.StreamTesting] = StreamTestingPage,
            [CompanionPage.Transcription] = TranscriptionPage,
            [CompanionPage.Test] = TestPage,
            [CompanionPage.SongOverlay] = SongOverlayPage,
            [CompanionPage.PrisalinOverlay] = PrisalinOverlayPage,
            [CompanionPage.Connection] = ConnectionPage,
            [CompanionPage.Logs] = LogsPage,
            [CompanionPage.Settings] = SettingsPage
        };
        foreach (var pair in pages)
        {
            pair.Value.IsVisible = pair.Key == page;
        }

        foreach (var pair in _navigationButtons)
        {
            // Classes.Set adds "selected" to the shown page's button and removes it from all
            // others.
            pair.Value.Classes.Set("selected", pair.Key == page);
        }

        // Only the target group is expanded; other open groups stay as they are.
        if (_pluginNavigationGroups.TryGetValue(page, out var group))
        {
            SetPluginNavigationExpanded(group.Children, group.Arrow, true);
        }
    }

    /// <summary>
    /// The arrow points down when the group is open and right when it is closed.
    /// </summary>
    private static void SetPluginNavigationExpanded(StackPanel children, TextBlock arrow, bool expanded)
    {
        children.IsVisible = expanded;
        arrow.Text = expanded ? "⌄" : "›";
    }

    /// <summary>
    /// Async void because it is an event handler. It runs the first step still missing: pairing,
    /// then connection, then bridge install or update, and finally the Test page. For example, with
    /// the device paired and connected and the bridge installed but an update available, it opens
    /// the Connection page.
    /// </summary>
    private async void OnNextAction(object? sender, RoutedEventArgs args)
    {
        if (!_runtime.State.Paired)
        {
            await ChoosePairingPackageAsync();
        }
        else if (!_runtime.State.Connected)
        {
            await RunUiActionAsync(() => _runtime.RetryConnectionAsync(), NextActionButton);
        }
        else if (_runtime.State.ObsBridgeUpdateAvailable || !_runtime.State.ObsBridgeInstalled)
        {
            ShowPage(CompanionPage.Connection);
        }
        else
        {
            ShowPage(CompanionPage.Test);
        }
    }
}

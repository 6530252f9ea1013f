/*
 * Wires up the desktop app at startup: it builds the companion runtime, the two overlay runtimes
 * and the plugin list, then creates the main window and a tray menu generated from each plugin's
 * descriptor, pages and actions. The window and tray appear before any runtime initialization,
 * which continues in the background. Runtime state changes can arrive from any thread, so they are
 * merged into one pending state and drawn on the UI thread, writing only tray properties whose
 * value changed. The update-restart and Quit paths tear down in the same order: allow window exit,
 * dispose tray, overlays, runtime, then shut down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Prisalin.Companion.SongOverlay;
using Prisalin.Companion.Overlay;
using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.App;

public partial class App : Application
{
    private TrayIcon? _trayIcon;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Starts empty rather than null so the field is usable before desktop setup assigns the real
    /// list.
    /// </summary>
    private IReadOnlyList<ICompanionPluginContribution> _plugins = Array.Empty<ICompanionPluginContribution>();
    private SongOverlayRuntime? _songOverlay;
    private PrisalinOverlayRuntime? _prisalinOverlay;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing the window does not end the process; only the
            // desktop.Shutdown calls in the restart and Quit handlers do.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var paths = CompanionPaths.ForCurrentUser();
            var settings = new CompanionSettingsStore(paths.SettingsPath);
            var runtime = new CompanionRuntime(paths, settings);
            // Each overlay gets its own folder under the plugins root and a transport created
            // under the same key as that folder.
            _songOverlay = new SongOverlayRuntime(
                Path.Combine(paths.Root, "plugins", "now_playing"),
                paths.LogsDirectory,
                runtime.CreatePluginTransport("now_playing"));
            _prisalinOverlay = new PrisalinOverlayRuntime(
                Path.Combine(paths.Root, "plugins", "prisalin_overlay"),
                runtime.CreatePluginTransport("prisalin_overlay"));
            // The overlay runtimes double as plugin contributions; the array order does not set
            // tray order, because ConfigureTray sorts by descriptor.
            _plugins = new ICompanionPluginContribution[]
            {
                new TranscriptionPluginContribution(runtime),
                _prisalinOverlay,
                _songOverlay
            };
            _mainWindow = new MainWindow(runtime, settings, _songOverlay, _prisalinOverlay, _plugins);
            // The lifetime shows its MainWindow at start, so a background launch leaves it unset.
            if (!Program.LaunchInBackground)
                desktop.MainWindow = _mainWindow;
            ConfigureTray(desktop, runtime, _plugins);
            // Same teardown as Quit but with no confirmation; the window must allow exit before
            // shutdown so its close is not blocked.
            runtime.UpdateRestartRequested += async () =>
            {
                _mainWindow.AllowExit();
                _trayIcon?.Dispose();
                if (_songOverlay is not null)
                    await _songOverlay.DisposeAsync();
                if (_prisalinOverlay is not null)
                    await _prisalinOverlay.DisposeAsync();
                await runtime.DisposeAsync();
                desktop.Shutdown();
            };
            // Posted to the UI thread so the window is never touched from the thread that raises
            // the event.
            Program.InstanceCoordinator.ActivationRequested += () => Dispatcher.UIThread.Post(ShowMainWindow);
            if (!Program.LaunchInBackground)
            {
                _mainWindow.Show();
            }

            // Runs in the background so the window and tray appear at once. The overlays start
            // only after runtime initialization ends, and start even when it failed. An overlay
            // that throws does not stop the other one.
            _ = InitializeRuntimesAsync(runtime, _songOverlay, _prisalinOverlay);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task InitializeRuntimesAsync(
        CompanionRuntime runtime,
        SongOverlayRuntime songOverlay,
        PrisalinOverlayRuntime prisalinOverlay)
    {
        // Each step has its own try so a failure never skips the later ones; only the runtime
        // failure is logged, overlay failures are dropped.
        try { await runtime.InitializeAsync(); } catch (Exception exception) { runtime.Log("runtime_start_failed", $"Prisalin Companion could not finish starting. {exception.Message}"); }
        try { await songOverlay.InitializeAsync(); } catch { }
        try { await prisalinOverlay.InitializeAsync(); } catch { }
    }

    private void ConfigureTray(
        IClassicDesktopStyleApplicationLifetime desktop,
        CompanionRuntime runtime,
        IReadOnlyList<ICompanionPluginContribution> plugins)
    {
        var showItem = new NativeMenuItem("Open Prisalin Companion");
        var webUiItem = new NativeMenuItem("Open Prisalin WebUI");
        showItem.Click += (_, _) => ShowMainWindow();
        webUiItem.Click += (_, _) => runtime.OpenPrisalinWebUi();
        var nativeMenu = new NativeMenu();
        nativeMenu.Items.Add(showItem);
        nativeMenu.Items.Add(webUiItem);
        nativeMenu.Items.Add(new NativeMenuItemSeparator());

        // Disabled item acting as a section label above the per-plugin submenus.
        var pluginRoot = new NativeMenuItem("Plugins") { IsEnabled = false };
        nativeMenu.Items.Add(pluginRoot);
        var pluginViews = new List<PluginTrayView>();
        // Sorted by Order, then by name ignoring case; for example two plugins with Order 10 named
        // "beta" and "Alpha" list Alpha first.
        foreach (var plugin in plugins.OrderBy(item => item.Descriptor.Order)
            .ThenBy(item => item.Descriptor.Name, StringComparer.OrdinalIgnoreCase))
        {

            var pluginMenu = new NativeMenu();
            // Only the lowest-Order page gets an Open item; the separator is added only when
            // action items will follow it.
            var firstPage = plugin.Pages.OrderBy(item => item.Order).FirstOrDefault();
            if (firstPage is not null)
            {
                var openItem = new NativeMenuItem($"Open {plugin.Descriptor.Name}");
                openItem.Click += (_, _) => ShowPluginPage(firstPage.Key);
                pluginMenu.Items.Add(openItem);
                if (plugin.Actions.Count > 0)
                    pluginMenu.Items.Add(new NativeMenuItemSeparator());
            }

            var actionViews = new List<(CompanionPluginAction Action, NativeMenuItem Item)>();
            foreach (var action in plugin.Actions.OrderBy(item => item.Order))
            {
                var item = new NativeMenuItem(action.Label());
                // Exceptions from the action are handled inside RunPluginActionAsync, so this
                // async handler does not rethrow them.
                item.Click += async (_, _) => await RunPluginActionAsync(plugin, action);
                pluginMenu.Items.Add(item);
                actionViews.Add((action, item));
            }

            // A plugin with no pages and no actions gets only its status line, with no leading
            // separator.
            if (pluginMenu.Items.Count > 0)
                pluginMenu.Items.Add(new NativeMenuItemSeparator());
            var status = new NativeMenuItem($"Status: {plugin.Status.Summary}") { IsEnabled = false };
            pluginMenu.Items.Add(status);
            var root = new NativeMenuItem(plugin.Descriptor.Name) { Menu = pluginMenu };
            nativeMenu.Items.Add(root);
            var view = new PluginTrayView(plugin, root, status, actionViews);
            pluginViews.Add(view);
            // The captured view lets each change re-render only this plugin's items, on the UI
            // thread.
            plugin.Changed += () => Dispatcher.UIThread.Post(() => RefreshPluginTray(view));
        }

        nativeMenu.Items.Add(new NativeMenuItemSeparator());
        // Both start disabled; RenderState enables the update item only while an update is
        // available.
        var health = new NativeMenuItem("Health: Starting") { IsEnabled = false };
        var update = new NativeMenuItem("Updates: Checking…") { IsEnabled = false };
        var logs = new NativeMenuItem("Logs & diagnostics");
        var settings = new NativeMenuItem("Settings");
        var quit = new NativeMenuItem("Quit");
        logs.Click += (_, _) => runtime.OpenLogsDirectory();
        settings.Click += (_, _) =>
        {
            ShowMainWindow();
            _mainWindow?.ShowPage(CompanionPage.Settings);
        };
        update.Click += (_, _) =>
        {
            ShowMainWindow();
            _mainWindow?.ShowPage(CompanionPage.Overview);
        };
        quit.Click += async (_, _) =>
        {
            // When the runtime asks for confirmation the window is brought forward before the
            // question is asked.
            if (runtime.State.RequiresQuitConfirmation)
                ShowMainWindow();
            // A missing window or a declined confirmation leaves everything running.
            if (_mainWindow is not null && await _mainWindow.ConfirmQuitAsync())
            {
                _mainWindow.AllowExit();
                _trayIcon?.Dispose();
                if (_songOverlay is not null)
                    await _songOverlay.DisposeAsync();
                if (_prisalinOverlay is not null)
                    await _prisalinOverlay.DisposeAsync();
                await runtime.DisposeAsync();
                desktop.Shutdown();
            }
        };
        nativeMenu.Items.Add(health);
        nativeMenu.Items.Add(update);
        nativeMenu.Items.Add(logs);
        nativeMenu.Items.Add(settings);
        nativeMenu.Items.Add(new NativeMenuItemSeparator());
        nativeMenu.Items.Add(quit);

        _trayIcon = new TrayIcon
        {
            Icon = PrisalinIconFactory.Create(TrayHealth.Ready),
            ToolTipText = "Prisalin Companion — starting",
            IsVisible = true,
            Menu = nativeMenu
        };
        _trayIcon.Clicked += (_, _) => ShowMainWindow();
        // Registers the icon with the application so Avalonia shows it.
        TrayIcon.SetIcons(this, [_trayIcon]);
        // These hold what the tray currently shows so RenderState writes only properties whose
        // value differs; they start equal to the values set above.
        var renderedHealth = TrayHealth.Ready;
        var renderedToolTip = _trayIcon.ToolTipText;
        var renderedHealthHeader = health.Header?.ToString();
        var renderedUpdateHeader = update.Header?.ToString();
        var renderedUpdateEnabled = update.IsEnabled;
        // Guards pendingState and refreshQueued, shared between the StateChanged handler on any
        // thread and FlushState on the UI thread.
        var refreshGate = new object();
        CompanionState? pendingState = null;
        var refreshQueued = false;

        void RenderState(CompanionState state)
        {
            if (_trayIcon is null)
                return;
            if (state.Health != renderedHealth)
            {
                _trayIcon.Icon = PrisalinIconFactory.Create(state.Health);
                renderedHealth = state.Health;
            }
            // An available update replaces the summary in the tooltip.
            var tip = state.UpdateAvailable
                ? $"Prisalin Companion — update {state.AvailableVersion} available"
                : $"Prisalin Companion — {state.Summary}";
            if (!string.Equals(tip, renderedToolTip, StringComparison.Ordinal))
            {
                _trayIcon.ToolTipText = tip;
                renderedToolTip = tip;
            }
            var healthText = $"Health: {state.Summary}";
            if (!string.Equals(healthText, renderedHealthHeader, StringComparison.Ordinal))
            {
                health.Header = healthText;
                renderedHealthHeader = healthText;
            }
            var updateText = state.UpdateAvailable
                ? $"Update available: {state.AvailableVersion}"
                : "Updates: Current";
            if (!string.Equals(updateText, renderedUpdateHeader, StringComparison.Ordinal))
            {
                update.Header = updateText;
                renderedUpdateHeader = updateText;
            }
            if (state.UpdateAvailable != renderedUpdateEnabled)
            {
                update.IsEnabled = state.UpdateAvailable;
                renderedUpdateEnabled = state.UpdateAvailable;
            }
        }

        // Takes the newest pending state, renders it outside the lock, then reposts itself only if
        // another state arrived meanwhile. Trace: A arrives and queues a flush, B arrives before
        // it runs and only overwrites pendingState, so the flush renders B alone; if C arrives
        // during that render, the flush posts once more for C.
        void FlushState()
        {
            CompanionState? state;
            lock (refreshGate)
            {
                state = pendingState;
                pendingState = null;
            }

            if (state is not null)
                RenderState(state);

            lock (refreshGate)
            {
                if (pendingState is null)
                {
                    refreshQueued = false;
                    return;
                }
            }

            // Background priority keeps repeated state renders behind input and layout work.
            Dispatcher.UIThread.Post(FlushState, DispatcherPriority.Background);
        }

        // Only one flush is ever posted at a time; later states just replace the pending one.
        runtime.StateChanged += state =>
        {
            lock (refreshGate)
            {
                pendingState = state;
                if (refreshQueued)
                    return;
                refreshQueued = true;
            }

            Dispatcher.UIThread.Post(FlushState, DispatcherPriority.Background);
        };

        // The build loop did not apply CanExecute, so this first pass sets each action's enabled
        // state and current label.
        foreach (var pluginView in pluginViews)
            RefreshPluginTray(pluginView);
    }

    /// <summary>
    /// A failed action opens the plugin's lowest-Order page; with no pages the failure is silently
    /// dropped.
    /// </summary>
    private async Task RunPluginActionAsync(ICompanionPluginContribution plugin, CompanionPluginAction action)
    {
        try
        {
            await action.Execute(CancellationToken.None);
        }
        catch
        {
            var page = plugin.Pages.OrderBy(item => item.Order).FirstOrDefault();
            if (page is not null)
                ShowPluginPage(page.Key);
        }
    }

    /// <summary>
    /// Ties a plugin to the menu items that RefreshPluginTray rewrites when the plugin changes.
    /// </summary>
    private sealed record PluginTrayView(
        ICompanionPluginContribution Plugin,
        NativeMenuItem Root,
        NativeMenuItem Status,
        IReadOnlyList<(CompanionPluginAction Action, NativeMenuItem Item)> Actions);

    private static void RefreshPluginTray(PluginTrayView view)
    {
        view.Root.Header = view.Plugin.Descriptor.Name;
        view.Status.Header = $"Status: {view.Plugin.Status.Summary}";
        foreach (var (action, item) in view.Actions)
        {
            item.Header = action.Label();
            // A null CanExecute leaves the action always enabled.
            item.IsEnabled = action.CanExecute?.Invoke() ?? true;
        }
    }

    private void ShowPluginPage(string pageKey)
    {
        ShowMainWindow();
        // The key must parse as a CompanionPage value; otherwise the window is shown but its page
        // stays unchanged.
        if (Enum.TryParse<CompanionPage>(pageKey, out var page))
            _mainWindow?.ShowPage(page);
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
            return;
        _mainWindow.Show();
        // Setting Normal restores a minimized window before it is activated.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }
}

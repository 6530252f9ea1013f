/*
 * Keeps the companion's shared state and its link to Prisalin. Pairing stores a credential, and
 * ConnectAsync opens one socket with it under _connectGate. A failed connect or a drop from the
 * current socket schedules a delayed retry, and each new connection starts an update check.
 * Incoming captions go to the window and, unless simulated, to the OBS bridge. Every change to
 * CompanionState passes through UpdateState, which recomputes Health and the path-test verdict
 * from the state and the saved settings before raising StateChanged.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Core;
using Prisalin.Companion.Protocol;
using Prisalin.Companion.Transcription;

namespace Prisalin.Companion.App;

/// <summary>
/// The companion's engine behind the window and tray: state, settings, logs, the Prisalin and OBS
/// links and the tests. Events may be raised on any thread; the UI posts them to its own.
/// </summary>
public sealed partial class CompanionRuntime : IAsyncDisposable
{
    /// <summary>
    /// One test stage per name, in this order; TestStages starts with all six marked NotRun.
    /// </summary>
    private static readonly string[] StageNames = ["Paired", "Prisalin connected", "OBS bridge", "Primary source", "Audio reaching Prisalin", "Caption returned"];
    private static readonly MetricStatistics NoStatistics = new(0, null, null, null, null, null, null, null);
    private readonly CompanionPaths _paths;
    private readonly CompanionSettingsStore _settings;
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// _logGate keeps appends from different threads whole; _stateGate makes each state change read
    /// the latest state, so none is lost.
    /// </summary>
    private readonly object _logGate = new();
    private readonly object _stateGate = new();
    /// <summary>
    /// Lets only one ConnectAsync or ForgetDeviceAsync body run at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly SecureCredentialStore _credentials;
    /// <summary>
    /// Its token is passed to pairing, connecting and downloads, and ConnectAsync returns early
    /// once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The pending delayed retry; ScheduleReconnect replaces it and cancels the one it replaces.
    /// </summary>
    private CancellationTokenSource? _reconnect;
    /// <summary>
    /// Set in ConnectAsync only after the socket has connected, and cleared by DisconnectAsync
    /// before it disposes the socket.
    /// </summary>
    private CompanionSocket? _socket;

    public CompanionRuntime(CompanionPaths paths, CompanionSettingsStore settings)
    {
        _paths = paths;
        _settings = settings;
        _credentials = new SecureCredentialStore(paths.Root);
        // A non-empty PRISALIN_OBS_PLUGIN_DIR replaces BridgeDirectory as the bridge target; an
        // empty or missing one falls back to it.
        _bridgeTarget = Environment.GetEnvironmentVariable("PRISALIN_OBS_PLUGIN_DIR") is { Length: > 0 } target ? target : paths.BridgeDirectory;
        _bridge = new ObsBridgePipe(ObsBridgeIdentity.CurrentUserHash(), OnBridgeMessageAsync, OnBridgeAudioAsync);
        _bridge.ConnectionChanged += OnBridgeConnectionChanged;
        // The source, the transcription switch and a saved pass all feed Health and PathTestValid.
        settings.Changed += value =>
        {
            // Each settings change rewrites the sign-in entry from the new value, even when only
            // another setting changed.
            ApplyAutoStart(value.AutoStartWithWindows);
            UpdateState(state => state);
        };
    }

    /// <summary>
    /// One client shared by every instance, by pairing and by update downloads.
    /// </summary>
    internal static HttpClient Http { get; } = new();
    public static string CompanionVersion { get; } = typeof(CompanionRuntime).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public CompanionState State { get; private set; } = new();
    public IReadOnlyList<TestStage> TestStages { get; private set; } = StageNames.Select(name => new TestStage(name, "Not run yet.", TestStageState.NotRun)).ToArray();
    public BenchmarkSnapshot Benchmark { get; private set; } = new("", "", [], NoStatistics, NoStatistics, null, "idle");

    public event Action<CompanionState>? StateChanged;
    public event Action<IReadOnlyList<TestStage>>? TestStagesChanged;
    public event Action<BenchmarkSnapshot>? BenchmarkChanged;
    public event Action<IReadOnlyList<ObsSource>>? ObsSourcesChanged;
    public event Action<double>? VoiceLevelChanged;
    public event Action<string, bool>? CaptionReceived;
    public event Action<string>? LogAdded;
    public event Action? UpdateRestartRequested;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Settings load first because UpdateState and the recovery check below read
        // _settings.Current.
        await _settings.LoadAsync(cancellationToken);
        Log("companion_started", $"Prisalin Companion {CompanionVersion} started.");
        RefreshBridgeState();
        // A leftover restore file sets StreamTestRecoveryRequired; the saved flag alone only asks
        // for an OBS restart and leaves recovery off.
        if (File.Exists(RestorePath) || _settings.Current.StreamTestObsRestartRequired)
        {
            UpdateState(state => state with
            {
                StreamTestRecoveryRequired = File.Exists(RestorePath),
                StreamTestObsRestartRequired = _settings.Current.StreamTestObsRestartRequired,
                StreamTestDetail = File.Exists(RestorePath) ? "A private stream test did not finish; Repair restores OBS's streaming service." : state.StreamTestDetail,
            });
        }
        _bridge.Start();
        try
        {
            // Read failures of these three kinds leave Credential null, so the companion starts
            // unpaired; other exceptions propagate out of InitializeAsync.
            Credential = _credentials.Load();
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException)
        {
            Log("credential_load_failed", $"The stored credential could not be read; pair again. {exception.Message}");
        }
        if (Credential is not null)
        {
            UpdateState(state => state with { Paired = true, DeviceName = Environment.MachineName, Host = Credential.Host, Detail = "Connecting to Prisalin…" });
            await ConnectAsync();
        }
    }

    public ICompanionPluginTransport CreatePluginTransport(string pluginId) => new CompanionPluginTransport(this, pluginId);

    public void OpenLogsDirectory()
    {
        Directory.CreateDirectory(_paths.LogsDirectory);
        OpenWithShell(_paths.LogsDirectory);
    }

    public void OpenPrisalinWebUi()
    {
        if (Credential is null) Log("webui_unavailable", "Pair Prisalin Companion to open the Prisalin WebUI.");
        else OpenWithShell(Credential.Host);
    }

    public void OpenStreamTestingWebUi()
    {
        if (Credential is null) Log("webui_unavailable", "Pair Prisalin Companion to open stream testing.");
        else OpenWithShell(new Uri(new Uri(Credential.Host), "stream-testing").ToString());
    }

    /// <summary>Exchanges the package for a credential, keeps it and connects with it.</summary>
    public async Task PairAsync(string packagePath)
    {
        Log("pairing_started", $"Pairing with the package {Path.GetFileName(packagePath)}.");
        DeviceCredential credential;
        try
        {
            // Sent with the package: the machine name, an install id kept by the credential store,
            // and the companion version.
            var device = new { name = Environment.MachineName, install_id = _credentials.GetOrCreateInstallId(), companion_version = CompanionVersion };
            credential = await new PairingClient(Http).PairAsync(packagePath, device, _lifetime.Token);
        }
        catch (Exception exception)
        {
            // A failed exchange is logged and rethrown before anything is saved, so the stored
            // credential is left as it was.
            Log("pairing_failed", exception.Message);
            throw;
        }
        // The credential is stored before connecting, so it outlasts a restart even when this
        // first connect fails.
        _credentials.Save(credential);
        Credential = credential;
        Log("paired", $"Paired with Prisalin at {credential.Host}.");
        UpdateState(state => state with { Paired = true, DeviceName = Environment.MachineName, Host = credential.Host, Detail = "Connecting to Prisalin…" });
        await ConnectAsync();
    }

    public async Task ForgetDeviceAsync()
    {
        // The pending retry is cancelled first; a connect already waiting on the gate returns at
        // its credential check once the forget is done.
        _reconnect?.Cancel();
        await _connectGate.WaitAsync();
        try
        {
            await DisconnectAsync();
            _credentials.Remove();
            Credential = null;
        }
        finally
        {
            _connectGate.Release();
        }
        Log("device_forgotten", "The credential was removed; pair again to reconnect.");
        // Detail goes back to the default of a fresh CompanionState.
        UpdateState(state => state with { Paired = false, Connected = false, DeviceName = null, Host = null, LastConnectedAt = null, Detail = new CompanionState().Detail });
    }

    public Task RetryConnectionAsync()
    {
        // Cancelling the pending timer keeps a scheduled retry from opening a second connection
        // right after this one.
        _reconnect?.Cancel();
        return ConnectAsync();
    }

    /// <summary>
    /// Opens a new companion socket with the stored credential. A failure or a later drop leaves
    /// the state offline and tries again after ReconnectDelay.
    /// </summary>
    private async Task ConnectAsync()
    {
        await _connectGate.WaitAsync();
        try
        {
            // Any previous socket is closed first, so this method leaves at most one open.
            await DisconnectAsync();
            // Without a credential, or once shutdown has begun, the method only leaves the old
            // socket closed.
            if (Credential is not { } credential || _lifetime.IsCancellationRequested) return;
            var socket = new CompanionSocket();
            // The handler captures this socket so OnDisconnected can tell its drops from those of
            // a replaced socket.
            socket.Disconnected += exception => OnDisconnected(socket, exception);
            socket.MessageReceived += OnMessageAsync;
            try
            {
                // The bridge version reported prefers the one loaded in OBS, then the installed
                // one, then "none".
                await socket.ConnectAsync(credential, CompanionVersion, State.ObsBridgeLoadedVersion ?? State.ObsBridgeInstalledVersion ?? "none", _obsVersion, _lifetime.Token);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !_lifetime.IsCancellationRequested)
            {
                // Every failure except a cancellation caused by shutdown lands here: the socket is
                // disposed, the state goes offline and a retry is scheduled. A shutdown
                // cancellation propagates instead.
                await socket.DisposeAsync();
                Log("connect_failed", $"Could not reach Prisalin at {credential.Host}: {exception.Message}");
                UpdateState(state => state with { Connected = false, Detail = $"Prisalin is offline ({exception.Message}). Retrying shortly." });
                ScheduleReconnect();
                return;
            }
            // Drops raised before this assignment fail the reference check in OnDisconnected and
            // schedule nothing there.
            _socket = socket;
            await SendObsStateAsync();
            Log("connected", $"Connected to Prisalin at {credential.Host}, session {socket.SessionId}.");
            UpdateState(state => state with { Connected = true, LastConnectedAt = DateTimeOffset.Now, Detail = $"Connected to Prisalin at {credential.Host}." });
            // The check is started without waiting and the gate is released while it runs;
            // CheckForUpdatesAsync rethrows its failures, and this continuation logs them.
            _ = CheckForUpdatesAsync().ContinueWith(check => Log("update_check_failed", check.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private void OnDisconnected(CompanionSocket socket, Exception exception)
    {
        // DisconnectAsync clears _socket before disposing, so a socket closed on purpose, or one
        // already replaced, fails this check and triggers no reconnect.
        if (!ReferenceEquals(socket, _socket)) return;
        Log("disconnected", $"Prisalin connection lost: {exception.Message}");
        UpdateState(state => state with { Connected = false, Detail = "Prisalin connection lost. Reconnecting…" });
        ScheduleReconnect();
    }

    private void ScheduleReconnect()
    {
        var retry = new CancellationTokenSource();
        // Swapping in the new source cancels any earlier pending retry, so only the latest one can
        // fire.
        Interlocked.Exchange(ref _reconnect, retry)?.Cancel();
        // The connect runs only when the delay completes; cancelling retry during the delay stops
        // it.
        _ = Task.Delay(ReconnectDelay, retry.Token).ContinueWith(_ => ConnectAsync(), retry.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    private async Task DisconnectAsync()
    {
        // Taking the socket and clearing the field in one step means two callers cannot both
        // dispose the same socket.
        if (Interlocked.Exchange(ref _socket, null) is { } socket)
        {
            await socket.DisposeAsync();
        }
    }

    private async Task OnMessageAsync(ServerEnvelope envelope)
    {
        // Envelope types other than these two are ignored.
        if (envelope.Type == "benchmark_word") OnBenchmarkWord(envelope.Payload);
        if (envelope.Type == "caption")
        {
            Interlocked.Increment(ref _captionsReceived);
            // The payload must carry "text" and "simulated", as GetProperty throws when either is
            // missing; a null text becomes "".
            var text = envelope.Payload.GetProperty("text").GetString() ?? "";
            var simulated = envelope.Payload.GetProperty("simulated").GetBoolean();
            CaptionReceived?.Invoke(text, simulated);
            // Real captions are OBS's to show; simulated ones stay on the Transcription page.
            if (!simulated) await _bridge.SendAsync(new { type = "caption", text });
        }
    }

    /// <summary>
    /// Sanitizes the message before it reaches the log file or the window, so credentials never
    /// leave the process in a log line.
    /// </summary>
    public void Log(string eventId, string message)
    {
        // Formatting happens outside the lock; only the append is serialized.
        var line = CompanionLogSanitizer.FormatLine(eventId, message);
        try
        {
            lock (_logGate)
            {
                Directory.CreateDirectory(_paths.LogsDirectory);
                // One file per local day, with the date as yyyyMMdd in its name.
                File.AppendAllText(Path.Combine(_paths.LogsDirectory, $"companion-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // A log file that cannot be written must not stop the companion; the line still shows.
        }
        // Raised even when the file write failed, so the window still shows the line.
        LogAdded?.Invoke(line);
    }

    internal DeviceCredential? Credential { get; private set; }
    private string _obsVersion = "unknown";

    /// <summary>
    /// Every state change goes through here, so Health follows the facts and listeners get each
    /// new state once.
    /// </summary>
    private void UpdateState(Func<CompanionState, CompanionState> change)
    {
        CompanionState state;
        lock (_stateGate)
        {
            state = change(State);
            // Example: Prisalin and OBS connected with the bridge installed and current, but OBS
            // not streaming, gives Ready; add streaming, transcription on and a primary source and
            // it is Operating; losing either connection makes it Degraded.
            var ready = state.Connected && state.ObsConnected && state.ObsBridgeInstalled && !state.ObsBridgeUpdateAvailable;
            // Captions reach viewers only while OBS streams with transcription on and a source chosen.
            var operating = ready && state.ObsStreaming && _settings.Current.TranscriptionEnabled && _settings.Current.PrimarySourceUuid is not null;
            var passedAt = _settings.Current.PathTestPassedAt;
            // A pass counts only while the fingerprint saved with it equals the fingerprint of
            // this new state.
            var valid = passedAt is not null && _settings.Current.PathTestFingerprint == PathTestFingerprint(state);
            // Derived fields are written inside the same lock, so State is not published without
            // its matching Health.
            State = state = state with
            {
                Health = operating ? TrayHealth.Operating : ready ? TrayHealth.Ready : TrayHealth.Degraded,
                PathTestValid = valid,
                PathTestDetail = valid ? $"Passed {passedAt!.Value.LocalDateTime:g}; the result holds while the setup stays unchanged."
                    : passedAt is not null ? "The setup changed since the last pass; run the test again."
                    : new CompanionState().PathTestDetail,
            };
        }
        // Raised after the lock is released, with the state this call produced.
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Keeps the start-at-sign-in entry in line with AutoStartWithWindows: the Run key on Windows,
    /// an XDG autostart entry elsewhere; both start the companion hidden in the tray.
    /// </summary>
    private void ApplyAutoStart(bool enabled)
    {
        // The path is quoted so a path with spaces stays one argument.
        var command = $"\"{Environment.ProcessPath}\" --background";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // Deleting tolerates a missing value, so turning it off twice is harmless.
                if (enabled) run.SetValue("Prisalin Companion", command);
                else run.DeleteValue("Prisalin Companion", throwOnMissingValue: false);
                return;
            }
            // XDG_CONFIG_HOME when set and non-empty, otherwise ~/.config, then
            // autostart/prisalin-companion.desktop.
            var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config ? config : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "autostart", "prisalin-companion.desktop");
            if (!enabled)
            {
                if (File.Exists(entry)) File.Delete(entry);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.WriteAllText(entry, $"[Desktop Entry]\nType=Application\nName=Prisalin Companion\nExec={command}\n");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures are caught; the saved setting is left as it is.
            Log("autostart_failed", $"Could not change the start at sign-in: {exception.Message}");
        }
    }

    private void OpenWithShell(string target)
    {
        try
        {
            // Shell execution lets the system pick the handler for the folder or URL.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // A desktop without a handler for the target must not take the companion down.
            Log("open_failed", $"Could not open {target}: {exception.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // QuitWarning promises that quitting ends a running benchmark as aborted and stops a stream
        // test with the saved service restored.
        await StopBenchmarkAsync("aborted");
        if (State.StreamTestRunning)
        {
            try
            {
                await StopStreamTestAsync("companion_exit");
            }
            catch (Exception exception) when (exception is InvalidOperationException or OperationCanceledException)
            {
                // The restore record stays, so the next start offers the repair.
            }
        }
        // Cancelled after the stops have run; a ConnectAsync that takes the gate after this
        // returns at its lifetime check.
        _lifetime.Cancel();
        _reconnect?.Cancel();
        await DisconnectAsync();
        // The bridge is disposed last, after the Prisalin socket is closed.
        await _bridge.DisposeAsync();
    }
}

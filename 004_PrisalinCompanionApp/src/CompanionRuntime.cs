using System.Diagnostics;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.App;

/// <summary>
/// The companion's engine behind the window and tray: state, settings, logs, the Prisalin and OBS
/// links and the tests. Events may be raised on any thread; the UI posts them to its own.
/// </summary>
public sealed class CompanionRuntime : IAsyncDisposable
{
    private static readonly string[] StageNames = ["Paired", "Prisalin connected", "OBS bridge", "Primary source", "Audio reaching Prisalin", "Caption returned"];
    private static readonly MetricStatistics NoStatistics = new(0, null, null, null, null, null, null, null);
    private readonly CompanionPaths _paths;
    private readonly CompanionSettingsStore _settings;
    private readonly object _logGate = new();

    public CompanionRuntime(CompanionPaths paths, CompanionSettingsStore settings)
    {
        _paths = paths;
        _settings = settings;
    }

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
        await _settings.LoadAsync(cancellationToken);
        Log("companion_started", $"Prisalin Companion {typeof(CompanionRuntime).Assembly.GetName().Version} started.");
    }

    public ICompanionPluginTransport CreatePluginTransport(string pluginId) => new CompanionPluginTransport(this, pluginId);

    public void OpenLogsDirectory()
    {
        Directory.CreateDirectory(_paths.LogsDirectory);
        OpenWithShell(_paths.LogsDirectory);
    }

    public void OpenPrisalinWebUi() => throw new NotImplementedException();
    public void OpenStreamTestingWebUi() => throw new NotImplementedException();
    public Task PairAsync(string packagePath) => throw new NotImplementedException();
    public Task ForgetDeviceAsync() => throw new NotImplementedException();
    public Task RetryConnectionAsync() => throw new NotImplementedException();
    public Task SelectSourceAsync(ObsSource source) => throw new NotImplementedException();
    public Task InstallBridgeAsync() => throw new NotImplementedException();
    public Task RemoveBridgeAsync() => throw new NotImplementedException();
    public Task RunTestAsync() => throw new NotImplementedException();
    public Task StartBenchmarkAsync() => throw new NotImplementedException();
    public Task StopBenchmarkAsync(string reason) => throw new NotImplementedException();
    public Task StartStreamTestAsync() => throw new NotImplementedException();
    public Task StopStreamTestAsync(string reason) => throw new NotImplementedException();
    public Task RepairStreamTestRecoveryAsync() => throw new NotImplementedException();
    public Task CheckForUpdatesAsync() => throw new NotImplementedException();
    public Task ApplyUpdateAsync() => throw new NotImplementedException();

    /// <summary>
    /// Sanitizes the message before it reaches the log file or the window, so credentials never
    /// leave the process in a log line.
    /// </summary>
    public void Log(string eventId, string message)
    {
        var name = CompanionLogSanitizer.NormalizeEvent(eventId);
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{CompanionLogSanitizer.LevelForEvent(name)}] {name}: {CompanionLogSanitizer.Sanitize(message)}";
        try
        {
            lock (_logGate)
            {
                Directory.CreateDirectory(_paths.LogsDirectory);
                File.AppendAllText(Path.Combine(_paths.LogsDirectory, $"companion-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // A log file that cannot be written must not stop the companion; the line still shows.
        }
        LogAdded?.Invoke(line);
    }

    internal DeviceCredential? Credential { get; private set; }

    private void OpenWithShell(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // A desktop without a handler for the target must not take the companion down.
            Log("open_failed", $"Could not open {target}: {exception.Message}");
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/*
 * Record holding the companion's pairing, connection, OBS bridge, update and test status, with
 * defaults that describe an unpaired, degraded start. Three computed properties turn those fields
 * into tray text and quit behaviour.
 */
namespace Prisalin.Companion.App;

/// <summary>
/// Lightweight, immutable state snapshot.
/// </summary>
public sealed record CompanionState(
    bool Paired = false,
    bool Connected = false,
    bool ObsBridgeInstalled = false,
    bool ObsConnected = false,
    bool ObsStreaming = false,
    bool ObsRecording = false,
    bool TestRunning = false,
    bool BenchmarkRunning = false,
    bool StreamTestRunning = false,
    bool StreamTestRecoveryRequired = false,
    bool StreamTestObsRestartRequired = false,
    TrayHealth Health = TrayHealth.Degraded,
    string Detail = "Pair Prisalin Companion to get started.",
    string? DeviceName = null,
    string? Host = null,
    DateTimeOffset? LastConnectedAt = null,
    bool UpdateAvailable = false,
    bool UpdateCheckRunning = false,
    string? AvailableVersion = null,
    string UpdateDetail = "Checking for updates…",
    string BenchmarkDetail = "Start a dedicated test, speak naturally, then end it when you have enough material.",
    string StreamTestDetail = "Start a private test only while OBS is not streaming or recording.",
    string? StreamTestSessionId = null,
    double StreamTestBitrateKbps = 0,
    long StreamTestDroppedFrames = 0,
    long StreamTestTotalFrames = 0,
    double StreamTestCongestion = 0,
    bool PathTestValid = false,
    string PathTestDetail = "Run once after setup or a relevant configuration change.",
    bool ObsBridgeRepairNeeded = false,
    bool ObsBridgeUpdateAvailable = false,
    bool ObsBridgePackageAvailable = false,
    string? ObsBridgeInstalledVersion = null,
    string? ObsBridgeLoadedVersion = null,
    string? ObsBridgeBundledVersion = null,
    string ObsBridgeDetail = "Checking the managed OBS integration…")
{
    // The explicit Operating, Ready and Failed health values win outright, even when the state is
    // unpaired. Any other health, including the default Degraded, falls through the guards in
    // order. For example, Degraded with Paired true and Connected false gives "Prisalin offline".
    public string Summary => Health switch
    {
        TrayHealth.Operating => "Transcription active",
        TrayHealth.Ready => "Ready",
        TrayHealth.Failed => "Needs attention",
        _ when !Paired => "Setup required",
        _ when !Connected => "Prisalin offline",
        _ when ObsBridgeUpdateAvailable => "OBS update required",
        _ when !ObsBridgeInstalled => "OBS setup required",
        _ => "Partially ready"
    };

    // ObsConnected and StreamTestObsRestartRequired do not count here. Only live OBS output, a
    // running test or a pending stream-test recovery asks for confirmation.
    public bool RequiresQuitConfirmation => ObsStreaming || ObsRecording || BenchmarkRunning || StreamTestRunning || StreamTestRecoveryRequired;

    // The checks run in priority order: stream test or recovery, then benchmark, then streaming,
    // then recording. With streaming and BenchmarkRunning both true, the benchmark message is
    // shown. The conditions match RequiresQuitConfirmation exactly, so the text is empty only when
    // no confirmation is required.
    public string QuitWarning =>
        StreamTestRunning || StreamTestRecoveryRequired
            ? "A private stream test or OBS recovery is active. Quitting will stop the test and restore the exact streaming service saved before it began."
            :
        BenchmarkRunning
            ? "A transcription accuracy and latency test is running. Quitting will safely end and mark the test as aborted."
            : ObsStreaming
            ? "OBS is streaming. Quitting Prisalin Companion will stop transcription and closed captions, but it will not stop the OBS stream."
            : ObsRecording
                ? "OBS is recording. Quitting Prisalin Companion will stop active companion features."
                : string.Empty;
}

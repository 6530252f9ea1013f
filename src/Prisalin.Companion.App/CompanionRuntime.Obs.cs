/*
 * Links the runtime to OBS through the bridge pipe. Bridge messages update CompanionState, the OBS
 * source list and the stream test figures, and the hello message starts the stream test code's
 * process check. Audio frames from the saved primary source feed the voice meter and, while
 * transcription is on, are queued on the Prisalin socket and counted for the path test. Bridge
 * plugin files are copied from the app's obs-bridge folder or deleted. RefreshBridgeState then
 * rebuilds the installed, update and repair view from version.txt files; it runs after install,
 * remove, each hello and each disconnect.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Prisalin.Companion.Protocol;
using Prisalin.Companion.Transcription;

namespace Prisalin.Companion.App;

/// <summary>The OBS side of the runtime: the bridge pipe, its sources and audio, and the bridge plugin files.</summary>
public sealed partial class CompanionRuntime
{
    /// <summary>
    /// A version.txt in the installed folder without this file marks the install as damaged.
    /// </summary>
    private const string BridgePluginFile = "prisalin-obs-bridge.plugin";
    /// <summary>
    /// The package shipped beside the app; its version.txt gives the bundled version.
    /// </summary>
    private static readonly string BundledBridge = Path.Combine(AppContext.BaseDirectory, "obs-bridge");
    private readonly ObsBridgePipe _bridge;
    private readonly string _bridgeTarget;
    /// <summary>
    /// The latest list from OBS; emptied on disconnect, and read by the path test's source check.
    /// </summary>
    private IReadOnlyList<ObsSource> _sources = [];

    public async Task SelectSourceAsync(ObsSource source)
    {
        // The choice is saved before the bridge is asked, so it persists even if OBS is not
        // connected and the request throws.
        await _settings.SaveAsync(_settings.Current with { PrimarySourceUuid = source.Uuid, PrimarySourceName = source.Name });
        Log("source_selected", $"Primary source set to {source.Name}.");
        await _bridge.RequestAsync("select_source", new { uuid = source.Uuid, name = source.Name }, TimeSpan.FromSeconds(5));
    }

    public Task InstallBridgeAsync()
    {
        // Copies only the package's top-level files, overwriting existing ones, and leaves other
        // files in the target alone.
        Directory.CreateDirectory(_bridgeTarget);
        foreach (var file in Directory.GetFiles(BundledBridge))
        {
            File.Copy(file, Path.Combine(_bridgeTarget, Path.GetFileName(file)), overwrite: true);
        }
        Log("bridge_installed", $"OBS bridge {ReadVersion(BundledBridge)} installed into {_bridgeTarget}.");
        RefreshBridgeState();
        return Task.CompletedTask;
    }

    public Task RemoveBridgeAsync()
    {
        // Deletes the whole target folder, including files that did not come from the package.
        if (Directory.Exists(_bridgeTarget)) Directory.Delete(_bridgeTarget, recursive: true);
        Log("bridge_removed", "OBS bridge removed; OBS drops it at its next start.");
        RefreshBridgeState();
        return Task.CompletedTask;
    }

    /// <summary>Compares the bundled package, the installed folder and what OBS loaded.</summary>
    private void RefreshBridgeState() => UpdateState(state =>
    {
        var bundled = ReadVersion(BundledBridge);
        var installed = ReadVersion(_bridgeTarget);
        // Damaged means a version file is present but the plugin file is missing.
        var repair = installed is not null && !File.Exists(Path.Combine(_bridgeTarget, BridgePluginFile));
        // An update is offered only when both versions parse and installed is lower, compared
        // numerically: "1.2" against "1.10" offers an update. A version that does not parse never
        // offers one.
        var update = installed is not null && bundled is not null && Version.TryParse(installed, out var current) && Version.TryParse(bundled, out var newer) && current < newer;
        var loaded = state.ObsBridgeLoadedVersion;
        // The first matching case wins: not installed, damaged, outdated, not loaded, then loaded
        // different from installed. The last test is a plain string comparison, so "1.0" and
        // "1.0.0" differ.
        var detail = installed is null ? "Install the OBS bridge so OBS can send audio to Prisalin."
            : repair ? "The OBS bridge files are damaged; repair them."
            : update ? $"Update the OBS bridge to {bundled}."
            : loaded is null ? "The OBS bridge is installed; start OBS to load it."
            : loaded != installed ? $"Restart OBS to load the installed bridge {installed}."
            : "The OBS bridge is installed and loaded.";
        // A damaged install counts as not installed, even though its version is still reported.
        return state with
        {
            ObsBridgeInstalled = installed is not null && !repair,
            ObsBridgePackageAvailable = bundled is not null,
            ObsBridgeUpdateAvailable = update,
            ObsBridgeRepairNeeded = repair,
            ObsBridgeBundledVersion = bundled,
            ObsBridgeInstalledVersion = installed,
            ObsBridgeDetail = detail,
        };
    });

    private static string? ReadVersion(string folder)
    {
        var path = Path.Combine(folder, "version.txt");
        // A missing version.txt means no package or no install; the text is trimmed so a trailing
        // newline does not break comparisons.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>
    /// Only disconnection changes state here; a connection is marked connected when OBS sends its
    /// hello.
    /// </summary>
    private void OnBridgeConnectionChanged(bool connected)
    {
        Log(connected ? "obs_connected" : "obs_disconnected", connected ? "OBS connected to the companion." : "OBS disconnected from the companion.");
        if (connected) return;
        // Subscribers get the empty list so pickers stop showing sources from the lost OBS.
        _sources = [];
        ObsSourcesChanged?.Invoke(_sources);
        // Clearing the loaded version makes the refreshed detail ask to start OBS.
        UpdateState(state => state with { ObsConnected = false, ObsStreaming = false, ObsRecording = false, ObsBridgeLoadedVersion = null });
        RefreshBridgeState();
    }

    private async Task OnBridgeMessageAsync(JsonElement message)
    {
        // A message without a type string throws; unknown types fall through and are ignored.
        switch (message.GetProperty("type").GetString())
        {
            case "hello":
                _obsVersion = message.GetProperty("obs_version").GetString() ?? "unknown";
                // The process id is handled before OBS is marked connected.
                await OnObsProcessAsync(message.GetProperty("process_id").GetInt32());
                // The loaded version is stored before the refresh, so the detail compares it with
                // the installed one.
                UpdateState(state => state with { ObsConnected = true, ObsBridgeLoadedVersion = message.GetProperty("bridge_version").GetString() });
                RefreshBridgeState();
                Log("obs_hello", $"OBS {_obsVersion} with bridge {State.ObsBridgeLoadedVersion}, process {message.GetProperty("process_id").GetInt32()}.");
                // OBS forgets the selection when it restarts, so the saved primary source is sent again.
                if (_settings.Current.PrimarySourceUuid is { } uuid)
                {
                    // Not awaited and sent without waiting for a reply, so the hello handling does
                    // not wait on the bridge.
                    _ = _bridge.SendAsync(new { type = "select_source", payload = new { uuid, name = _settings.Current.PrimarySourceName } });
                }
                break;
            case "source_list":
                // Each entry needs uuid, name, active and missing; the new list replaces the old
                // one.
                _sources = message.GetProperty("sources").EnumerateArray()
                    .Select(item => new ObsSource(item.GetProperty("uuid").GetString()!, item.GetProperty("name").GetString()!, item.GetProperty("active").GetBoolean(), item.GetProperty("missing").GetBoolean()))
                    .ToList();
                ObsSourcesChanged?.Invoke(_sources);
                break;
            case "obs_state":
                // State is updated first because SendObsStateAsync reads the new values from
                // State.
                UpdateState(state => state with { ObsStreaming = message.GetProperty("streaming").GetBoolean(), ObsRecording = message.GetProperty("recording").GetBoolean() });
                await SendObsStateAsync();
                break;
            // Only the running state is handled here; any other reported state matches no case.
            case "stream_test_service_state" when message.GetProperty("state").GetString() == "running":
                UpdateState(state => state with { StreamTestRunning = true, StreamTestSessionId = message.GetProperty("session_id").GetString(), StreamTestDetail = "The private stream test is running." });
                break;
            case "stream_test_metrics":
                // Each metrics message overwrites the previous figures.
                UpdateState(state => state with
                {
                    StreamTestBitrateKbps = message.GetProperty("bitrate_kbps").GetDouble(),
                    StreamTestDroppedFrames = message.GetProperty("dropped_frames").GetInt64(),
                    StreamTestTotalFrames = message.GetProperty("total_frames").GetInt64(),
                    StreamTestCongestion = message.GetProperty("congestion").GetDouble(),
                });
                break;
            case "health":
                // The whole health message is logged as raw JSON.
                Log("obs_health", message.ToString());
                break;
        }
    }

    /// <summary>Prisalin marks captions as simulated while OBS is not streaming, so it is told each change.</summary>
    private async Task SendObsStateAsync()
    {
        try
        {
            // Sent only while a socket exists, tagged with that socket's session id.
            if (_socket is { } socket) await socket.SendAsync("obs_state", new { streaming = State.ObsStreaming, recording = State.ObsRecording }, socket.SessionId, _lifetime.Token);
        }
        catch (InvalidOperationException)
        {
            // Not connected: the state goes out with the next connection.
        }
    }

    /// <summary>
    /// Frames of the primary source give the voice level and, while transcription is on, go to
    /// Prisalin stamped with the companion session.
    /// </summary>
    private Task OnBridgeAudioAsync(ReadOnlyMemory<byte> frame)
    {
        // Bytes 36 to 51 of the frame header hold the source's UUID in big-endian order.
        var source = new Guid(frame.Span.Slice(36, 16), bigEndian: true);
        // With no saved primary source, or one that does not parse, every frame is dropped.
        if (!Guid.TryParse(_settings.Current.PrimarySourceUuid, out var primary) || source != primary) return Task.CompletedTask;
        VoiceLevelChanged?.Invoke(LevelDbfs(frame.Span[ProtocolV1.AudioHeaderBytes..]));
        // Only frames the socket accepts are counted; the counter is Interlocked because the path
        // test reads it from another task.
        if (_settings.Current.TranscriptionEnabled && _socket?.QueueBridgeAudio(frame) == true) Interlocked.Increment(ref _framesSent);
        return Task.CompletedTask;
    }

    /// <summary>The RMS level of 16-bit PCM in dBFS, floored at -60 for silence.</summary>
    internal static double LevelDbfs(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        // Each sample is two bytes, so an odd final byte is ignored.
        var samples = pcm.Length / 2;
        for (var index = 0; index < samples; index++)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm[(index * 2)..]);
            sum += sample * sample;
        }
        // A constant sample of 16384 gives RMS 0.5 of full scale, 20·log10(0.5) ≈ -6.02 dBFS. An
        // RMS of 1 gives about -90.3 and is clamped to -60, as are empty and all-zero input.
        return samples == 0 || sum == 0 ? -60 : Math.Max(-60, 20 * Math.Log10(Math.Sqrt(sum / samples) / 32768));
    }
}

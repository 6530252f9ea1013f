/*
 * Drives CompanionRuntime end to end against a local Prisalin server and a test-side OBS bridge
 * pipe. It covers pairing and the plugin transport, source selection and audio forwarding, the
 * stream-test handshake and its recovery, update offers and checksums, autostart, the bridge
 * install, the path test and the statistics helper. Each test gets its own temp folders from
 * NewRuntime, and WaitForAsync turns StateChanged events into awaitable conditions. On the pipe,
 * each message is a 4-byte little-endian length followed by JSON. The runtime's requests carry a
 * request_id that the test echoes back to complete the call.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.App;
using Prisalin.Companion.Protocol;
using Prisalin.Companion.Transcription;
using Prisalin.StandIn;

namespace Prisalin.Companion.Tests;

public sealed class RuntimeTests
{
    /// <summary>
    /// Puts the settings, logs, bridge and update folders all under a new temp root, so tests never
    /// share files. The runtime is not initialized here.
    /// </summary>
    internal static CompanionRuntime NewRuntime(out CompanionPaths paths)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        paths = new CompanionPaths(root, Path.Combine(root, "settings.json"), Path.Combine(root, "logs"), Path.Combine(root, "obs-bridge"), Path.Combine(root, "updates"));
        return new CompanionRuntime(paths, new CompanionSettingsStore(paths.SettingsPath));
    }

    internal static async Task WaitForAsync(CompanionRuntime runtime, Func<CompanionState, bool> condition)
    {
        // The handler is attached before the current state is checked, so a change landing between
        // the two is not missed. Asynchronous continuations keep the test from resuming inside the
        // runtime's own event raise. The wait throws after 10 seconds if the condition never
        // holds.
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runtime.StateChanged += state => { if (condition(state)) reached.TrySetResult(); };
        if (!condition(runtime.State)) await reached.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Runtime_PairsConnectsBridgesObsAudioAndForgets()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Port 0 lets the OS pick a free port. The server writes pairing-package.json into the
        // given folder, which PairAsync then reads.
        await using var server = await PrisalinServer.Start(["--urls", "http://127.0.0.1:0", "--PRISALIN_STANDIN_DIR", folder], TextWriter.Null);
        await using var runtime = NewRuntime(out var paths);
        await runtime.InitializeAsync();

        await runtime.PairAsync(Path.Combine(folder, "pairing-package.json"));
        await WaitForAsync(runtime, state => state.Connected);
        Assert.Equal("OBS setup required", runtime.State.Summary);
        var transport = runtime.CreatePluginTransport("prisalin_overlay");
        Assert.Contains("\"count\":1", (await transport.PostJsonAsync("events", new { sequence = 1 })).Body);
        // A path climbing out with ../ toward another plugin's endpoint is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => transport.PostJsonAsync("../now_playing/events", new { }));
        // A pairing package works once; reading the same file again fails with an already-used
        // message.
        Assert.Contains("already used", (await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.PairAsync(Path.Combine(folder, "pairing-package.json")))).Message);

        var sources = new TaskCompletionSource<IReadOnlyList<ObsSource>>();
        runtime.ObsSourcesChanged += list => { if (list.Count > 0) sources.TrySetResult(list); };
        await using var obs = await ConnectObsAsync(runtime);
        var mic = Guid.NewGuid();
        await ObsBridgePipe.WriteAsync(obs, new { type = "source_list", sources = new[] { new { uuid = mic.ToString(), name = "Mic", active = true, missing = false } } }, default);
        var source = Assert.Single(await sources.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // Not awaited yet: selection sends a request over the pipe and completes only when the
        // matching selection_state reply arrives.
        var selecting = runtime.SelectSourceAsync(source);
        var requestJson = await ReadRequestAsync(obs);
        Assert.Equal(mic.ToString(), requestJson.GetProperty("payload").GetProperty("uuid").GetString());
        await ObsBridgePipe.WriteAsync(obs, new { type = "selection_state", request_id = requestJson.GetProperty("request_id").GetString() }, default);
        await selecting;
        // A fresh store reads the file from disk, showing the choice was persisted and not only
        // held in memory.
        var saved = new CompanionSettingsStore(paths.SettingsPath);
        await saved.LoadAsync();
        Assert.Equal((mic.ToString(), "Mic", true), (saved.Current.PrimarySourceUuid, saved.Current.PrimarySourceName, runtime.State.ObsConnected));

        // The frame carries Guid.Empty as session and the selected mic as source. It goes out
        // behind the pipe's own 4-byte little-endian length prefix.
        var frame = ProtocolV1.EncodeAudio(new AudioFrame(Guid.Empty, mic, 7, 0, true, false, new byte[512]));
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)frame.Length);
        await obs.WriteAsync(length);
        await obs.WriteAsync(frame);
        using var http = new HttpClient();
        // Forwarding is asynchronous, so the server's page is polled up to 50 times, 100 ms apart,
        // before the final assertion.
        for (var tries = 0; tries < 50 && !(await http.GetStringAsync(runtime.State.Host)).Contains(": 1 audio frames"); tries++) await Task.Delay(100);
        Assert.Contains(": 1 audio frames", await http.GetStringAsync(runtime.State.Host));

        await runtime.ForgetDeviceAsync();
        // Forgetting the device drops back to setup, and plugin transports created afterwards are
        // unauthenticated.
        Assert.Equal(("Setup required", false), (runtime.State.Summary, runtime.CreatePluginTransport("now_playing").IsAuthenticated));
    }

    /// <summary>Plays OBS's side of the bridge pipe: hello and its streaming state.</summary>
    private static async Task<NamedPipeClientStream> ConnectObsAsync(CompanionRuntime runtime, int processId = 42, bool streaming = false)
    {
        // The pipe name carries a per-user hash and the pipe is limited to the current user, so
        // the runtime must be listening under the same account.
        var obs = new NamedPipeClientStream(".", "Prisalin.Companion.ObsBridge.v1." + ObsBridgeIdentity.CurrentUserHash(), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await obs.ConnectAsync(5_000);
        await ObsBridgePipe.WriteAsync(obs, new { type = "hello", bridge_version = "1.0.0", obs_version = "31.0.0", process_id = processId }, default);
        await ObsBridgePipe.WriteAsync(obs, new { type = "obs_state", streaming, recording = false }, default);
        await WaitForAsync(runtime, state => state.ObsConnected && state.ObsStreaming == streaming);
        return obs;
    }

    private static async Task<JsonElement> ReadRequestAsync(Stream obs)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var length = new byte[4];
        await obs.ReadExactlyAsync(length, limit.Token);
        // The 4-byte little-endian prefix gives the JSON length. One 10-second token bounds both
        // reads, so a silent runtime fails the test instead of hanging it.
        var request = new byte[BinaryPrimitives.ReadUInt32LittleEndian(length)];
        await obs.ReadExactlyAsync(request, limit.Token);
        return JsonDocument.Parse(request).RootElement;
    }

    /// <summary>Answers the companion's stream_test_stop with the service it asked for, as OBS does.</summary>
    private static async Task<string> RestoreAsObsAsync(Stream obs)
    {
        var stop = await ReadRequestAsync(obs);
        Assert.Equal("stream_test_stop", stop.GetProperty("type").GetString());
        // The reply echoes the request_id and sends back, marked restored, the very service object
        // the runtime asked for. Its raw JSON is returned for comparison.
        await ObsBridgePipe.WriteAsync(obs, new { type = "stream_test_service_state", request_id = stop.GetProperty("request_id").GetString(), state = "restored", service = stop.GetProperty("payload").GetProperty("service") }, default);
        return stop.GetProperty("payload").GetProperty("service").GetRawText();
    }

    [Fact]
    public async Task StreamTest_RefusedWhileObsStreams()
    {
        await using var runtime = NewRuntime(out _);
        await runtime.InitializeAsync();
        await using var obs = await ConnectObsAsync(runtime, streaming: true);
        // With OBS reporting streaming, starting a test throws and the reason is left in
        // StreamTestDetail.
        await Assert.ThrowsAsync<InvalidOperationException>(runtime.StartStreamTestAsync);
        Assert.StartsWith("Stop streaming and recording in OBS first", runtime.State.StreamTestDetail);
    }

    [Fact]
    public async Task StreamTest_StartThenStopRestoresTheOriginalService()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await using var server = await PrisalinServer.Start(["--urls", "http://127.0.0.1:0", "--PRISALIN_STANDIN_DIR", folder], TextWriter.Null);
        await using var runtime = NewRuntime(out var paths);
        await runtime.InitializeAsync();
        await runtime.PairAsync(Path.Combine(folder, "pairing-package.json"));
        await using var obs = await ConnectObsAsync(runtime);

        // Start is a two-step handshake. First comes a prepare request, which the test answers
        // with the saved original service. Then a start request carrying a session id, which the
        // test answers as running.
        var starting = runtime.StartStreamTestAsync();
        var prepare = await ReadRequestAsync(obs);
        await ObsBridgePipe.WriteAsync(obs, new { type = "stream_test_service_state", request_id = prepare.GetProperty("request_id").GetString(), state = "saved", service = new { service = "Twitch", key = "live_1" } }, default);
        var start = await ReadRequestAsync(obs);
        var session = start.GetProperty("payload").GetProperty("session_id").GetString();
        await ObsBridgePipe.WriteAsync(obs, new { type = "stream_test_service_state", request_id = start.GetProperty("request_id").GetString(), state = "running", session_id = session }, default);
        await starting;
        await WaitForAsync(runtime, state => state.StreamTestRunning);

        var stopping = runtime.StopStreamTestAsync("requested");
        // The stop request must carry exactly the service saved during prepare, compared as raw
        // JSON text.
        Assert.Equal("{\"service\":\"Twitch\",\"key\":\"live_1\"}", await RestoreAsObsAsync(obs));
        await stopping;
        // After restoring, the running flag and session id are cleared and the restore record on
        // disk is deleted.
        Assert.Equal((false, null, false), (runtime.State.StreamTestRunning, runtime.State.StreamTestSessionId, File.Exists(Path.Combine(paths.Root, "stream-test-restore.json"))));
        // The server's stream-testing page shows the reason passed to StopStreamTestAsync.
        Assert.Contains($"(requested)", await new HttpClient().GetStringAsync(runtime.State.Host + "/stream-testing"));
    }

    [Fact]
    public async Task StreamTest_ALeftRestoreRecordIsRepaired()
    {
        await using var runtime = NewRuntime(out var paths);
        var record = Path.Combine(paths.Root, "stream-test-restore.json");
        // A record written before InitializeAsync simulates a test that never restored; it names
        // OBS process 41.
        await File.WriteAllTextAsync(record, "{\"SessionId\":\"s1\",\"ObsProcessId\":41,\"Service\":{\"service\":\"YouTube\"}}");
        await runtime.InitializeAsync();
        Assert.True(runtime.State.StreamTestRecoveryRequired);
        await using var obs = await ConnectObsAsync(runtime, processId: 42);

        // Repair sends stream_test_stop with the recorded service, answered here by OBS process
        // 42.
        var repairing = runtime.RepairStreamTestRecoveryAsync();
        Assert.Equal("{\"service\":\"YouTube\"}", await RestoreAsObsAsync(obs));
        await repairing;
        // Another OBS process than the one that ran the test applies the restored service after a restart.
        Assert.Equal((false, true, false), (runtime.State.StreamTestRecoveryRequired, runtime.State.StreamTestObsRestartRequired, File.Exists(record)));
    }

    [Fact]
    public async Task Update_OfferedOnlyWhenNewerAndDiscardedWhenItsChecksumFails()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await using var server = await PrisalinServer.Start(["--urls", "http://127.0.0.1:0", "--PRISALIN_STANDIN_DIR", folder], TextWriter.Null);
        await using var runtime = NewRuntime(out var paths);
        await runtime.InitializeAsync();
        await runtime.PairAsync(Path.Combine(folder, "pairing-package.json"));
        // Release folders on the server are named by version; the one matching CompanionVersion
        // must not be offered.
        Directory.CreateDirectory(Path.Combine(folder, "releases", CompanionRuntime.CompanionVersion));
        await File.WriteAllTextAsync(Path.Combine(folder, "releases", CompanionRuntime.CompanionVersion, "setup.sh"), "same version");
        await runtime.CheckForUpdatesAsync();
        Assert.False(runtime.State.UpdateAvailable);

        var installer = Path.Combine(folder, "releases", "99.0.0", "setup.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        await File.WriteAllTextAsync(installer, "#!/bin/sh\n");
        await runtime.CheckForUpdatesAsync();
        Assert.Equal((true, "99.0.0"), (runtime.State.UpdateAvailable, runtime.State.AvailableVersion));
        // The installer changes after the offer was made, so its checksum no longer matches and
        // applying throws InvalidDataException.
        await File.WriteAllTextAsync(installer, "#!/bin/sh\nchanged\n");
        var restarted = false;
        runtime.UpdateRestartRequested += () => restarted = true;
        await Assert.ThrowsAsync<InvalidDataException>(runtime.ApplyUpdateAsync);
        // The failed download is discarded: no restart is requested and the updates folder is left
        // empty.
        Assert.Equal((false, 0), (restarted, Directory.GetFiles(paths.UpdatesDirectory).Length));
    }

    [Fact]
    public async Task AutoStart_FollowsTheSetting()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        // The autostart entry goes under XDG_CONFIG_HOME, set here process-wide to a temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        NewRuntime(out var paths);
        var settings = new CompanionSettingsStore(paths.SettingsPath);
        await using var runtime = new CompanionRuntime(paths, settings);
        // Without InitializeAsync, saving through the settings store alone writes the desktop
        // entry, whose Exec line ends with --background. Default settings then delete it.
        await settings.SaveAsync(new CompanionSettings(AutoStartWithWindows: true));
        var entry = Path.Combine(config, "autostart", "prisalin-companion.desktop");
        Assert.EndsWith("--background", File.ReadAllLines(entry).Single(line => line.StartsWith("Exec=")));
        await settings.SaveAsync(new CompanionSettings());
        Assert.False(File.Exists(entry));
    }

    [Fact]
    public async Task LiveChannel_WaitsForPairingUntilStopped()
    {
        await using var runtime = NewRuntime(out _);
        var states = new List<CompanionPluginLiveState>();
        using var stop = new CancellationTokenSource();
        var waiting = new TaskCompletionSource();
        // Unpaired, the live run reports WaitingForPairing and keeps running until the token is
        // cancelled. It then reports Stopped and returns without throwing.
        var run = runtime.CreatePluginTransport("prisalin_overlay").RunLiveJsonAsync("live", (_, _) => Task.CompletedTask, status => { states.Add(status.State); waiting.TrySetResult(); }, stop.Token);
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(5));
        stop.Cancel();
        await run;
        Assert.Equal([CompanionPluginLiveState.WaitingForPairing, CompanionPluginLiveState.Stopped], states);
    }

    [Fact]
    public async Task Bridge_InstallsDetectsAnUpdateAndRemoves()
    {
        await using var runtime = NewRuntime(out var paths);
        await runtime.InstallBridgeAsync();
        // After install, no update is offered and the installed version equals the bundled one.
        Assert.Equal((true, false, runtime.State.ObsBridgeBundledVersion), (runtime.State.ObsBridgeInstalled, runtime.State.ObsBridgeUpdateAvailable, runtime.State.ObsBridgeInstalledVersion));

        // Writing an older version into version.txt and starting a new runtime on the same paths
        // makes InitializeAsync detect an outdated bridge.
        await File.WriteAllTextAsync(Path.Combine(paths.BridgeDirectory, "version.txt"), "0.9.0");
        await using var restarted = new CompanionRuntime(paths, new CompanionSettingsStore(paths.SettingsPath));
        await restarted.InitializeAsync();
        Assert.True(restarted.State.ObsBridgeUpdateAvailable);
        await restarted.RemoveBridgeAsync();
        Assert.Equal((false, false), (restarted.State.ObsBridgeInstalled, Directory.Exists(paths.BridgeDirectory)));
    }

    [Fact]
    public async Task PathTest_AFailedStageBlocksTheRestAndSavesNoPass()
    {
        await using var runtime = NewRuntime(out var paths);
        // An unpaired, uninitialized runtime fails the first of six stages, and the other five are
        // marked Blocked instead of run. No settings file is written, so no pass is stored.
        await runtime.RunTestAsync();
        Assert.Equal([TestStageState.Failed, .. Enumerable.Repeat(TestStageState.Blocked, 5)], runtime.TestStages.Select(stage => stage.State));
        Assert.False(File.Exists(paths.SettingsPath));
        Assert.False(runtime.State.TestRunning);
    }

    [Fact]
    public async Task PathTest_ASavedPassHoldsUntilTheSourceChanges()
    {
        NewRuntime(out var paths);
        var settings = new CompanionSettingsStore(paths.SettingsPath);
        await using var runtime = new CompanionRuntime(paths, settings);
        await settings.SaveAsync(new CompanionSettings(PrimarySourceUuid: "mic"));
        // The fingerprint is taken from the current state, including the primary source. Storing
        // it with a pass time makes the pass valid.
        await settings.SaveAsync(settings.Current with { PathTestPassedAt = DateTimeOffset.Now, PathTestFingerprint = runtime.PathTestFingerprint(runtime.State) });
        Assert.True(runtime.State.PathTestValid);
        // Changing only the primary source changes the fingerprint, so the stored pass no longer
        // counts.
        await settings.SaveAsync(settings.Current with { PrimarySourceUuid = "desktop" });
        Assert.Equal((false, "The setup changed since the last pass; run the test again."), (runtime.State.PathTestValid, runtime.State.PathTestDetail));
    }

    /// <summary>
    /// Empty input gives count 0 and null for every figure. For an even count the median is the
    /// mean of the two middle values, so 2 and 3 give 2.5. With so few values the one-percent
    /// averages equal the minimum and maximum, and P99 equals the maximum.
    /// </summary>
    [Theory]
    [InlineData(new double[0], 0, null, null, null)]
    [InlineData(new double[] { 7 }, 1, 7.0, 7.0, 7.0)]
    [InlineData(new double[] { 5, 1, 3 }, 3, 1.0, 3.0, 5.0)]
    [InlineData(new double[] { 4, 1, 3, 2 }, 4, 1.0, 2.5, 4.0)]
    public void Statistics_OnKnownValues(double[] values, int count, double? low, double? median, double? high)
    {
        var statistics = CompanionRuntime.Statistics(values);
        Assert.Equal((count, low, median, high), (statistics.Count, statistics.LowOnePercentAverage, statistics.Median, statistics.HighOnePercentAverage));
        Assert.Equal((low, high, high), (statistics.Minimum, statistics.Maximum, statistics.P99));
        Assert.Equal(values.Length == 0 ? null : values.Average(), statistics.Average);
    }

    [Fact]
    public void Statistics_TakeOnePercentAtBothEnds()
    {
        // With 200 values, one percent is two values at each end: (1+2)/2 = 1.5 and (199+200)/2 =
        // 199.5, while P99 comes out at 198.
        var statistics = CompanionRuntime.Statistics(Enumerable.Range(1, 200).Select(value => (double)value));
        Assert.Equal((1.5, 199.5, 198.0), (statistics.LowOnePercentAverage, statistics.HighOnePercentAverage, statistics.P99));
    }
}

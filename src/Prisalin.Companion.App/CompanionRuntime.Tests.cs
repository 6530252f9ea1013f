/*
 * Runs the full path test as six checks in order, each read from runtime state or from counters of
 * frames sent and captions received. A fresh copy of the stage array goes to subscribers after
 * each step, and a pass saves the time and a fingerprint to settings. The benchmark sends
 * benchmark_start with a new id over the socket and keeps the words reported for that id under a
 * lock. After each word it rebuilds the snapshot with statistics over final words. Stopping sends
 * benchmark_end once and records the reason as the status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prisalin.Companion.App;

/// <summary>The runtime's full path test and transcription benchmark.</summary>
public sealed partial class CompanionRuntime
{
    /// <summary>
    /// Written by the word handler and cleared by StartBenchmarkAsync, always under a lock on the
    /// list.
    /// </summary>
    private readonly List<BenchmarkWord> _words = [];
    /// <summary>
    /// Read with Interlocked, since the audio handler increments it on another task.
    /// </summary>
    private long _framesSent;
    private long _captionsReceived;

    /// <summary>
    /// Checks each link from pairing to a caption coming back, in order; the first failure blocks
    /// the stages after it, and only a full pass is saved.
    /// </summary>
    public async Task RunTestAsync()
    {
        // Transcription must be on because audio frames are only sent, and counted, while it is.
        if (State.TestRunning || State.BenchmarkRunning || State.StreamTestRunning || !_settings.Current.TranscriptionEnabled)
        {
            throw new InvalidOperationException("The full path test needs transcription on and no other test, benchmark or stream test running.");
        }
        // Cleared in the finally block, so a failure or exception cannot leave the test marked
        // running.
        UpdateState(state => state with { TestRunning = true });
        Log("path_test_started", "Full path test started.");
        // Stages and checks are paired by index, so both must list the links in the same order.
        var stages = StageNames.Select(name => new TestStage(name, "Waiting for the stages before it.", TestStageState.NotRun)).ToArray();
        // Each check assumes the links before it work: pairing, connection, OBS bridge, source,
        // audio, caption.
        var checks = new Func<Task<(bool, string)>>[] { CheckPairedAsync, CheckConnectedAsync, CheckBridgeAsync, CheckSourceAsync, CheckAudioAsync, CheckCaptionAsync };
        try
        {
            for (var index = 0; index < stages.Length; index++)
            {
                stages[index] = stages[index] with { State = TestStageState.Running, Detail = "Checking…" };
                PublishStages(stages);
                var (passed, detail) = await checks[index]();
                stages[index] = stages[index] with { State = passed ? TestStageState.Passed : TestStageState.Failed, Detail = detail };
                if (!passed)
                {
                    // Every later stage is marked Blocked and names the stage that failed.
                    for (var later = index + 1; later < stages.Length; later++) stages[later] = stages[later] with { State = TestStageState.Blocked, Detail = $"Blocked until \"{stages[index].Name}\" passes." };
                    PublishStages(stages);
                    Log("path_test_failed", $"{stages[index].Name}: {detail}");
                    return;
                }
            }
            PublishStages(stages);
            // Saved only on a full pass, with a fingerprint of the state the pass relied on.
            await _settings.SaveAsync(_settings.Current with { PathTestPassedAt = DateTimeOffset.Now, PathTestFingerprint = PathTestFingerprint(State) });
            Log("path_test_passed", "Full path test passed.");
        }
        finally
        {
            UpdateState(state => state with { TestRunning = false });
        }
    }

    private void PublishStages(TestStage[] stages)
    {
        // Publishes a copy, so later changes to the working array do not reach subscribers.
        TestStages = stages.ToArray();
        TestStagesChanged?.Invoke(TestStages);
    }

    private Task<(bool, string)> CheckPairedAsync() => Task.FromResult(Credential is null
        ? (false, "Pair with Prisalin from the Overview page.")
        : (true, $"Paired with {Credential.Host}."));

    /// <summary>
    /// The session id prints blank if the socket is gone by the time this runs.
    /// </summary>
    private Task<(bool, string)> CheckConnectedAsync() => Task.FromResult(State.Connected
        ? (true, $"Connected, session {_socket?.SessionId}.")
        : (false, "Prisalin is offline; check that it runs, then Reconnect on the Connection page."));

    /// <summary>
    /// The first matching case wins. A loaded version that differs from the installed one,
    /// including one side being null, asks for an OBS restart.
    /// </summary>
    private Task<(bool, string)> CheckBridgeAsync() => Task.FromResult(State switch
    {
        { ObsConnected: false } => (false, "OBS is not connected; start OBS with the Prisalin bridge installed."),
        { ObsBridgeUpdateAvailable: true } or { ObsBridgeRepairNeeded: true } => (false, "Update or repair the OBS bridge on the Connection page."),
        var state when state.ObsBridgeLoadedVersion != state.ObsBridgeInstalledVersion => (false, "Restart OBS so it loads the installed bridge."),
        var state => (true, $"OBS {_obsVersion} runs bridge {state.ObsBridgeLoadedVersion}."),
    });

    /// <summary>
    /// The primary source must be in the latest list from OBS, active and not missing.
    /// </summary>
    private Task<(bool, string)> CheckSourceAsync() => Task.FromResult(_sources.FirstOrDefault(source => source.Uuid == _settings.Current.PrimarySourceUuid) is { Active: true, Missing: false } source
        ? (true, $"{source.Name} is active.")
        : (false, "Choose an active primary source on the Transcription page."));

    private async Task<(bool, string)> CheckAudioAsync()
    {
        // The baseline is taken now, so only frames sent during the check count.
        var before = Interlocked.Read(ref _framesSent);
        return await WaitUntilAsync(() => Interlocked.Read(ref _framesSent) > before, TimeSpan.FromSeconds(5))
            ? (true, "Audio from the primary source reaches Prisalin.")
            : (false, "No audio from the primary source reached Prisalin within 5 seconds; check that it is not muted.");
    }

    private async Task<(bool, string)> CheckCaptionAsync()
    {
        // Allows 15 seconds, longer than the audio check, so there is time to speak and get a
        // caption back.
        var before = Interlocked.Read(ref _captionsReceived);
        return await WaitUntilAsync(() => Interlocked.Read(ref _captionsReceived) > before, TimeSpan.FromSeconds(15))
            ? (true, "Prisalin sent a caption back.")
            : (false, "No caption came back within 15 seconds; speak into the source, then try again.");
    }

    private static async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan limit)
    {
        // Polls every 100 ms with a final check after the loop, so a condition met right at the
        // limit still passes. The time is counted in steps, not measured, so the real wait can run
        // longer.
        for (var waited = TimeSpan.Zero; waited < limit; waited += TimeSpan.FromMilliseconds(100))
        {
            if (condition()) return true;
            await Task.Delay(100);
        }
        return condition();
    }

    /// <summary>A hash of what a pass depends on: host, device, primary source and installed bridge.</summary>
    internal string PathTestFingerprint(CompanionState state) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{state.Host}\u001F{Credential?.DeviceId}\u001F{_settings.Current.PrimarySourceUuid}\u001F{state.ObsBridgeInstalledVersion}")));

    public async Task StartBenchmarkAsync()
    {
        // Needs a live socket but not transcription.
        if (State.BenchmarkRunning || State.TestRunning || State.StreamTestRunning || _socket is not { } socket)
        {
            throw new InvalidOperationException("A benchmark needs Prisalin connected and no other test running.");
        }
        // Old words are cleared under the lock before the new id exists, so no earlier word
        // survives into this run.
        lock (_words) _words.Clear();
        var id = Guid.NewGuid().ToString("N");
        // Sent before the snapshot and state change, so a failed send leaves nothing marked
        // running.
        await socket.SendAsync("benchmark_start", new { benchmark_id = id }, socket.SessionId, _lifetime.Token);
        Benchmark = new BenchmarkSnapshot(id, "", [], NoStatistics, NoStatistics, DateTimeOffset.Now, "running");
        BenchmarkChanged?.Invoke(Benchmark);
        UpdateState(state => state with { BenchmarkRunning = true, BenchmarkDetail = "Benchmark running: speak naturally, then end it." });
        Log("benchmark_started", $"Benchmark {id} started.");
    }

    public async Task StopBenchmarkAsync(string reason)
    {
        // A second stop does nothing, so benchmark_end is sent at most once.
        if (!State.BenchmarkRunning) return;
        try
        {
            // Uses CancellationToken.None so the end message is still tried when the lifetime
            // token is cancelled.
            if (_socket is { } socket) await socket.SendAsync("benchmark_end", new { benchmark_id = Benchmark.Id, reason }, socket.SessionId, CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // Prisalin is already gone, so it ends the benchmark with the connection.
        }
        Benchmark = Benchmark with { Status = reason };
        BenchmarkChanged?.Invoke(Benchmark);
        // Latency.Count is the number of final words.
        UpdateState(state => state with { BenchmarkRunning = false, BenchmarkDetail = $"Benchmark ended ({reason}) with {Benchmark.Latency.Count} final words." });
        Log("benchmark_ended", $"Benchmark {Benchmark.Id} ended: {reason}.");
    }

    private void OnBenchmarkWord(JsonElement payload)
    {
        // Words that arrive after the stop or carry another benchmark's id are ignored.
        if (!State.BenchmarkRunning || payload.GetProperty("benchmark_id").GetString() != Benchmark.Id) return;
        // Confidence is optional; a missing or non-numeric value becomes null.
        var word = new BenchmarkWord(
            payload.GetProperty("text").GetString() ?? "",
            payload.GetProperty("latency_ms").GetDouble(),
            payload.TryGetProperty("confidence", out var confidence) && confidence.ValueKind == JsonValueKind.Number ? confidence.GetDouble() : null,
            payload.GetProperty("final").GetBoolean());
        BenchmarkWord[] words;
        // The copy is taken under the lock so the statistics below run without holding it.
        lock (_words)
        {
            _words.Add(word);
            words = _words.ToArray();
        }
        // Only final words form the transcript and the statistics; interim words remain in Words.
        var finals = words.Where(item => item.Final).ToList();
        Benchmark = Benchmark with
        {
            Transcript = string.Join(" ", finals.Select(item => item.Text)),
            Words = words,
            Latency = Statistics(finals.Select(item => item.LatencyMs)),
            Confidence = Statistics(finals.Where(item => item.Confidence is not null).Select(item => item.Confidence!.Value)),
        };
        BenchmarkChanged?.Invoke(Benchmark);
    }

    /// <summary>
    /// The seven figures the benchmark shows. The 1% averages take at least one value, so small
    /// runs still show them; P99 is the nearest-rank percentile.
    /// </summary>
    internal static MetricStatistics Statistics(IEnumerable<double> values)
    {
        // Values are sorted ascending, and every figure below reads positions in this order.
        var sorted = values.Order().ToArray();
        var count = sorted.Length;
        if (count == 0) return NoStatistics;
        // Integer division: 50 values give 0, raised to 1; 250 values give 2.
        var onePercent = Math.Max(1, count / 100);
        // With an even count the two middle values are averaged, e.g. [1,2,3,4] gives 2.5.
        var median = count % 2 == 1 ? sorted[count / 2] : (sorted[count / 2 - 1] + sorted[count / 2]) / 2;
        // Fields in order are count, minimum, lowest 1% average, median, mean, P99, highest 1%
        // average and maximum. P99 sits at index ceil(0.99·count)−1: 100 values give index 98, and
        // 10 values give index 9, the maximum.
        return new MetricStatistics(count, sorted[0], sorted[..onePercent].Average(), median, sorted.Average(), sorted[(int)Math.Ceiling(count * 0.99) - 1], sorted[^onePercent..].Average(), sorted[^1]);
    }
}

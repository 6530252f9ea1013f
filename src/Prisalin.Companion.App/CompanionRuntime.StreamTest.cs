using System.Text.Json;

namespace Prisalin.Companion.App;

/// <summary>
/// The private stream test: OBS streams to a Prisalin test session, and its original streaming
/// service is kept on disk until OBS confirms it is back.
/// </summary>
public sealed partial class CompanionRuntime
{
    private static readonly TimeSpan ObsRequestTimeout = TimeSpan.FromSeconds(10);
    private int _obsProcessId;

    private sealed record StreamTestRestore(string SessionId, int ObsProcessId, JsonElement Service);

    private string RestorePath => Path.Combine(_paths.Root, "stream-test-restore.json");

    public async Task StartStreamTestAsync()
    {
        var refusal = State switch
        {
            { ObsConnected: false } => "Connect OBS before starting a private stream test.",
            { ObsStreaming: true } or { ObsRecording: true } => "Stop streaming and recording in OBS first; the test uses OBS's streaming output.",
            { TestRunning: true } or { BenchmarkRunning: true } or { StreamTestRunning: true } => "Wait until the running test or benchmark ends.",
            { StreamTestRecoveryRequired: true } => "Repair the previous stream test first.",
            _ => null,
        };
        if (refusal is not null)
        {
            UpdateState(state => state with { StreamTestDetail = refusal });
            throw new InvalidOperationException(refusal);
        }
        var response = await CreatePluginTransport("prisalin_transcription").PostJsonAsync("stream-test/start", new { obs_version = _obsVersion }, _lifetime.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Prisalin refused the stream test: {response.Body}");
        using var session = JsonDocument.Parse(response.Body);
        var id = session.RootElement.GetProperty("session_id").GetString()!;
        var saved = await _bridge.RequestAsync("stream_test_prepare", new { session_id = id }, ObsRequestTimeout, _lifetime.Token);
        // The original service is on disk before OBS switches, so a crash from here on can be repaired.
        await File.WriteAllTextAsync(RestorePath, JsonSerializer.Serialize(new StreamTestRestore(id, _obsProcessId, saved.GetProperty("service"))));
        await _settings.SaveAsync(_settings.Current with { LastObsProcessId = _obsProcessId });
        UpdateState(state => state with { StreamTestSessionId = id, StreamTestDetail = "Switching OBS to the private test…" });
        Log("stream_test_started", $"Private stream test {id} started.");
        await _bridge.RequestAsync("stream_test_start", new { session_id = id, server = session.RootElement.GetProperty("ingest_url").GetString(), key = session.RootElement.GetProperty("stream_key").GetString() }, ObsRequestTimeout, _lifetime.Token);
    }

    public Task StopStreamTestAsync(string reason) => RestoreServiceAsync(reason);

    public Task RepairStreamTestRecoveryAsync() => RestoreServiceAsync("recovered");

    /// <summary>
    /// Asks OBS to stop the test and put back the saved service, and forgets the record only
    /// once OBS reports that exact service.
    /// </summary>
    private async Task RestoreServiceAsync(string reason)
    {
        if (!File.Exists(RestorePath)) return;
        var record = JsonSerializer.Deserialize<StreamTestRestore>(await File.ReadAllTextAsync(RestorePath))!;
        var reply = await _bridge.RequestAsync("stream_test_stop", new { session_id = record.SessionId, service = record.Service }, ObsRequestTimeout);
        if (reply.GetProperty("state").GetString() != "restored" || !JsonElement.DeepEquals(reply.GetProperty("service"), record.Service))
        {
            throw new InvalidOperationException("OBS did not confirm the restored streaming service; the repair stays available.");
        }
        File.Delete(RestorePath);
        // Another OBS process than the one that ran the test only applies the service after a restart.
        var restart = reason == "recovered" && record.ObsProcessId != _obsProcessId;
        await _settings.SaveAsync(_settings.Current with { StreamTestObsRestartRequired = restart, LastObsProcessId = _obsProcessId });
        try
        {
            await CreatePluginTransport("prisalin_transcription").PostJsonAsync("stream-test/end", new { session_id = record.SessionId, reason });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            Log("stream_test_end_unsent", $"Prisalin was not told that stream test {record.SessionId} ended: {exception.Message}");
        }
        Log("stream_test_stopped", $"Private stream test {record.SessionId} ended ({reason}); OBS's streaming service is restored.");
        UpdateState(state => state with
        {
            StreamTestRunning = false,
            StreamTestRecoveryRequired = false,
            StreamTestObsRestartRequired = restart,
            StreamTestSessionId = null,
            StreamTestDetail = $"The test ended ({reason}) and OBS's streaming service is restored.",
        });
    }

    /// <summary>A new OBS process after a repair that needed a restart means the restored service now applies.</summary>
    private async Task OnObsProcessAsync(int processId)
    {
        _obsProcessId = processId;
        if (_settings.Current.StreamTestObsRestartRequired && !File.Exists(RestorePath) && processId != _settings.Current.LastObsProcessId)
        {
            await _settings.SaveAsync(_settings.Current with { StreamTestObsRestartRequired = false, LastObsProcessId = processId });
            UpdateState(state => state with { StreamTestObsRestartRequired = false });
        }
    }
}

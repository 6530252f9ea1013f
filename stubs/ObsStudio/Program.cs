// Stand-in for OBS Studio with the Prisalin bridge plugin loaded, for trying the companion on one
// machine. Once the bridge is installed (version.txt in PRISALIN_OBS_PLUGIN_DIR, by default the
// companion's obs-bridge folder) it connects to the companion's bridge pipe, reports its sources
// and state, answers requests, shows the captions it is sent, and streams the selected source's
// audio in real time: a 16 kHz mono 16-bit WAV file named by PRISALIN_OBS_WAV, else a tone whose
// loudness rises and falls. It keeps its streaming service in its own folder (as OBS keeps its
// profile); a private stream test switches it, pushes test data to the ingest and reports metrics
// measured from those sends, and restores it as asked. Commands: stream, record, drop, quit.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prisalin.Companion.Protocol;
using Prisalin.Companion.Transcription;

var pluginFolder = Environment.GetEnvironmentVariable("PRISALIN_OBS_PLUGIN_DIR") is { Length: > 0 } folder ? folder
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prisalin", "Companion", "obs-bridge");
var obs = new ObsStandIn(pluginFolder, Environment.GetEnvironmentVariable("PRISALIN_OBS_WAV"));
_ = Task.Run(obs.RunAsync);
while (Console.ReadLine() is { } command && command.Trim() != "quit")
{
    await obs.CommandAsync(command.Trim());
}
if (Console.IsInputRedirected) await Task.Delay(Timeout.Infinite);

internal sealed class ObsStandIn(string pluginFolder, string? wavPath)
{
    private const int SamplesPerFrame = 256;
    /// <summary>
    /// The source list is fixed at four entries with fixed uuids and flags. Real OBS reports the
    /// audio sources of its own scenes.
    /// </summary>
    private static readonly (string Uuid, string Name, bool Active, bool Missing)[] Sources =
    [
        ("0d3a5f5e-6c1b-4b7e-9a44-1f0c2a9b7d01", "Mic/Aux", true, false),
        ("5b8e2c47-93d0-4f61-8c2a-7e4d1b6a9f02", "Desktop Audio", true, false),
        ("a1c94e3b-2f7d-4d85-b6e0-3c9f8a1d5e03", "Music Player", false, false),
        ("e7f21b6c-8a34-4c9d-a1b5-6d2e9f0c4a04", "Old Headset", false, true),
    ];
    private static readonly string ServicePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "obs-studio-standin", "service.json");
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private JsonNode _service = File.Exists(ServicePath) ? JsonNode.Parse(File.ReadAllText(ServicePath))! : new JsonObject { ["service"] = "Twitch", ["server"] = "rtmp://live.twitch.tv/app", ["key"] = "live_standin_key" };
    private CancellationTokenSource? _testStream;
    private NamedPipeClientStream? _pipe;
    private string? _selected;
    private bool _streaming;
    private bool _recording;

    public async Task RunAsync()
    {
        while (true)
        {
            var version = Path.Combine(pluginFolder, "version.txt");
            if (!File.Exists(version))
            {
                // OBS without the bridge plugin never reaches the companion.
                await Task.Delay(2_000);
                continue;
            }
            try
            {
                await using var pipe = new NamedPipeClientStream(".", "Prisalin.Companion.ObsBridge.v1." + ObsBridgeIdentity.CurrentUserHash(), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(5_000);
                _pipe = pipe;
                Console.WriteLine($"Connected to the companion with bridge {File.ReadAllText(version).Trim()}.");
                // The obs_version sent here is a fixed value. Real OBS reports the version that is
                // actually running.
                await SendAsync(new { type = "hello", bridge_version = File.ReadAllText(version).Trim(), obs_version = "31.0.0", process_id = Environment.ProcessId });
                await SendAsync(new { type = "source_list", sources = Sources.Select(source => new { uuid = source.Uuid, name = source.Name, active = source.Active, missing = source.Missing }) });
                await SendStateAsync();
                await SendAsync(new { type = "health", ok = true, detail = "Bridge loaded." });
                using var audio = new CancellationTokenSource();
                var sending = SendAudioAsync(pipe, audio.Token);
                await ReadRequestsAsync(pipe);
                audio.Cancel();
                await sending;
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or ObjectDisposedException)
            {
            }
            _pipe = null;
            Console.WriteLine("Not connected to the companion; retrying.");
            await Task.Delay(2_000);
        }
    }

    public async Task CommandAsync(string command)
    {
        switch (command)
        {
            case "stream": _streaming = !_streaming; await SendStateAsync(); break;
            case "record": _recording = !_recording; await SendStateAsync(); break;
            case "drop": _pipe?.Dispose(); break;
            default: Console.WriteLine("Commands: stream, record, drop, quit"); break;
        }
        Console.WriteLine($"Streaming {_streaming}, recording {_recording}.");
    }

    private Task SendStateAsync() => SendAsync(new { type = "obs_state", streaming = _streaming, recording = _recording });

    private async Task SendAsync(object message)
    {
        if (_pipe is not { } pipe) return;
        await _writeLock.WaitAsync();
        try
        {
            await ObsBridgePipe.WriteAsync(pipe, message, CancellationToken.None);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadRequestsAsync(Stream pipe)
    {
        var length = new byte[4];
        while (true)
        {
            await pipe.ReadExactlyAsync(length);
            var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(length)];
            await pipe.ReadExactlyAsync(body);
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            var requestId = root.TryGetProperty("request_id", out var id) ? id.GetString() : null;
            switch (root.GetProperty("type").GetString())
            {
                case "select_source":
                    _selected = root.GetProperty("payload").GetProperty("uuid").GetString();
                    Console.WriteLine($"Selected source {_selected}.");
                    await SendAsync(new { type = "selection_state", request_id = requestId, uuid = _selected, ok = true });
                    break;
                case "caption":
                    Console.WriteLine($"[caption] {root.GetProperty("text").GetString()}");
                    break;
                case "stream_test_prepare":
                    await SendAsync(new { type = "stream_test_service_state", request_id = requestId, state = "saved", service = _service });
                    break;
                case "stream_test_start":
                    var payload = root.GetProperty("payload");
                    SetService(new JsonObject { ["service"] = "Prisalin private test", ["server"] = payload.GetProperty("server").GetString(), ["key"] = payload.GetProperty("key").GetString() });
                    _streaming = true;
                    _testStream = new CancellationTokenSource();
                    _ = PushTestStreamAsync(_service["server"] + "/" + _service["key"], _testStream.Token);
                    await SendAsync(new { type = "stream_test_service_state", request_id = requestId, state = "running", session_id = payload.GetProperty("session_id").GetString() });
                    await SendStateAsync();
                    break;
                case "stream_test_stop":
                    _testStream?.Cancel();
                    _streaming = false;
                    SetService(JsonNode.Parse(root.GetProperty("payload").GetProperty("service").GetRawText())!);
                    await SendAsync(new { type = "stream_test_service_state", request_id = requestId, state = "restored", service = _service });
                    await SendStateAsync();
                    break;
            }
        }
    }

    private void SetService(JsonNode service)
    {
        _service = service;
        Directory.CreateDirectory(Path.GetDirectoryName(ServicePath)!);
        File.WriteAllText(ServicePath, service.ToJsonString());
        Console.WriteLine($"Streaming service: {service.ToJsonString()}");
    }

    /// <summary>
    /// Sends about 2.5 Mbit/s of test data to the ingest each second and reports what the sends
    /// achieved: frames that did not fit in the second they belonged to count as dropped.
    /// </summary>
    private async Task PushTestStreamAsync(string ingest, CancellationToken cancellationToken)
    {
        using var http = new HttpClient();
        long total = 0, dropped = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var chunk = new byte[280_000 + Random.Shared.Next(70_000)];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The test stream posts random bytes over HTTP to server/key. Real OBS publishes
                // encoded audio and video to the ingest over RTMP, so the bitrate and congestion
                // reported here come only from how long each post takes.
                var sent = (await http.PostAsync(ingest, new ByteArrayContent(chunk), cancellationToken)).IsSuccessStatusCode;
                var seconds = clock.Elapsed.TotalSeconds;
                total += 30;
                // Frame counts are invented here: each post counts as 30 frames, and every full
                // second past one is charged as 30 dropped frames. A post of 1.5 s counts 15
                // dropped frames, and a failed post counts all 30.
                dropped += sent ? Math.Max(0, (long)((seconds - 1) * 30)) : 30;
                await SendAsync(new { type = "stream_test_metrics", bitrate_kbps = sent ? chunk.Length * 8 / 1000.0 / Math.Max(1, seconds) : 0, dropped_frames = dropped, total_frames = total, congestion = Math.Min(1, seconds) });
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, 1 - seconds)), cancellationToken);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException)
        {
        }
    }

    /// <summary>Sends 16 ms frames of the selected source, paced by the clock so the rate stays real.</summary>
    private async Task SendAudioAsync(Stream pipe, CancellationToken cancellationToken)
    {
        // Audio comes from a looped WAV file or a generated 440 Hz tone whose loudness swells, not
        // from capturing the selected source as OBS does. The WAV's format is never read; a fixed
        // 44 bytes are skipped as its header.
        var wav = wavPath is { Length: > 0 } ? File.ReadAllBytes(wavPath).AsMemory(44) : ReadOnlyMemory<byte>.Empty;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        uint sequence = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(16));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            for (; sequence * SamplesPerFrame * 1_000_000L / 16_000 < clock.Elapsed.TotalMicroseconds; sequence++)
            {
                if (!Guid.TryParse(_selected, out var source)) continue;
                var pcm = new byte[SamplesPerFrame * 2];
                for (var index = 0; index < SamplesPerFrame; index++)
                {
                    var sample = sequence * SamplesPerFrame + index;
                    short value = wav.IsEmpty
                        ? (short)(Math.Sin(2 * Math.PI * 440 * sample / 16_000) * 12_000 * (0.55 + 0.45 * Math.Sin(2 * Math.PI * sample / 64_000)))
                        : BinaryPrimitives.ReadInt16LittleEndian(wav.Span[(int)(sample % (wav.Length / 2) * 2)..]);
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), value);
                }
                var frame = ProtocolV1.EncodeAudio(new AudioFrame(Guid.Empty, source, sequence, (ulong)(sequence * SamplesPerFrame * 1_000_000L / 16_000), true, false, pcm));
                var length = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)frame.Length);
                await _writeLock.WaitAsync(cancellationToken);
                try
                {
                    await pipe.WriteAsync(length, cancellationToken);
                    await pipe.WriteAsync(frame, cancellationToken);
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }
    }
}

/*
 * Tests ObsBridgePipe by playing the OBS bridge as a NamedPipeClientStream. A random hash makes
 * the pipe name unique for each test instance. The fixture records every JSON message given to the
 * message callback, the first audio payload, and one semaphore release per connection, so tests
 * wait on these rather than polling. Frames on the pipe are a four-byte little-endian length
 * followed by the body, as ReadFrameAsync and the raw audio write show.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using Prisalin.Companion.Protocol;
using Prisalin.Companion.Transcription;

namespace Prisalin.Companion.Tests;

public sealed class ObsBridgePipeTests : IAsyncLifetime
{
    private readonly string _hash = Guid.NewGuid().ToString("N");
    private readonly List<JsonElement> _messages = [];
    /// <summary>
    /// Continuations run asynchronously so the awaiting test does not resume on the thread that
    /// delivered the audio.
    /// </summary>
    private readonly TaskCompletionSource<byte[]> _audio = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _received = new(0);
    private readonly SemaphoreSlim _connected = new(0);
    private ObsBridgePipe _pipe = null!;

    public Task InitializeAsync()
    {
        // The message callback locks the list and releases _received once per message, so each
        // wait matches one delivered message.
        _pipe = new ObsBridgePipe(_hash, message => { lock (_messages) _messages.Add(message); _received.Release(); return Task.CompletedTask; }, audio => { _audio.TrySetResult(audio.ToArray()); return Task.CompletedTask; });
        _pipe.ConnectionChanged += connected => { if (connected) _connected.Release(); };
        _pipe.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _pipe.DisposeAsync();

    private async Task<NamedPipeClientStream> ConnectAsync()
    {
        // The listener opens its next single instance only after the previous connection closed.
        await Task.Delay(200);
        var client = new NamedPipeClientStream(".", "Prisalin.Companion.ObsBridge.v1." + _hash, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5_000);
        // Waits for ConnectionChanged(true), so the server has accepted this client before the
        // test writes to it.
        Assert.True(await _connected.WaitAsync(5_000));
        return client;
    }

    private static async Task<JsonElement> ReadFrameAsync(Stream stream)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length);
        var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(length)];
        await stream.ReadExactlyAsync(body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    [Fact]
    public async Task AllowedMessageAndAudioFrameBothArrive()
    {
        await using var client = await ConnectAsync();
        await ObsBridgePipe.WriteAsync(client, new { type = "hello", bridge_version = "1.0.0" }, default);
        var audio = ProtocolV1.EncodeAudio(ProtocolTests.Frame(5));
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)audio.Length);
        await client.WriteAsync(length);
        await client.WriteAsync(audio);

        // A JSON message and an audio frame sent on the same connection must each reach their own
        // callback.
        Assert.True(await _received.WaitAsync(5_000));
        Assert.Equal("1.0.0", _messages.Single().GetProperty("bridge_version").GetString());
        Assert.Equal(audio, await _audio.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task DisallowedTypeOrZeroLengthEndsOnlyThatConnection()
    {
        await using (var first = await ConnectAsync())
        {
            await ObsBridgePipe.WriteAsync(first, new { type = "run_script" }, default);
            // A disallowed message type must close the connection, so the next read returns 0
            // bytes at end of stream.
            Assert.Equal(0, await first.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        }
        await using (var second = await ConnectAsync())
        {
            // Four zero bytes declare a zero-length frame, which must also end the connection.
            await second.WriteAsync(new byte[4]);
            Assert.Equal(0, await second.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        }
        // A third connection still delivers messages, so only the offending connections were
        // closed.
        await using var third = await ConnectAsync();
        await ObsBridgePipe.WriteAsync(third, new { type = "health" }, default);
        Assert.True(await _received.WaitAsync(5_000));
        Assert.Equal("health", _messages.Single().GetProperty("type").GetString());
    }

    [Fact]
    public async Task RequestGetsItsReplyAndTimesOutWithoutOne()
    {
        await using var client = await ConnectAsync();
        var request = _pipe.RequestAsync("select_source", new { uuid = "mic" }, TimeSpan.FromSeconds(5));
        var sent = await ReadFrameAsync(client);
        Assert.Equal("mic", sent.GetProperty("payload").GetProperty("uuid").GetString());
        // The reply carries back the request_id read from the sent frame, and that id is what
        // completes the pending request.
        await ObsBridgePipe.WriteAsync(client, new { type = "selection_state", request_id = sent.GetProperty("request_id").GetString(), ok = true }, default);
        Assert.True((await request).GetProperty("ok").GetBoolean());

        // With no reply within 200 ms, the request ends in cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _pipe.RequestAsync("select_source", new { }, TimeSpan.FromMilliseconds(200)));
    }
}

/*
 * Keeps one authenticated WebSocket session open to the Prisalin server and carries microphone
 * audio and JSON messages over it. ConnectAsync opens the socket, sends a hello describing the
 * audio format, and checks the hello_ack before starting three background loops: audio sending,
 * receiving and heartbeats. All three loops run under one linked cancellation source, so a failure
 * in any of them stops the others and raises Disconnected. Audio callers only enqueue frames, and
 * the audio loop sends them. Every socket send goes through one lock, because a WebSocket accepts
 * only one send at a time.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Prisalin.Companion.Protocol;
namespace Prisalin.Companion.Core;
public sealed class CompanionSocket : IAsyncDisposable {
    private ClientWebSocket? _socket;
    /// <summary>
    /// Holds up to 250 frames; the writer never blocks, because QueueEncodedAudio evicts instead of
    /// waiting. SendAudioAsync reads, and so does an eviction, at the same time.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> _audio = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(250) { FullMode = BoundedChannelFullMode.Wait, SingleReader = false });
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly List<Task> _backgroundTasks = [];
    private CancellationTokenSource? _lifetime;
    private long _droppedFrames;
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);
    public Guid SessionId { get; private set; }
    public event Func<ServerEnvelope, Task>? MessageReceived;
    public event Action<Exception>? Disconnected;
    public async Task ConnectAsync(DeviceCredential credential, string companionVersion, string pluginVersion, string obsVersion, CancellationToken cancellationToken) {
        _socket = new ClientWebSocket();
        // The device id and secret travel as a header on the upgrade request, so the server
        // authenticates the device before any message is sent.
        _socket.Options.SetRequestHeader("Authorization", $"PrisalinDevice {credential.DeviceId}.{credential.DeviceSecret}");
        var host = new Uri(credential.Host);
        if (host.Scheme != Uri.UriSchemeHttps && !(host.Scheme == Uri.UriSchemeHttp && host.IsLoopback)) {
            throw new InvalidDataException("Companion transport requires HTTPS unless this credential was issued for localhost.");
        }
        var builder = new UriBuilder(host) { Scheme = host.Scheme == Uri.UriSchemeHttps ? "wss" : "ws", Path = "/plugins/prisalin_transcription/live" };
        await _socket.ConnectAsync(builder.Uri, cancellationToken);
        var hello = new { companion_version = companionVersion, plugin_version = pluginVersion, obs_version = obsVersion, capabilities = credential.Capabilities, audio = new { format = "pcm_s16le", sample_rate = 16000, channels = 1, frame_ms = 16 } };
        var body = ProtocolV1.EncodeEnvelope("hello", hello);
        await _socket.SendAsync(new ArraySegment<byte>(body), WebSocketMessageType.Text, true, cancellationToken);
        var acknowledgement = await ReceiveMessageAsync(_socket, cancellationToken);
        // The session starts only when the first reply is a hello_ack with this protocol version
        // and a session id. Any other first message ends ConnectAsync with an exception and starts
        // no loops.
        if (acknowledgement.Type != "hello_ack" || acknowledgement.Version != ProtocolV1.Version || acknowledgement.SessionId is null) {
            throw new InvalidDataException("Prisalin returned an incompatible companion handshake.");
        }
        SessionId = acknowledgement.SessionId.Value;
        // The loops watch this linked source, so either the caller's token or a failure inside
        // RunGuardedAsync stops all of them.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _backgroundTasks.Add(Task.Run(() => RunGuardedAsync(SendAudioAsync, _lifetime.Token), _lifetime.Token));
        _backgroundTasks.Add(Task.Run(() => RunGuardedAsync(ReceiveAsync, _lifetime.Token), _lifetime.Token));
        _backgroundTasks.Add(Task.Run(() => RunGuardedAsync(SendHeartbeatsAsync, _lifetime.Token), _lifetime.Token));
    }
    public bool QueueAudio(AudioFrame frame) => QueueEncodedAudio(ProtocolV1.EncodeAudio(frame));
    public bool QueueEncodedAudio(ReadOnlyMemory<byte> encoded) {
        // Frames are rejected unless their length falls between the header size and 6464 bytes and
        // they begin with the LACP magic. A false return means the frame was not queued.
        if (encoded.Length is < ProtocolV1.AudioHeaderBytes or > 6464 || !encoded.Span.Slice(0, 4).SequenceEqual("LACP"u8)) {
            return false;
        }
        if (_audio.Writer.TryWrite(encoded)) {
            return true;
        }
        // When the queue is full, the oldest frame is evicted and counted in DroppedFrames, so the
        // newest audio wins.
        _audio.Reader.TryRead(out _);
        Interlocked.Increment(ref _droppedFrames);
        return _audio.Writer.TryWrite(encoded);
    }
    public bool QueueBridgeAudio(ReadOnlyMemory<byte> encoded) {
        if (encoded.Length < ProtocolV1.AudioHeaderBytes || !encoded.Span.Slice(0, 4).SequenceEqual("LACP"u8)) {
            return false;
        }
        // The frame is copied, so the caller's buffer is not changed when the session id is
        // stamped in.
        var bridged = encoded.ToArray();
        // Overwrites bytes 20 to 35 of the copy with this connection's SessionId in big-endian
        // order, before the frame passes the same checks as any other frame.
        SessionId.TryWriteBytes(bridged.AsSpan(20, 16), true, out _);
        return QueueEncodedAudio(bridged);
    }
    /// <summary>
    /// Fails at once if the socket is not open. Otherwise the envelope waits behind any audio or
    /// heartbeat send that holds the lock.
    /// </summary>
    public async Task SendAsync(string type, object payload, Guid? sessionId, CancellationToken cancellationToken) {
        if (_socket?.State != WebSocketState.Open) {
            throw new InvalidOperationException("Prisalin is not connected.");
        }
        await SendLockedAsync(ProtocolV1.EncodeEnvelope(type, payload, sessionId), WebSocketMessageType.Text, cancellationToken);
    }
    private async Task SendAudioAsync(CancellationToken cancellationToken) {
        await foreach (var body in _audio.Reader.ReadAllAsync(cancellationToken)) {
            // Frames dequeued while the socket is not open are dropped, so the queue keeps
            // draining instead of filling up.
            if (_socket?.State != WebSocketState.Open) {
                continue;
            }
            await SendLockedAsync(body, WebSocketMessageType.Binary, cancellationToken);
        }
    }
    private async Task SendLockedAsync(ReadOnlyMemory<byte> body, WebSocketMessageType type, CancellationToken cancellationToken) {
        await _sendLock.WaitAsync(cancellationToken);
        try {
            // The state is checked again after the lock is taken, because the socket may have
            // closed while this call was waiting.
            if (_socket?.State == WebSocketState.Open) {
                await _socket.SendAsync(body, type, true, cancellationToken);
            }
        } finally {
            _sendLock.Release();
        }
    }
    private async Task ReceiveAsync(CancellationToken cancellationToken) {
        // Handlers are awaited one at a time, so a slow MessageReceived handler delays reading the
        // next message.
        while (_socket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested) {
            var envelope = await ReceiveMessageAsync(_socket, cancellationToken);
            if (MessageReceived is not null) {
                await MessageReceived(envelope);
            }
        }
    }
    private async Task SendHeartbeatsAsync(CancellationToken cancellationToken) {
        // Sends a ping carrying the session id every 8 seconds. A failed ping ends the whole
        // session through RunGuardedAsync.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(8));
        while (await timer.WaitForNextTickAsync(cancellationToken)) {
            await SendAsync("ping", new { }, SessionId, cancellationToken);
        }
    }
    /// <summary>
    /// A cancellation is ignored only when this loop's own token was cancelled. Any other exception
    /// cancels the shared lifetime, stopping the other loops, and is reported through Disconnected.
    /// </summary>
    private async Task RunGuardedAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken) {
        try {
            await operation(cancellationToken);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        } catch (Exception exception) {
            _lifetime?.Cancel();
            Disconnected?.Invoke(exception);
        }
    }
    /// <summary>
    /// Reads 8192-byte chunks until EndOfMessage and joins fragments into one buffer. The size
    /// limit is checked after every chunk, so an oversized message fails before it is fully read. A
    /// Close frame ends the read with EndOfStreamException.
    /// </summary>
    private static async Task<ServerEnvelope> ReceiveMessageAsync(ClientWebSocket socket, CancellationToken cancellationToken) {
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) {
                throw new EndOfStreamException("Prisalin closed the companion connection.");
            }
            body.Write(buffer, 0, result.Count);
            if (body.Length > ProtocolV1.MaxJsonBytes) {
                throw new InvalidDataException("Prisalin message exceeds the protocol limit.");
            }
        } while (!result.EndOfMessage);
        if (result.MessageType != WebSocketMessageType.Text) {
            throw new InvalidDataException("Unexpected binary message from Prisalin.");
        }
        return JsonSerializer.Deserialize<ServerEnvelope>(body.ToArray(), ProtocolV1.JsonOptions) ?? throw new InvalidDataException("Prisalin message is invalid.");
    }
    /// <summary>
    /// Cancels the loops first, then tries a normal close and waits for the loops to finish, and
    /// only then disposes the socket, the token source and the lock that the loops still use.
    /// </summary>
    public async ValueTask DisposeAsync() {
        _lifetime?.Cancel();
        if (_socket?.State == WebSocketState.Open) {
            try {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "companion_exit", CancellationToken.None);
            } catch (WebSocketException) {
            }
        }
        try {
            await Task.WhenAll(_backgroundTasks);
        } catch (OperationCanceledException) {
        }
        _socket?.Dispose();
        _lifetime?.Dispose();
        _sendLock.Dispose();
    }
}

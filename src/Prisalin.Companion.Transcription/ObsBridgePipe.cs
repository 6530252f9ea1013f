/*
 * Runs a named-pipe server, restricted to the current user and allowing one connection at a time,
 * that exchanges frames with an OBS client; each frame is a 4-byte little-endian length followed
 * by that many bytes. The listen loop accepts a client, stores it in the shared connection field
 * and raises ConnectionChanged, then reads frames until the client fails or closes, after which it
 * clears the field and waits for the next client. Each inbound frame is either an audio frame,
 * passed to the audio callback, or a JSON message whose type must be on the allow-list. A JSON
 * reply carrying a pending request_id completes that request and is also passed to the message
 * callback. Outbound sends go through one write lock, and DisposeAsync cancels the loop and every
 * pending request.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.Transcription;

/// <summary>
/// Maintains the authenticated non-administrative OBS bridge channel. Its endpoint derives
/// only from the current user's identity hash and a stable versioned namespace.
/// </summary>
public sealed class ObsBridgePipe : IAsyncDisposable
{
    /// <summary>
    /// A JSON frame whose "type" is absent or not in this set is rejected, which ends the current
    /// connection instead of forwarding the message.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new()
    {
        "hello", "source_list", "source_state", "selection_state", "obs_state", "health",
        "stream_test_service_state", "stream_test_metrics"
    };

    private readonly string _pipeName;
    private readonly Func<JsonElement, Task> _onMessage;
    private readonly Func<ReadOnlyMemory<byte>, Task> _onAudio;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Pending RequestAsync calls keyed by their GUID text; the read loop removes an entry when a
    /// reply with the same request_id arrives, and RequestAsync removes it again when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _requests = new();
    private Task? _loop;
    /// <summary>
    /// Set only while a client is connected; SendAsync reads a snapshot of it, so a null value
    /// makes sends return false.
    /// </summary>
    private Stream? _connection;

    public ObsBridgePipe(
        string userSidHash,
        Func<JsonElement, Task> onMessage,
        Func<ReadOnlyMemory<byte>, Task> onAudio)
    {
        _pipeName = "Prisalin.Companion.ObsBridge.v1." + userSidHash;
        _onMessage = onMessage;
        _onAudio = onAudio;
    }

    public event Action<bool>? ConnectionChanged;

    public void Start()
    {
        // The ??= makes a repeated Start call reuse the first loop instead of starting a second
        // listener.
        _loop ??= Task.Run(() => ListenAsync(_lifetime.Token));
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The instance limit of 1 allows only one connected client; a fresh server instance
            // with 64 KiB buffers is created after each disconnect.
            await using var pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                65_536,
                65_536);
            // On cancellation this throws OperationCanceledException out of the loop, which
            // DisposeAsync absorbs.
            await pipe.WaitForConnectionAsync(cancellationToken);
            _connection = pipe;
            ConnectionChanged?.Invoke(true);
            try
            {
                await ReadConnectionAsync(pipe, cancellationToken);
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // An invalid or abruptly closed client frame ends only that connection.
            }
            finally
            {
                // Cleared before ConnectionChanged(false) is raised, so handlers reacting to the
                // disconnect already see SendAsync return false.
                _connection = null;
                ConnectionChanged?.Invoke(false);
            }
        }
    }

    private async Task ReadConnectionAsync(Stream stream, CancellationToken cancellationToken)
    {
        var lengthBytes = new byte[4];
        while (!cancellationToken.IsCancellationRequested)
        {
            await ReadExactlyAsync(stream, lengthBytes, cancellationToken);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes);
            // Zero and over-limit lengths are rejected before the buffer is allocated, so the
            // declared length cannot drive an oversized allocation.
            if (length is 0 or > ProtocolV1.MaxJsonBytes)
            {
                throw new InvalidDataException("OBS bridge message exceeds its limit.");
            }
            var message = new byte[length];
            await ReadExactlyAsync(stream, message, cancellationToken);
            // Frames starting with the ASCII bytes "LACP" skip JSON parsing; the whole frame,
            // prefix included, goes to the audio callback.
            if (length >= 4 && message.AsSpan(0, 4).SequenceEqual("LACP"u8))
            {
                if (length > 6_464)
                {
                    throw new InvalidDataException("OBS audio frame exceeds its limit.");
                }
                await _onAudio(message);
                continue;
            }
            using var json = JsonDocument.Parse(message);
            var type = json.RootElement.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
            if (type is null || !AllowedTypes.Contains(type))
            {
                throw new InvalidDataException("OBS bridge message type is not allowed.");
            }
            // Cloning detaches the element from the JsonDocument, which is disposed at the end of
            // this iteration, so the callback and a completed request can keep using it.
            var clone = json.RootElement.Clone();
            // A matching reply completes the waiting request and is still forwarded to _onMessage;
            // a request_id that is not a string or not pending is ignored here.
            if (clone.TryGetProperty("request_id", out var requestId)
                && requestId.ValueKind == JsonValueKind.String
                && _requests.TryRemove(requestId.GetString()!, out var pending))
            {
                pending.TrySetResult(clone);
            }
            await _onMessage(clone);
        }
    }

    /// <summary>Writes one length-prefixed envelope; a torn write is an error by contract.</summary>
    public static async Task WriteAsync(Stream stream, object message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, ProtocolV1.JsonOptions);
        if (body.Length > ProtocolV1.MaxJsonBytes)
        {
            throw new InvalidDataException("Companion IPC message exceeds its limit.");
        }
        var length = new byte[4];
        // For example, a 200-byte body is preceded by the bytes C8 00 00 00.
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)body.Length);
        await stream.WriteAsync(length, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false instead of throwing when no client is connected, when the connection changed
    /// meanwhile, or when the write raises an IOException.
    /// </summary>
    public async Task<bool> SendAsync(object message, CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        if (connection is null)
        {
            return false;
        }
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock because the connection may have closed or been replaced
            // while this call waited.
            if (!ReferenceEquals(connection, _connection))
            {
                return false;
            }
            await WriteAsync(connection, message, cancellationToken);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends a version-1 command envelope and awaits the same request identity. A deadline
    /// prevents an ignored OBS command from waiting indefinitely.
    /// </summary>
    public async Task<JsonElement> RequestAsync(
        string type,
        object payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var requestIdText = Guid.NewGuid().ToString();
        // RunContinuationsAsynchronously stops the caller's continuation from running inline on
        // the pipe read loop when the reply completes it.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_requests.TryAdd(requestIdText, completion))
        {
            throw new InvalidOperationException("OBS request identity could not be reserved.");
        }
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        // A timeout or caller cancellation cancels the completion, so awaiting it throws a
        // cancellation exception instead of waiting forever.
        using var registration = timeoutSource.Token.Register(() => completion.TrySetCanceled(timeoutSource.Token));
        try
        {
            if (!await SendAsync(new { type, request_id = requestIdText, payload }, timeoutSource.Token))
            {
                throw new InvalidOperationException("OBS is not connected to Prisalin Companion.");
            }
            return await completion.Task;
        }
        finally
        {
            // Runs on every outcome, including timeouts and send failures, so abandoned request
            // identities do not stay in the dictionary.
            _requests.TryRemove(requestIdText, out _);
        }
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than requested, so this loops; a zero return means
            // the peer closed partway through a frame.
            var count = await stream.ReadAsync(buffer[read..], cancellationToken);
            if (count == 0)
            {
                throw new EndOfStreamException();
            }
            read += count;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the listen loop and any pending connection wait; the pending
        // requests are then cancelled so their callers are released.
        _lifetime.Cancel();
        foreach (var pending in _requests.Values)
        {
            pending.TrySetCanceled();
        }
        _requests.Clear();
        if (_loop is not null)
        {
            try
            {
                await _loop;
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                // A client that closes while the listener stops ends the read with an IOException.
            }
        }
        // Disposed only after the loop has been awaited, so the loop no longer observes the
        // lifetime token.
        _writeLock.Dispose();
        _lifetime.Dispose();
    }
}

/*
 * Gives one plugin HTTP posts and a self-reconnecting WebSocket to the paired Prisalin host. Both
 * go through PluginUri, which checks that each path stays under /plugins/<id>/ and moves it onto
 * the paired host. The credential is read from the runtime on every call and every loop turn, so
 * pairing or unpairing takes effect without building a new transport. RunLiveJsonAsync hands each
 * open socket to the caller's callback inside a LiveChannel. The channel lets only one send run at
 * a time and rebuilds fragmented text frames into whole messages under the protocol size cap.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.App;

/// <summary>
/// A plugin's view of the paired Prisalin connection: only its own routes under
/// /plugins/&lt;id&gt;/, with the device credential kept inside the runtime.
/// </summary>
internal sealed class CompanionPluginTransport(CompanionRuntime runtime, string pluginId) : ICompanionPluginTransport
{
    /// <summary>
    /// Builds a new Uri from the current credential on each read, and throws while unpaired rather
    /// than returning a placeholder.
    /// </summary>
    public Uri PrisalinBaseUri => runtime.Credential is { } credential ? new Uri(credential.Host) : throw new InvalidOperationException("Prisalin Companion is not paired.");
    public bool IsAuthenticated => runtime.Credential is not null;

    public async Task<CompanionPluginHttpResponse> PostJsonAsync(string relativePath, object payload, CancellationToken cancellationToken = default)
    {
        // The path is checked before pairing, so a bad path throws ArgumentException even while
        // unpaired.
        var target = PluginUri(relativePath);
        var credential = runtime.Credential ?? throw new InvalidOperationException("Prisalin Companion is not paired.");
        // Serializing with the payload's runtime type keeps every property of anonymous or derived
        // objects that a static object type would lose.
        using var request = new HttpRequestMessage(HttpMethod.Post, target)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType(), ProtocolV1.JsonOptions)) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
        };
        // Scheme PrisalinDevice with "deviceId.secret", the same form the live socket sends in its
        // header.
        request.Headers.Authorization = new AuthenticationHeaderValue("PrisalinDevice", $"{credential.DeviceId}.{credential.DeviceSecret}");
        // A non-success status is not thrown; the caller gets the numeric code and the body text
        // and decides.
        using var response = await CompanionRuntime.Http.SendAsync(request, cancellationToken);
        return new CompanionPluginHttpResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Keeps the plugin's live socket up until cancelled: it waits while unpaired, and after a
    /// drop or failure reconnects with a growing delay of at most 30 seconds.
    /// </summary>
    public async Task RunLiveJsonAsync(string relativePath, Func<ICompanionPluginLiveChannel, CancellationToken, Task> connected, Action<CompanionPluginLiveStatus> status, CancellationToken cancellationToken = default)
    {
        // The result is thrown away; the call only makes an invalid path fail at once instead of
        // after waiting for pairing.
        PluginUri(relativePath);
        // Counts consecutive failed or ended connections; it picks the Connecting or Reconnecting
        // label and sets the backoff.
        var attempt = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The credential is read again on each turn, so a new pairing is picked up within
                // one loop.
                if (runtime.Credential is not { } credential)
                {
                    status(new(CompanionPluginLiveState.WaitingForPairing, "Waiting for Prisalin Companion to be paired."));
                    // Polls every 2 seconds while unpaired; the attempt count is unchanged, so
                    // pairing is followed by a plain Connecting.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    continue;
                }
                status(new(attempt == 0 ? CompanionPluginLiveState.Connecting : CompanionPluginLiveState.Reconnecting, "Connecting to Prisalin…", attempt));
                try
                {
                    using var socket = new ClientWebSocket();
                    socket.Options.SetRequestHeader("Authorization", $"PrisalinDevice {credential.DeviceId}.{credential.DeviceSecret}");
                    var builder = new UriBuilder(PluginUri(relativePath)) { Scheme = credential.Host.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws" };
                    await socket.ConnectAsync(builder.Uri, cancellationToken);
                    // Reset after a successful connect, so a later drop starts the backoff again
                    // from its shortest delay.
                    attempt = 0;
                    status(new(CompanionPluginLiveState.Connected, "Connected to Prisalin."));
                    await connected(new LiveChannel(socket), cancellationToken);
                    // The callback returning normally counts as a drop; the attempt is raised so
                    // the loop waits and reconnects.
                    status(new(CompanionPluginLiveState.Reconnecting, "The live connection ended.", ++attempt));
                }
                catch (Exception exception) when (exception is WebSocketException or IOException or InvalidDataException or HttpRequestException)
                {
                    // Only these network and data errors are retried; any other exception ends the
                    // method.
                    status(new(CompanionPluginLiveState.Reconnecting, exception.Message, ++attempt));
                }
                // Delay in seconds is min(30, 2^min(attempt, 5)): attempt 1 waits 2, 2 waits 4, 3
                // waits 8, 4 waits 16, and 5 or more waits 30. Attempt is at least 1 here, so
                // there is always a wait.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt, 5))), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        // Reached after this token is cancelled, whether the cancellation came during a delay, a
        // connect or the callback.
        status(new(CompanionPluginLiveState.Stopped, "Stopped."));
    }

    /// <summary>
    /// Resolves a path under this plugin's own routes; an absolute path, or one that escapes them
    /// through "..", is refused.
    /// </summary>
    private Uri PluginUri(string relativePath)
    {
        // The trailing slash makes the prefix check reject sibling routes such as /plugins/<id>x/.
        var root = $"/plugins/{pluginId}/";
        // Absolute URIs, rooted paths and backslashes are refused before resolving.
        if (Uri.TryCreate(relativePath, UriKind.Absolute, out _) || relativePath.StartsWith('/') || relativePath.Contains('\\'))
        {
            throw new ArgumentException("Plugin paths must be relative to the plugin's own routes.", nameof(relativePath));
        }
        // Resolving against a placeholder base lets Uri remove dot segments, e.g. "a/../../x"
        // becomes /plugins/x, which then fails the prefix check.
        var target = new Uri(new Uri("http://plugin.invalid" + root), relativePath);
        if (!target.AbsolutePath.StartsWith(root, StringComparison.Ordinal))
        {
            throw new ArgumentException("Plugin paths must stay within the plugin's own routes.", nameof(relativePath));
        }
        // When paired, only the checked path and query are kept on the host's scheme and
        // authority, replacing any path in the host. When unpaired, the placeholder URI is
        // returned, and both callers only use it for validation.
        return runtime.Credential is { } credential ? new Uri(new Uri(credential.Host), target.PathAndQuery) : target;
    }

    /// <summary>
    /// Wraps one socket for the time the connected callback runs.
    /// </summary>
    private sealed class LiveChannel(ClientWebSocket socket) : ICompanionPluginLiveChannel
    {
        /// <summary>
        /// ClientWebSocket allows one send in progress at a time, so concurrent SendJsonAsync calls
        /// wait their turn here.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task SendJsonAsync(object payload, CancellationToken cancellationToken = default)
        {
            // Serialization happens before taking the lock, so the lock covers only the send
            // itself.
            var body = JsonSerializer.SerializeToUtf8Bytes(payload, payload.GetType(), ProtocolV1.JsonOptions);
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                // Each payload goes out as one complete text message.
                await socket.SendAsync(body, WebSocketMessageType.Text, true, cancellationToken);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Yields one string for each complete text message, until the peer closes, the socket
        /// leaves the Open state or the token cancels.
        /// </summary>
        public async IAsyncEnumerable<string> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Messages longer than 8 KiB arrive over several receives and build up in body.
            var buffer = new byte[8192];
            using var body = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                // A close frame ends the enumeration quietly instead of throwing.
                if (result.MessageType == WebSocketMessageType.Close) yield break;
                body.Write(buffer, 0, result.Count);
                // The same 64 KiB cap as the companion socket, so a peer cannot grow the buffer.
                if (body.Length > ProtocolV1.MaxJsonBytes) throw new InvalidDataException("Prisalin message exceeds the protocol limit.");
                // Fragments keep building up until the final one arrives.
                if (!result.EndOfMessage) continue;
                // Binary messages are still assembled and checked against the cap, but are dropped
                // instead of yielded.
                if (result.MessageType == WebSocketMessageType.Text) yield return System.Text.Encoding.UTF8.GetString(body.ToArray());
                // Clears the stream so the next message starts empty.
                body.SetLength(0);
            }
        }
    }
}

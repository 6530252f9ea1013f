/*
 * Tests the pairing client, the credential store and the companion socket without a real Prisalin
 * server. HTTP goes through Handler, which answers each request with a given function, so a
 * handler that throws proves that no request was sent. WritePackage writes a bootstrap file with a
 * chosen format, expiry and URLs. The socket test runs an HttpListener WebSocket on a loopback
 * port, plays the server's side of the hello exchange and reads back the binary frames that the
 * socket queued.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Prisalin.Companion.Core;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.Tests;

public sealed class CoreTests
{
    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => respond(request);
    }

    private static string WritePackage(string format = "prisalin-companion-bootstrap-v1", long expiresInMs = 60_000, string exchange = "http://127.0.0.1:5000/pair", string host = "http://127.0.0.1:5000")
    {
        var path = Path.GetTempFileName();
        // The expiry is absolute: the current Unix time in milliseconds plus expiresInMs. With the
        // default this is one minute from now, and with -1000 it is one second ago.
        File.WriteAllText(path, JsonSerializer.Serialize(new PairingBootstrap(format, "tok", host, exchange, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + expiresInMs, 1), ProtocolV1.JsonOptions));
        return path;
    }

    [Theory]
    [InlineData("prisalin-companion-bootstrap-v1", -1_000, "https://prisalin.example/pair", "https://prisalin.example", "expired")]
    [InlineData("prisalin-companion-bootstrap-v0", 60_000, "https://prisalin.example/pair", "https://prisalin.example", "incompatible")]
    [InlineData("prisalin-companion-bootstrap-v1", 60_000, "http://prisalin.example/pair", "http://prisalin.example", "HTTPS")]
    [InlineData("prisalin-companion-bootstrap-v1", 60_000, "https://other.example/pair", "https://prisalin.example", "HTTPS")]
    public async Task Pairing_RefusesBadPackagesBeforeSending(string format, long expiresInMs, string exchange, string host, string reason)
    {
        var client = new PairingClient(new HttpClient(new Handler(_ => throw new InvalidOperationException("sent"))));
        // An InvalidDataException, not the handler's InvalidOperationException, shows the package
        // was refused before anything was sent.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.PairAsync(WritePackage(format, expiresInMs, exchange, host), new { }, default));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public async Task Pairing_ExchangesTheTokenForACredential()
    {
        string? sent = null;
        var client = new PairingClient(new HttpClient(new Handler(async request =>
        {
            sent = await request.Content!.ReadAsStringAsync();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"device_id":"d1","device_secret":"s1","host":"http://127.0.0.1:5000","capabilities":["captions"],"protocol_version":1}""") };
        })));
        var credential = await client.PairAsync(WritePackage(), new { name = "desk" }, default);

        Assert.Equal(("d1", "s1", "http://127.0.0.1:5000", 1), (credential.DeviceId, credential.DeviceSecret, credential.Host, credential.ProtocolVersion));
        Assert.Equal(["captions"], credential.Capabilities);
        // The request body is the package's token plus the device object exactly as passed in.
        Assert.Equal("""{"token":"tok","device":{"name":"desk"}}""", sent);
    }

    [Fact]
    public async Task Pairing_ServerErrorCarriesItsBody()
    {
        var client = new PairingClient(new HttpClient(new Handler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("token already used") }))));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.PairAsync(WritePackage(), new { }, default));
        Assert.Equal("Pairing failed: token already used", error.Message);
    }

    [Fact]
    public void CredentialStore_RoundTripsAndKeepsTheInstallId()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new SecureCredentialStore(root);
        store.Save(new DeviceCredential("d1", "s1", "https://prisalin.example", ["captions"], 1));

        var loaded = new SecureCredentialStore(root).Load()!;
        Assert.Equal(("d1", "s1", "https://prisalin.example"), (loaded.DeviceId, loaded.DeviceSecret, loaded.Host));
        Assert.Equal(["captions"], loaded.Capabilities);
        // The secret must not appear in plain text in the file on disk.
        Assert.DoesNotContain("s1", File.ReadAllText(Path.Combine(root, "device.credential")));
        var installId = store.GetOrCreateInstallId();
        Assert.Equal(installId, new SecureCredentialStore(root).GetOrCreateInstallId());
        store.Remove();
        Assert.Null(store.Load());
    }

    [Fact]
    public void SocketQueue_RefusesFramesOutsideTheSizeOrWithoutThePrefix()
    {
        var socket = new CompanionSocket();
        var frame = new byte[64];
        "LACP"u8.CopyTo(frame);
        // A 64-byte frame starting "LACP" is accepted. 63 bytes is too short, 64 + 6401 = 6465
        // bytes is too long, bridge audio has the same lower bound, and a changed prefix is
        // refused.
        Assert.True(socket.QueueEncodedAudio(frame));
        Assert.False(socket.QueueEncodedAudio(frame[..63]));
        Assert.False(socket.QueueEncodedAudio(frame.Concat(new byte[6_401]).ToArray()));
        Assert.False(socket.QueueBridgeAudio(frame[..63]));
        frame[0] = (byte)'X';
        Assert.False(socket.QueueEncodedAudio(frame));
    }

    [Fact]
    public async Task SocketQueue_DropsTheOldestWhenFullAndStampsBridgedFrames()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var sessionId = Guid.NewGuid();
        WebSocket? serverSocket = null;
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            Assert.Equal("PrisalinDevice d1.s1", context.Request.Headers["Authorization"]);
            serverSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await ReceiveAsync(serverSocket);
            await serverSocket.SendAsync(ProtocolV1.EncodeEnvelope("hello_ack", new { }, sessionId), WebSocketMessageType.Text, true, default);
            var frames = new List<byte[]>();
            while (frames.Count < 250) frames.Add(await ReceiveAsync(serverSocket));
            return frames;
        });

        await using var companion = new CompanionSocket();
        // Frames 0 to 250, 251 in all, are queued before connecting. Each is accepted, but one is
        // dropped, so the queue keeps 250 and the first frame the server reads is sequence 1.
        for (uint sequence = 0; sequence <= 250; sequence++) Assert.True(companion.QueueAudio(ProtocolTests.Frame(sequence)));
        Assert.Equal(1, companion.DroppedFrames);
        await companion.ConnectAsync(new DeviceCredential("d1", "s1", $"http://127.0.0.1:{port}", [], 1), "1.0.0", "1.0.0", "31.0.0", default);
        Assert.Equal(sessionId, companion.SessionId);
        // The frame's sequence number is the little-endian uint32 at byte offset 8.
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian((await server.WaitAsync(TimeSpan.FromSeconds(10)))[0].AsSpan(8)));

        // This frame is encoded with an empty session id. The socket writes the live session id
        // into bytes 20 to 36, big-endian, before sending.
        Assert.True(companion.QueueBridgeAudio(ProtocolV1.EncodeAudio(ProtocolTests.Frame(999, session: Guid.Empty))));
        var bridged = await ReceiveAsync(serverSocket!).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(999u, BinaryPrimitives.ReadUInt32LittleEndian(bridged.AsSpan(8)));
        Assert.Equal(sessionId.ToByteArray(bigEndian: true), bridged[20..36]);
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// A WebSocket message can arrive in several fragments, so they are joined until EndOfMessage.
    /// </summary>
    private static async Task<byte[]> ReceiveAsync(WebSocket socket)
    {
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, default);
            body.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return body.ToArray();
    }
}

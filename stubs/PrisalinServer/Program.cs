// Stand-in for the Prisalin server, for trying and testing the companion on one machine. It writes
// a pairing package, answers the pairing exchange, the companion's live socket and the plugin
// routes under /plugins/<plugin id>/, and shows what it knows on its root page. Paired devices are
// kept in its folder (PRISALIN_STANDIN_DIR, else a temp folder) so a restart keeps them. Chat and
// events for the Prisalin Overlay are typed on its console or appended to overlay-feed.txt in that
// folder, one per line: "chat <platform> <user> <text>" or "event <platform> <type> <user> <text>".
// Start: dotnet run --project stubs/PrisalinServer -- --urls http://127.0.0.1:5080
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Prisalin.Companion.Protocol;

namespace Prisalin.StandIn;

public static class PrisalinServer
{
    public static async Task Main(string[] args) => await (await Start(args, Console.Out)).WaitForShutdownAsync();

    /// <summary>Starts the server and writes a fresh pairing package into its folder.</summary>
    public static async Task<WebApplication> Start(string[] args, TextWriter console)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        var state = new ServerState(builder.Configuration["PRISALIN_STANDIN_DIR"] ?? Path.Combine(Path.GetTempPath(), "prisalin-standin"), console);
        app.UseWebSockets();
        app.MapGet("/", state.RootPage);
        app.MapPost("/pair", state.ExchangeAsync);
        app.MapGet("/plugins/prisalin_transcription/live", state.CompanionSocketAsync);
        app.MapGet("/plugins/prisalin_overlay/live", state.OverlaySocketAsync);
        app.MapPost("/plugins/prisalin_transcription/stream-test/start", state.StartStreamTest);
        app.MapPost("/plugins/prisalin_transcription/stream-test/end", state.EndStreamTestAsync);
        app.MapPost("/ingest/{key}", state.IngestAsync);
        app.MapPost("/plugins/prisalin_transcription/companion/update", state.UpdateCheckAsync);
        app.MapGet("/releases/{version}/{file}", state.Release);
        app.MapGet("/stream-testing", state.StreamTestingPage);
        app.MapPost("/plugins/now_playing/events", state.NowPlayingAsync);
        app.MapGet("/now-playing", state.NowPlayingPage);
        app.MapGet("/spotify/authorize", state.SpotifyAuthorize);
        app.MapPost("/spotify/api/token", state.SpotifyTokenAsync);
        app.MapGet("/spotify/v1/search", state.SpotifySearch);
        app.MapGet("/spotify/images/{file}", (string file) => Results.File(Path.Combine(AppContext.BaseDirectory, "catalog", Path.GetFileName(file)), "image/png"));
        app.MapPost("/plugins/{pluginId}/{**path}", state.PluginPostAsync);
        app.MapGet("/plugins/{pluginId}/{**path}", state.PluginSocketAsync);
        await app.StartAsync();
        state.Host = app.Urls.First();
        state.WritePackage();
        _ = Task.Run(state.ReadFeedInputAsync);
        return app;
    }
}

internal sealed class ServerState(string folder, TextWriter console)
{
    private readonly ConcurrentDictionary<string, string> _devices = Load(folder);
    private readonly ConcurrentDictionary<string, long> _pluginMessages = new();
    private readonly ConcurrentDictionary<Guid, CompanionSession> _sessions = new();
    private readonly ConcurrentDictionary<string, StreamTest> _streamTests = new();
    private string _token = "";
    private long _expiresAt;
    private bool _tokenUsed;

    public string Host { get; set; } = "";
    public string PackagePath => Path.Combine(folder, "pairing-package.json");

    private static ConcurrentDictionary<string, string> Load(string folder)
    {
        var path = Path.Combine(folder, "devices.json");
        return new(File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : []);
    }

    public void WritePackage()
    {
        Directory.CreateDirectory(folder);
        lock (_devices)
        {
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds();
            _tokenUsed = false;
        }
        var package = new PairingBootstrap("prisalin-companion-bootstrap-v1", _token, Host, Host + "/pair", _expiresAt, 1);
        File.WriteAllText(PackagePath, JsonSerializer.Serialize(package, ProtocolV1.JsonOptions));
        console.WriteLine($"Prisalin stand-in on {Host}; pairing package: {PackagePath}");
    }

    /// <summary>Accepts the current package's token once, before it expires.</summary>
    public async Task<IResult> ExchangeAsync(HttpRequest request)
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        var token = body.RootElement.TryGetProperty("token", out var value) ? value.GetString() : null;
        var device = body.RootElement.TryGetProperty("device", out var info) ? info.ToString() : "{}";
        lock (_devices)
        {
            if (token != _token) return Results.Text("This pairing package is not known to Prisalin.", statusCode: 400);
            if (_tokenUsed) return Results.Text("This pairing package was already used. Download a new one.", statusCode: 400);
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= _expiresAt) return Results.Text("This pairing package has expired. Download a new one.", statusCode: 400);
            _tokenUsed = true;
        }
        var id = Guid.NewGuid().ToString("N");
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _devices[id] = secret;
        File.WriteAllText(Path.Combine(folder, "devices.json"), JsonSerializer.Serialize(_devices));
        console.WriteLine($"Paired device {id}: {device}");
        return Results.Json(new { device_id = id, device_secret = secret, host = Host, capabilities = new[] { "captions", "benchmark", "stream_test" }, protocol_version = 1 });
    }

    /// <summary>The device id and secret from "PrisalinDevice id.secret", when they match a paired device.</summary>
    private string? Authorize(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("PrisalinDevice ", StringComparison.Ordinal)) return null;
        var parts = header["PrisalinDevice ".Length..].Split('.', 2);
        return parts.Length == 2 && _devices.TryGetValue(parts[0], out var secret) && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(parts[1])) ? parts[0] : null;
    }

    public async Task CompanionSocketAsync(HttpContext context)
    {
        if (Authorize(context.Request) is not { } deviceId || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var session = new CompanionSession(Guid.NewGuid(), deviceId, socket);
        _sessions[session.Id] = session;
        console.WriteLine($"Companion {deviceId} connected, session {session.Id}");
        try
        {
            await session.RunAsync(context.RequestAborted);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidDataException)
        {
        }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            console.WriteLine($"Companion session {session.Id} ended after {session.AudioFrames} audio frames");
        }
    }

    public async Task<IResult> PluginPostAsync(HttpRequest request, string pluginId, string path)
    {
        if (Authorize(request) is null) return Results.Unauthorized();
        using var body = await JsonDocument.ParseAsync(request.Body);
        var count = _pluginMessages.AddOrUpdate($"{pluginId}/{path}", 1, (_, value) => value + 1);
        console.WriteLine($"{pluginId}/{path} #{count}: {body.RootElement}");
        return Results.Json(new { accepted = true, plugin = pluginId, path, count });
    }

    /// <summary>A plugin's live channel: each JSON frame it sends is answered with an acknowledgement of it.</summary>
    public async Task PluginSocketAsync(HttpContext context, string pluginId, string path)
    {
        if (Authorize(context.Request) is null || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        try
        {
            while (await Frames.ReceiveAsync(socket, context.RequestAborted) is { } frame)
            {
                using var json = JsonDocument.Parse(frame.Body);
                await Frames.SendJsonAsync(socket, new { type = "ack", plugin = pluginId, path, received = json.RootElement }, context.RequestAborted);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or JsonException)
        {
        }
    }

    /// <summary>A private stream test session with its own ingest key.</summary>
    public IResult StartStreamTest(HttpRequest request)
    {
        if (Authorize(request) is not { } deviceId) return Results.Unauthorized();
        var test = new StreamTest(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), deviceId, DateTimeOffset.Now);
        _streamTests[test.Id] = test;
        console.WriteLine($"Stream test {test.Id} started for {deviceId}");
        return Results.Json(new { session_id = test.Id, ingest_url = Host + "/ingest", stream_key = test.Key });
    }

    public async Task<IResult> EndStreamTestAsync(HttpRequest request)
    {
        if (Authorize(request) is null) return Results.Unauthorized();
        using var body = await JsonDocument.ParseAsync(request.Body);
        if (!_streamTests.TryGetValue(body.RootElement.GetProperty("session_id").GetString() ?? "", out var test)) return Results.NotFound();
        (test.EndedAt, test.Reason) = (DateTimeOffset.Now, body.RootElement.GetProperty("reason").GetString());
        console.WriteLine($"Stream test {test.Id} ended: {test.Reason}, {test.Bytes} bytes received");
        return Results.Json(new { ended = true });
    }

    /// <summary>The test stream's data, counted for the session whose key it carries.</summary>
    public async Task<IResult> IngestAsync(HttpRequest request, string key)
    {
        if (_streamTests.Values.FirstOrDefault(test => test.Key == key && test.EndedAt is null) is not { } test) return Results.NotFound();
        var buffer = new byte[65536];
        for (int read; (read = await request.Body.ReadAsync(buffer)) > 0;) Interlocked.Add(ref test.Bytes, read);
        return Results.Ok();
    }

    private readonly ConcurrentDictionary<string, (string ClientId, string Redirect, string Challenge)> _spotifyCodes = new();
    private readonly ConcurrentDictionary<string, string> _spotifyTokens = new();
    private JsonElement? _nowPlaying;

    public async Task<IResult> NowPlayingAsync(HttpRequest request)
    {
        if (Authorize(request) is null) return Results.Unauthorized();
        using var body = await JsonDocument.ParseAsync(request.Body);
        _nowPlaying = body.RootElement.Clone();
        var track = _nowPlaying.Value.TryGetProperty("track", out var value) ? $"{value.GetProperty("artist")} - {value.GetProperty("title")}" : "nothing";
        console.WriteLine($"now_playing #{_nowPlaying.Value.GetProperty("sequence")} {_nowPlaying.Value.GetProperty("event")}: {track}");
        return Results.Json(new { accepted = true });
    }

    /// <summary>The latest now-playing event, with its cover, as an overlay would show it.</summary>
    public IResult NowPlayingPage()
    {
        var html = new StringBuilder("<!doctype html><title>Now playing (stand-in)</title><h1>Now playing</h1>");
        if (_nowPlaying is { } latest)
        {
            var playback = latest.GetProperty("playback");
            html.Append($"<p>#{latest.GetProperty("sequence")} {latest.GetProperty("event")} · {playback.GetProperty("status")} at {playback.GetProperty("position_ms")} of {playback.GetProperty("duration_ms")} ms</p>");
            if (latest.TryGetProperty("track", out var track))
            {
                string Text(string name) => System.Net.WebUtility.HtmlEncode(track.TryGetProperty(name, out var value) ? value.ToString() : "");
                if (track.TryGetProperty("cover", out var cover)) html.Append($"<img width=160 src=\"data:{cover.GetProperty("mime_type")};base64,{cover.GetProperty("data_base64")}\" style=\"border:8px solid {cover.GetProperty("vibrant_color")}\">");
                html.Append($"<h2>{Text("title")}</h2><p>{Text("artist")} · {Text("album")} · {Text("release_year")}</p><p><a href=\"{Text("link")}\">{Text("link")}</a></p>");
            }
        }
        return Results.Content(html.ToString(), "text/html");
    }

    /// <summary>Stands in for the sign-in page: it grants the code at once and redirects back.</summary>
    public IResult SpotifyAuthorize(string client_id, string redirect_uri, string code_challenge, string state)
    {
        // Nothing checks client_id or redirect_uri against a registered app, and response_type,
        // scope and code_challenge_method are never read. Spotify's authorize endpoint, by
        // contrast, rejects an unknown client and a redirect URI that is not registered for that
        // client.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _spotifyCodes[code] = (client_id, redirect_uri, code_challenge);
        return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
    }

    public async Task<IResult> SpotifyTokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        string? refresh = form["refresh_token"];
        if (form["grant_type"] == "authorization_code")
        {
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (!_spotifyCodes.TryRemove(form["code"].ToString(), out var grant) || grant.Challenge != challenge || grant.ClientId != form["client_id"] || grant.Redirect != form["redirect_uri"]) return Results.BadRequest(new { error = "invalid_grant" });
            refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _spotifyTokens[refresh] = grant.ClientId;
        }
        else if (refresh is null || !_spotifyTokens.ContainsKey(refresh)) return Results.BadRequest(new { error = "invalid_grant" });
        // The response says expires_in 3600, as Spotify's does, but this stub never expires an
        // access token: a token stays accepted for the life of the process. Spotify's access
        // tokens are refused once that hour has passed.
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _spotifyTokens["access:" + access] = refresh!;
        return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, refresh_token = refresh });
    }

    /// <summary>Finds "track:&lt;title&gt; artist:&lt;artist&gt;" in the catalog file the stand-in ships.</summary>
    public IResult SpotifySearch(HttpRequest request, string q)
    {
        if (!_spotifyTokens.ContainsKey("access:" + request.Headers.Authorization.ToString().Replace("Bearer ", ""))) return Results.Unauthorized();
        // Only an exact, case-insensitive match of title and artist against the bundled catalog
        // counts, and type, limit and market are not read. Spotify's search matches loosely, ranks
        // its results and answers 400 when type is missing.
        var title = q.Split("artist:")[0].Replace("track:", "").Trim();
        var artist = q.Contains("artist:") ? q.Split("artist:")[1].Trim() : "";
        using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog", "spotify-catalog.json")));
        // Each item carries only external_urls.spotify, album.release_date and a single album
        // image. Spotify's track objects also carry the track name, artists, duration and many
        // more fields.
        var items = catalog.RootElement.EnumerateArray()
            .Where(entry => entry.GetProperty("title").GetString()!.Equals(title, StringComparison.OrdinalIgnoreCase) && entry.GetProperty("artist").GetString()!.Equals(artist, StringComparison.OrdinalIgnoreCase))
            .Select(entry => new { external_urls = new { spotify = entry.GetProperty("link").GetString() }, album = new { release_date = entry.GetProperty("release_date").GetString(), images = new[] { new { url = $"{Host}/spotify/images/{entry.GetProperty("image").GetString()}" } } } })
            .ToList();
        return Results.Json(new { tracks = new { items } });
    }

    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _overlaySockets = new();

    /// <summary>The overlay's live feed: what Prisalin offers first, then the chat and events as they come.</summary>
    public async Task OverlaySocketAsync(HttpContext context)
    {
        if (Authorize(context.Request) is null || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await Frames.SendJsonAsync(socket, new { type = "sources", sources = new object[] { new { id = "twitch:standin", platform = "twitch", label = "Twitch · standin", status = "live", supported = true }, new { id = "youtube:standin", platform = "youtube", label = "YouTube · standin", status = "offline", supported = true }, new { id = "now_playing", platform = "prisalin", label = "Now playing", status = "live", supported = true } } }, context.RequestAborted);
        await Frames.SendJsonAsync(socket, new { type = "event_types", event_types = new[] { new { id = "follow", label = "Follow", platform = "twitch" }, new { id = "subscription", label = "Subscription", platform = "twitch" }, new { id = "raid", label = "Raid", platform = "twitch" }, new { id = "superchat", label = "Super Chat", platform = "youtube" } } }, context.RequestAborted);
        await Frames.SendJsonAsync(socket, new { type = "status", statuses = new[] { new { platform = "twitch", detail = "connected" }, new { platform = "youtube", detail = "waiting for a live stream" } } }, context.RequestAborted);
        _overlaySockets[socket] = new SemaphoreSlim(1, 1);
        try
        {
            while (await Frames.ReceiveAsync(socket, context.RequestAborted) is not null)
            {
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidDataException)
        {
        }
        _overlaySockets.TryRemove(socket, out _);
    }

    /// <summary>Feed lines from the console and from overlay-feed.txt, as they are typed or appended.</summary>
    public async Task ReadFeedInputAsync()
    {
        _ = Task.Run(async () =>
        {
            while (await Console.In.ReadLineAsync() is { } line) await BroadcastAsync(line);
        });
        var file = Path.Combine(folder, "overlay-feed.txt");
        long offset = File.Exists(file) ? new FileInfo(file).Length : 0;
        while (true)
        {
            await Task.Delay(500);
            if (!File.Exists(file) || new FileInfo(file).Length <= offset) continue;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = offset };
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line) await BroadcastAsync(line);
            offset = stream.Length;
        }
    }

    private async Task BroadcastAsync(string line)
    {
        var parts = line.Trim().Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        object? message = parts switch
        {
            ["chat", var platform, var user, ..] => new { type = "chat", source_id = $"{platform}:standin", platform, username = user, text = string.Join(' ', parts[3..]) },
            ["event", var platform, var kind, var user, ..] => new { type = "event", source_id = $"{platform}:standin", platform, event_type = kind, username = user, text = string.Join(' ', parts[4..]) },
            _ => null,
        };
        if (message is null) return;
        foreach (var (socket, gate) in _overlaySockets)
        {
            await gate.WaitAsync();
            try
            {
                await Frames.SendJsonAsync(socket, message, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                gate.Release();
            }
        }
        console.WriteLine($"Overlay feed: {line}");
    }

    private string Releases => Path.Combine(folder, "releases");

    /// <summary>
    /// Offers the newest version in the releases folder (releases/&lt;version&gt;/&lt;installer&gt;, with
    /// an optional notes.txt) when it is newer than the companion's.
    /// </summary>
    public async Task<IResult> UpdateCheckAsync(HttpRequest request)
    {
        if (Authorize(request) is null) return Results.Unauthorized();
        using var body = await JsonDocument.ParseAsync(request.Body);
        var current = Version.Parse(body.RootElement.GetProperty("current_version").GetString()!);
        var newest = (Directory.Exists(Releases) ? Directory.GetDirectories(Releases) : [])
            .Select(path => Version.TryParse(Path.GetFileName(path), out var version) ? version : null)
            .OfType<Version>().DefaultIfEmpty(current).Max()!;
        var installer = newest > current ? Directory.GetFiles(Path.Combine(Releases, newest.ToString())).FirstOrDefault(path => Path.GetFileName(path) != "notes.txt") : null;
        if (installer is null) return Results.Json(new { ok = true, version = current.ToString(), update_available = false, signed = false, release_notes = "" });
        var bytes = await File.ReadAllBytesAsync(installer);
        var notes = Path.Combine(Releases, newest.ToString(), "notes.txt");
        console.WriteLine($"Offering update {newest} to a companion on {current}");
        return Results.Json(new
        {
            ok = true,
            version = newest.ToString(),
            update_available = true,
            artifact = new { url = $"{Host}/releases/{newest}/{Path.GetFileName(installer)}", size = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) },
            signed = false,
            release_notes = File.Exists(notes) ? File.ReadAllText(notes).Trim() : $"Prisalin Companion {newest}.",
        });
    }

    public IResult Release(string version, string file)
    {
        var path = Path.Combine(Releases, Path.GetFileName(version), Path.GetFileName(file));
        return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
    }

    public IResult StreamTestingPage()
    {
        var html = new StringBuilder("<!doctype html><title>Stream testing (stand-in)</title><h1>Private stream tests</h1><ul>");
        foreach (var test in _streamTests.Values.OrderBy(test => test.StartedAt))
        {
            html.Append($"<li>{test.Id}: started {test.StartedAt:T}, {test.Bytes / 1024} KiB received, {(test.EndedAt is { } ended ? $"ended {ended:T} ({test.Reason})" : "running")}</li>");
        }
        return Results.Content(html.Append("</ul>").ToString(), "text/html");
    }

    public IResult RootPage()
    {
        var html = new StringBuilder("<!doctype html><title>Prisalin (stand-in)</title><h1>Prisalin</h1>");
        html.Append($"<p>Paired devices: {_devices.Count}. Pairing package: {System.Net.WebUtility.HtmlEncode(PackagePath)}</p><ul>");
        foreach (var session in _sessions.Values) html.Append($"<li>Companion session {session.Id} ({session.DeviceId}): {session.AudioFrames} audio frames</li>");
        html.Append("</ul>");
        return Results.Content(html.ToString(), "text/html");
    }
}

/// <summary>
/// One companion connection: the hello handshake, pings, OBS's state and the audio frames, which
/// are answered with captions made from the frames themselves (no speech recognition).
/// </summary>
internal sealed class CompanionSession(Guid id, string deviceId, WebSocket socket)
{
    private const int FramesPerCaption = 62;
    private static readonly string[] Words = ["alpha", "bravo", "charlie", "delta", "echo", "foxtrot", "golf", "hotel", "india", "juliett", "kilo", "lima"];
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private long _audioFrames;
    private bool _obsStreaming;
    private double _levelSum;
    private string? _benchmarkId;
    private (double Received, double Captured)? _benchmarkStart;

    public Guid Id => id;
    public string DeviceId => deviceId;
    public long AudioFrames => Interlocked.Read(ref _audioFrames);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var hello = await Frames.ReceiveAsync(socket, cancellationToken);
        if (hello is null || Frames.Type(hello.Body) != "hello") return;
        await SendAsync("hello_ack", new { accepted = true }, cancellationToken);
        while (await Frames.ReceiveAsync(socket, cancellationToken) is { } frame)
        {
            if (frame.Binary)
            {
                await OnAudioAsync(frame.Body, cancellationToken);
                continue;
            }
            using var json = JsonDocument.Parse(frame.Body);
            var payload = json.RootElement.GetProperty("payload");
            switch (json.RootElement.GetProperty("type").GetString())
            {
                case "ping":
                    await SendAsync("pong", new { }, cancellationToken);
                    break;
                case "obs_state":
                    _obsStreaming = payload.GetProperty("streaming").GetBoolean();
                    break;
                case "benchmark_start":
                    (_benchmarkId, _benchmarkStart) = (payload.GetProperty("benchmark_id").GetString(), null);
                    break;
                case "benchmark_end":
                    Console.WriteLine($"Benchmark {_benchmarkId} ended: {payload.GetProperty("reason").GetString()}");
                    _benchmarkId = null;
                    break;
            }
        }
    }

    /// <summary>Counts frames stamped with this session; every second of audio becomes a caption.</summary>
    private async Task OnAudioAsync(byte[] frame, CancellationToken cancellationToken)
    {
        if (frame.Length < ProtocolV1.AudioHeaderBytes || new Guid(frame.AsSpan(20, 16), bigEndian: true) != id) return;
        var count = Interlocked.Increment(ref _audioFrames);
        var level = Level(frame.AsSpan(ProtocolV1.AudioHeaderBytes));
        _levelSum += level;
        if (_benchmarkId is { } benchmark && count % 8 == 0) await SendWordAsync(benchmark, frame, level, count % 16 == 0, cancellationToken);
        if (count % FramesPerCaption != 0) return;
        var captured = TimeSpan.FromMicroseconds(BinaryPrimitives.ReadUInt64LittleEndian(frame.AsSpan(12)));
        var text = $"Heard {FramesPerCaption} frames up to frame {BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(8))} at {_levelSum / FramesPerCaption:0} dBFS, captured at {captured:hh\\:mm\\:ss\\.f}";
        _levelSum = 0;
        await SendAsync("caption", new { text, simulated = !_obsStreaming, final = true }, cancellationToken);
    }

    /// <summary>
    /// A benchmark word every 8 frames, final every 16: its latency is how much later than its
    /// capture it arrived, against the first frame of the benchmark, and its confidence its level.
    /// </summary>
    private Task SendWordAsync(string benchmark, byte[] frame, double level, bool final, CancellationToken cancellationToken)
    {
        var received = _clock.Elapsed.TotalMilliseconds;
        var captured = BinaryPrimitives.ReadUInt64LittleEndian(frame.AsSpan(12)) / 1000.0;
        _benchmarkStart ??= (received, captured);
        var latency = Math.Max(0, received - _benchmarkStart.Value.Received - (captured - _benchmarkStart.Value.Captured)) + 16;
        var text = Words[BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(8)) / 16 % Words.Length];
        return SendAsync("benchmark_word", new { benchmark_id = benchmark, text, latency_ms = latency, confidence = Math.Clamp((level + 60) / 60, 0, 1), final }, cancellationToken);
    }

    /// <summary>The RMS level of 16-bit PCM in dBFS, floored at -60.</summary>
    internal static double Level(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        for (var index = 0; index + 1 < pcm.Length; index += 2) sum += Math.Pow(BinaryPrimitives.ReadInt16LittleEndian(pcm[index..]), 2);
        return sum == 0 ? -60 : Math.Max(-60, 20 * Math.Log10(Math.Sqrt(sum / (pcm.Length / 2)) / 32768));
    }

    public Task SendAsync(string type, object payload, CancellationToken cancellationToken) =>
        socket.SendAsync(ProtocolV1.EncodeEnvelope(type, payload, id), WebSocketMessageType.Text, true, cancellationToken);
}

internal sealed class StreamTest(string id, string key, string deviceId, DateTimeOffset startedAt)
{
    public long Bytes;
    public string Id => id;
    public string Key => key;
    public string DeviceId => deviceId;
    public DateTimeOffset StartedAt => startedAt;
    public DateTimeOffset? EndedAt { get; set; }
    public string? Reason { get; set; }
}

internal sealed record Frame(bool Binary, byte[] Body);

internal static class Frames
{
    /// <summary>The next whole message, or null once the peer closes.</summary>
    public static async Task<Frame?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            body.Write(buffer, 0, result.Count);
            if (body.Length > ProtocolV1.MaxJsonBytes) throw new InvalidDataException("Message exceeds the protocol limit.");
        } while (!result.EndOfMessage);
        return new Frame(result.MessageType == WebSocketMessageType.Binary, body.ToArray());
    }

    public static string? Type(byte[] body)
    {
        using var json = JsonDocument.Parse(body);
        return json.RootElement.TryGetProperty("type", out var type) ? type.GetString() : null;
    }

    public static Task SendJsonAsync(WebSocket socket, object payload, CancellationToken cancellationToken) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload, ProtocolV1.JsonOptions), WebSocketMessageType.Text, true, cancellationToken);
}

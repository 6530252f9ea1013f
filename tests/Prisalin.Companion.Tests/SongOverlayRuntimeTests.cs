/*
 * Runs SongOverlayRuntime and the Spotify media provider against a sessions file named by
 * PRISALIN_MEDIA_SESSIONS_FILE, checking which now-playing events reach a recording transport.
 * Play rewrites that file to simulate a player, StartAsync builds and initializes a runtime, and
 * the transport's WaitForAsync polls what was sent. The file path and variable are static, so
 * every test in the class reads and writes the same sessions file.
 */
using System.Text.Json;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.SongOverlay;

namespace Prisalin.Companion.Tests;

public sealed class SongOverlayRuntimeTests
{
    // The media session stand-in reads the file named by this variable once per process.
    private static readonly string Sessions = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sessions.json");

    /// <summary>
    /// Runs once before the class is first used, so the variable and an empty session list are in
    /// place before any provider reads them.
    /// </summary>
    static SongOverlayRuntimeTests()
    {
        File.WriteAllText(Sessions, "[]");
        Environment.SetEnvironmentVariable("PRISALIN_MEDIA_SESSIONS_FILE", Sessions);
    }

    private sealed class Transport : ICompanionPluginTransport
    {
        /// <summary>
        /// Posts can arrive from the runtime's own work rather than the test's thread, so adds and
        /// the polling below take a lock on this list.
        /// </summary>
        public List<NowPlayingEventPayload> Sent { get; } = [];
        public Uri PrisalinBaseUri => new("http://127.0.0.1/");
        public bool IsAuthenticated => true;

        public Task<CompanionPluginHttpResponse> PostJsonAsync(string relativePath, object payload, CancellationToken cancellationToken = default)
        {
            // Each payload is cast to NowPlayingEventPayload, so a payload of another type throws.
            // Every post answers 200 with an empty JSON object.
            lock (Sent) Sent.Add((NowPlayingEventPayload)payload);
            return Task.FromResult(new CompanionPluginHttpResponse(200, "{}"));
        }

        public Task RunLiveJsonAsync(string relativePath, Func<ICompanionPluginLiveChannel, CancellationToken, Task> connected, Action<CompanionPluginLiveStatus> status, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public async Task<NowPlayingEventPayload[]> WaitForAsync(Func<NowPlayingEventPayload, bool> wanted)
        {
            // Up to 100 checks 50 ms apart, about five seconds in all. On a match it returns a
            // copy of everything sent so far, in send order.
            for (var tries = 0; tries < 100; tries++, await Task.Delay(50))
            {
                lock (Sent) if (Sent.Any(wanted)) return Sent.ToArray();
            }
            throw new TimeoutException("The expected now-playing event was not sent.");
        }
    }

    /// <summary>
    /// Replaces the whole file with one session for the given app, with artist Artist and a
    /// 200-second duration.
    /// </summary>
    private static void Play(string appId, string title, string status = "playing", long position = 1_000) =>
        File.WriteAllText(Sessions, JsonSerializer.Serialize(new[] { new { app_id = appId, title, artist = "Artist", status, position_ms = position, duration_ms = 200_000 } }));

    private static async Task<SongOverlayRuntime> StartAsync(Transport transport)
    {
        // Lets the stand-in's file watcher take the sessions just written before detection starts.
        await Task.Delay(300);
        // Settings go to a fresh temp folder, so each test starts from default settings.
        var runtime = new SongOverlayRuntime(Directory.CreateTempSubdirectory().FullName, Path.GetTempPath(), transport);
        await runtime.InitializeAsync();
        return runtime;
    }

    [Fact]
    public async Task SessionChanges_ReachPrisalinWithARisingSequence()
    {
        Play("Spotify.exe", "First");
        var transport = new Transport();
        await using var runtime = await StartAsync(transport);
        await transport.WaitForAsync(sent => sent.Track?.Title == "First");
        Play("Spotify.exe", "Second");
        var sent = await transport.WaitForAsync(sent => sent.Track?.Title == "Second");
        // Sequences must come out sorted and with no repeats across every event sent.
        Assert.Equal(sent.Select(item => item.Sequence).Order(), sent.Select(item => item.Sequence));
        Assert.Equal(sent.Length, sent.Select(item => item.Sequence).Distinct().Count());
        Assert.Equal(("Artist – Second", 1), (runtime.CurrentTrack, sent[^1].ProtocolVersion));
    }

    [Fact]
    public async Task DisabledSource_IsIgnored()
    {
        Play("vlc.exe", "Song");
        var transport = new Transport();
        await using var runtime = await StartAsync(transport);
        // vlc is not enabled by default, so after half a second nothing has been sent and no track
        // is current.
        await Task.Delay(500);
        Assert.Equal(("", 0), (runtime.CurrentTrack, transport.Sent.Count));
    }

    [Fact]
    public async Task Seek_OnlyBeyondTheThresholdIsSent()
    {
        Play("Spotify.exe", "Song", "paused", 10_000);
        var transport = new Transport();
        await using var runtime = await StartAsync(transport);
        await transport.WaitForAsync(sent => sent.Playback.PositionMilliseconds == 10_000);
        // A 500 ms move while paused stays under the seek threshold, so no timeline event goes
        // out; the 60-second jump below exceeds it.
        Play("Spotify.exe", "Song", "paused", 10_500);
        await Task.Delay(700);
        Assert.DoesNotContain(transport.Sent, sent => sent.Event == "timeline");
        Play("Spotify.exe", "Song", "paused", 70_000);
        await transport.WaitForAsync(sent => sent.Event == "timeline" && sent.Playback.PositionMilliseconds == 70_000);
    }

    [Fact]
    public async Task SavingWithoutThePlayingSource_SendsAStop()
    {
        Play("Spotify.exe", "Song");
        var transport = new Transport();
        await using var runtime = await StartAsync(transport);
        await transport.WaitForAsync(sent => sent.Track?.Title == "Song");
        // Enabling only vlc while Spotify plays drops the current source, which sends a stop and
        // clears CurrentTrack.
        await runtime.SaveSettingsAsync(new SongOverlaySettings { EnabledSources = ["vlc"] });
        await transport.WaitForAsync(sent => sent.Event == "stop");
        Assert.Equal("", runtime.CurrentTrack);
    }

    [Fact]
    public async Task AnotherSessionJoining_KeepsTheTrackEnriched()
    {
        Play("Spotify.exe", "Song");
        await Task.Delay(300);
        MediaSnapshot? last = null;
        // The enrichment delegate stamps every track with release year 1999; the third callback is
        // ignored.
        await using var provider = new SongOverlay.Providers.SpotifyWindowsMediaProvider(() => new SongOverlaySettings(), (track, _) => Task.FromResult(track with { ReleaseYear = "1999" }), (_, _, _) => { });
        provider.StateChanged += (_, change) => last = change.Snapshot;
        await provider.StartAsync(CancellationToken.None);
        await Task.Delay(300);
        Assert.Equal("1999", last?.Track?.ReleaseYear);
        // Reopens the JSON array to append a vlc session, so the Spotify session stays and a
        // second one joins.
        File.WriteAllText(Sessions, File.ReadAllText(Sessions).TrimEnd(']') + ",{\"app_id\":\"vlc.exe\",\"title\":\"Other\"}]");
        await Task.Delay(700);
        // The Spotify track keeps its enriched year instead of falling back to the raw session
        // data.
        Assert.Equal(("Song", "1999"), (last?.Track?.Title, last?.Track?.ReleaseYear));
    }

    [Fact]
    public async Task Settings_AreSavedAndLoadedBackNormalized()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The first runtime saves without being initialized and is disposed before the second
        // loads the same folder.
        await using (var runtime = new SongOverlayRuntime(folder, Path.GetTempPath(), new Transport()))
        {
            await runtime.SaveSettingsAsync(new SongOverlaySettings { HeartbeatSeconds = 5, SeekThresholdMilliseconds = 20_000, EnabledSources = ["vlc", "unknown"] });
        }
        await using var reloaded = new SongOverlayRuntime(folder, Path.GetTempPath(), new Transport());
        await reloaded.InitializeAsync();
        // The values come back normalized: heartbeat 5 reads as 15 and threshold 20000 as 10000.
        // The provider id defaults to windows-media and the unknown source is dropped.
        Assert.Equal((15, 10_000, "windows-media"), (reloaded.Settings.HeartbeatSeconds, reloaded.Settings.SeekThresholdMilliseconds, reloaded.Settings.ProviderId));
        Assert.Equal(["vlc"], reloaded.Settings.EnabledSources);
    }
}

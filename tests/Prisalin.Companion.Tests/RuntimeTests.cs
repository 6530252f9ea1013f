using Prisalin.Companion.Abstractions;
using Prisalin.Companion.App;
using Prisalin.StandIn;

namespace Prisalin.Companion.Tests;

public sealed class RuntimeTests
{
    internal static CompanionRuntime NewRuntime(out CompanionPaths paths)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        paths = new CompanionPaths(root, Path.Combine(root, "settings.json"), Path.Combine(root, "logs"), Path.Combine(root, "obs-bridge"), Path.Combine(root, "updates"));
        return new CompanionRuntime(paths, new CompanionSettingsStore(paths.SettingsPath));
    }

    internal static async Task WaitForAsync(CompanionRuntime runtime, Func<CompanionState, bool> condition)
    {
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runtime.StateChanged += state => { if (condition(state)) reached.TrySetResult(); };
        if (!condition(runtime.State)) await reached.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Runtime_PairsFromThePackageConnectsAndForgets()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await using var server = await PrisalinServer.Start(["--urls", "http://127.0.0.1:0", "--PRISALIN_STANDIN_DIR", folder], TextWriter.Null);
        await using var runtime = NewRuntime(out _);
        await runtime.InitializeAsync();

        await runtime.PairAsync(Path.Combine(folder, "pairing-package.json"));
        await WaitForAsync(runtime, state => state.Connected);
        Assert.Equal("OBS setup required", runtime.State.Summary);
        var transport = runtime.CreatePluginTransport("now_playing");
        Assert.Contains("\"count\":1", (await transport.PostJsonAsync("events", new { sequence = 1 })).Body);
        await Assert.ThrowsAsync<ArgumentException>(() => transport.PostJsonAsync("../prisalin_overlay/events", new { }));
        Assert.Contains("already used", (await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.PairAsync(Path.Combine(folder, "pairing-package.json")))).Message);

        await runtime.ForgetDeviceAsync();
        Assert.Equal(("Setup required", false), (runtime.State.Summary, runtime.CreatePluginTransport("now_playing").IsAuthenticated));
    }

    [Fact]
    public async Task LiveChannel_WaitsForPairingUntilStopped()
    {
        await using var runtime = NewRuntime(out _);
        var states = new List<CompanionPluginLiveState>();
        using var stop = new CancellationTokenSource();
        var waiting = new TaskCompletionSource();
        var run = runtime.CreatePluginTransport("prisalin_overlay").RunLiveJsonAsync("live", (_, _) => Task.CompletedTask, status => { states.Add(status.State); waiting.TrySetResult(); }, stop.Token);
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(5));
        stop.Cancel();
        await run;
        Assert.Equal([CompanionPluginLiveState.WaitingForPairing, CompanionPluginLiveState.Stopped], states);
    }
}

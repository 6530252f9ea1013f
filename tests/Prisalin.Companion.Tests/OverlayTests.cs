/*
 * Tests PrisalinOverlayRuntime's settings persistence and its handling of feed messages.
 * NoTransport reports itself unauthenticated, throws on any POST and ends a live run at once, so
 * nothing here reaches a server. Settings are saved to and reloaded from a temporary folder, and
 * feed messages are passed to HandleFeedMessage as raw JSON strings.
 */
using Avalonia.Headless.XUnit;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Overlay;

namespace Prisalin.Companion.Tests;

public sealed class OverlayTests
{
    private sealed class NoTransport : ICompanionPluginTransport
    {
        public Uri PrisalinBaseUri => new("http://127.0.0.1/");
        public bool IsAuthenticated => false;
        public Task<CompanionPluginHttpResponse> PostJsonAsync(string relativePath, object payload, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public Task RunLiveJsonAsync(string relativePath, Func<ICompanionPluginLiveChannel, CancellationToken, Task> connected, Action<CompanionPluginLiveStatus> status, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    [AvaloniaFact]
    public async Task Settings_RoundTripAndCopiesAreIndependent()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var saved = new PrisalinOverlaySettings { Enabled = true, Layout = OverlayLayoutMode.SeparateEvents, EventTypes = ["follow"], Sources = [new OverlaySourceSetting { Id = "twitch:1", Selected = true }] };
        saved.Chat.PaddingLeft = 300;
        // Changing the copy's chat padding and source selection must leave the saved settings
        // untouched, so the copy shares no nested objects.
        var copy = saved.CreateCopy();
        copy.Chat.PaddingLeft = 5;
        copy.Sources[0].Selected = false;
        Assert.Equal((300, true), (saved.Chat.PaddingLeft, saved.Sources[0].Selected));

        // One runtime saves and a second runtime on the same folder loads, so the values come from
        // disk.
        await new PrisalinOverlayRuntime(folder, new NoTransport()).SaveSettingsAsync(saved);
        var reloaded = new PrisalinOverlayRuntime(folder, new NoTransport());
        await reloaded.InitializeAsync();
        Assert.Equal((OverlayLayoutMode.SeparateEvents, 300, "twitch:1"), (reloaded.Settings.Layout, reloaded.Settings.Chat.PaddingLeft, reloaded.Settings.Sources.Single().Id));
        Assert.True(reloaded.Settings.EventTypes.Contains("follow"));
        await reloaded.DisposeAsync();
    }

    [Fact]
    public async Task Feed_FillsSourcesTypesAndStatusesAndQueuesOnlySelectedEntries()
    {
        var runtime = new PrisalinOverlayRuntime(Directory.CreateTempSubdirectory().FullName, new NoTransport());
        var settings = new PrisalinOverlaySettings { EventTypes = ["follow"], Sources = [new OverlaySourceSetting { Id = "twitch:1", Selected = true }, new OverlaySourceSetting { Id = "youtube:1" }] };
        // A queue limit of 2 means that of the chats "one", "two" and "three", only the newest two
        // remain.
        settings.Unified.QueueLimit = 2;
        await runtime.SaveSettingsAsync(settings);
        runtime.HandleFeedMessage("""{"type":"sources","sources":[{"id":"twitch:1","platform":"twitch","label":"Twitch","status":"live","supported":true}]}""");
        runtime.HandleFeedMessage("""{"type":"event_types","event_types":[{"id":"follow","label":"Follow","platform":"twitch"}]}""");
        runtime.HandleFeedMessage("""{"type":"status","statuses":[{"platform":"twitch","detail":"connected"}]}""");
        Assert.Equal(("Twitch", "Follow", "connected"), (runtime.Sources.Single().Label, runtime.AvailableEventTypes.Single().Label, runtime.FeedStatuses.Single().Detail));

        // Chat from youtube:1 is dropped because that source is unselected. The raid event is
        // dropped because only "follow" is a chosen type. Only the follow event from the selected
        // twitch:1 source is kept.
        runtime.HandleFeedMessage("""{"type":"chat","source_id":"youtube:1","username":"a","text":"unselected source"}""");
        runtime.HandleFeedMessage("""{"type":"event","source_id":"twitch:1","event_type":"raid","username":"b","text":"unselected type"}""");
        runtime.HandleFeedMessage("""{"type":"event","source_id":"twitch:1","event_type":"follow","username":"c","text":"followed"}""");
        foreach (var text in new[] { "one", "two", "three" }) runtime.HandleFeedMessage($$"""{"type":"chat","source_id":"twitch:1","username":"d","text":"{{text}}"}""");
        Assert.Equal(["two", "three"], runtime.ChatEntries.Select(entry => entry.Text));
        Assert.Equal(["followed"], runtime.EventEntries.Select(entry => entry.Text));
    }
}

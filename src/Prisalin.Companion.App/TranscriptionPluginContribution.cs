using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.App;

/// <summary>The built-in transcription feature shown as a plugin: its pages and the runtime's health.</summary>
public sealed class TranscriptionPluginContribution : ICompanionPluginContribution
{
    private readonly CompanionRuntime _runtime;

    public TranscriptionPluginContribution(CompanionRuntime runtime)
    {
        _runtime = runtime;
        runtime.StateChanged += _ => Changed?.Invoke();
    }

    public CompanionPluginDescriptor Descriptor { get; } = new("prisalin_transcription", "Transcription", new Version(1, 0, 0), "Live captions from the primary OBS source.", 10);
    public IReadOnlyList<CompanionPluginPage> Pages { get; } = [new(nameof(CompanionPage.Transcription), "Live captions", 10), new(nameof(CompanionPage.Test), "Full path test", 20)];
    public IReadOnlyList<CompanionPluginAction> Actions { get; } = [];

    public CompanionPluginStatus Status => _runtime.State switch
    {
        { Health: TrayHealth.Operating } state => new(CompanionPluginHealth.Healthy, state.Summary, state.Detail),
        { Health: TrayHealth.Ready } state => new(CompanionPluginHealth.Ready, state.Summary, state.Detail),
        { Health: TrayHealth.Failed } state => new(CompanionPluginHealth.Error, state.Summary, state.Detail),
        var state => new(CompanionPluginHealth.Warning, state.Summary, state.Detail),
    };

    public event Action? Changed;
}

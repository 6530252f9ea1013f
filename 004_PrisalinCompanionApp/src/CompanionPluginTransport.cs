using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.App;

/// <summary>
/// A plugin's view of the paired Prisalin connection: its own routes under /plugins/&lt;id&gt;/,
/// with the device credential kept inside the runtime.
/// </summary>
internal sealed class CompanionPluginTransport(CompanionRuntime runtime, string pluginId) : ICompanionPluginTransport
{
    public Uri PrisalinBaseUri => runtime.Credential is { } credential ? new Uri(credential.Host) : throw new InvalidOperationException("Prisalin Companion is not paired.");
    public bool IsAuthenticated => runtime.Credential is not null;

    public Task<CompanionPluginHttpResponse> PostJsonAsync(string relativePath, object payload, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task RunLiveJsonAsync(string relativePath, Func<ICompanionPluginLiveChannel, CancellationToken, Task> connected, Action<CompanionPluginLiveStatus> status, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

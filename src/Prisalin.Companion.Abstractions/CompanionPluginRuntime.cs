namespace Prisalin.Companion.Abstractions;

/// <summary>Small immutable command exposed through the generic plugin panel.</summary>
public sealed record CompanionPluginAction(
    string Id,
    Func<string> Label,
    Func<CancellationToken, Task> Execute,
    Func<bool>? CanExecute = null,
    int Order = 100);

/// <summary>
/// Bounded private live socket for one contribution. The channel exposes one or
/// more strict JSON text frames and never gives the contribution a Prisalin admin API.
/// </summary>
public interface ICompanionPluginLiveChannel
{
    /// <summary>
    /// Serializes the payload and sends it as one JSON text frame on this contribution's channel.
    /// </summary>
    Task SendJsonAsync(object payload, CancellationToken cancellationToken = default);
    /// <summary>
    /// Yields each received frame as raw JSON text; the caller parses it.
    /// </summary>
    IAsyncEnumerable<string> ReadAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Private plugin adapter over the already-paired Prisalin transport. Contributions
/// call only their own relative path; the host rejects arbitrary Companion API
/// access and keeps the authenticated endpoint/token outside plugin code.
/// </summary>
public interface ICompanionPluginTransport
{
    Uri PrisalinBaseUri { get; }
    bool IsAuthenticated { get; }

    /// <summary>
    /// The path is relative to the paired base address and limited to this contribution's own
    /// routes.
    /// </summary>
    Task<CompanionPluginHttpResponse> PostJsonAsync(
        string relativePath,
        object payload,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Invokes the connected callback for each live session and reports connection state changes
    /// through status.
    /// </summary>
    Task RunLiveJsonAsync(
        string relativePath,
        Func<ICompanionPluginLiveChannel, CancellationToken, Task> connected,
        Action<CompanionPluginLiveStatus> status,
        CancellationToken cancellationToken = default);
}

public enum CompanionPluginLiveState
{
    Connecting,
    Connected,
    Reconnecting,
    /// <summary>
    /// The main service is not paired yet, so the host waits instead of connecting.
    /// </summary>
    WaitingForPairing,
    Stopped,
}

public static class CompanionPluginNavigation
{
    /// <summary>Whether a contribution needs its inset subpage navigation host.</summary>
    public static bool UsesNestedNavigation(
        IReadOnlyCollection<CompanionPluginPage> pages) => pages.Count > 1;
}

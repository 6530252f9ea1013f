namespace Prisalin.Companion.Abstractions;

/// <summary>UI-facing health summary. It deliberately avoids freeform platform colors.</summary>
public enum CompanionPluginHealth
{
    Ready,
    Healthy,
    Warning,
    Error,
}

/// <summary>
/// Contract implemented by every Companion plugin assembly. The host decides
/// when and where a contribution is rendered; contributions own only their
/// model-backed pages/status and never require platform-specific Companion code.
/// </summary>
public interface ICompanionPluginContribution
{
    /// <summary>
    /// The host reads these members when it renders the contribution.
    /// </summary>
    CompanionPluginDescriptor Descriptor { get; }
    IReadOnlyList<CompanionPluginPage> Pages { get; }
    IReadOnlyList<CompanionPluginAction> Actions { get; }
    CompanionPluginStatus Status { get; }
    /// <summary>
    /// Raised so the host re-reads Pages, Actions and Status after they change.
    /// </summary>
    event Action? Changed;
}

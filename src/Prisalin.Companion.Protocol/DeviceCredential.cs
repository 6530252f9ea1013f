/*
 * Immutable record bundling a device's identity, secret, host, capabilities and protocol version.
 */
namespace Prisalin.Companion.Protocol
{
    /// <summary>
    /// Record equality compares Capabilities by array reference, not by contents.
    /// </summary>
    public sealed record DeviceCredential(
        string DeviceId,
        string DeviceSecret,
        string Host,
        string[] Capabilities,
        int ProtocolVersion
    );
}

/*
 * Defines the JSON options shared with the settings store, and a thin wrapper that passes the
 * host's base address, login state and JSON posts straight through.
 */
using System.Text.Json;
using Prisalin.Companion.Abstractions;

namespace Prisalin.Companion.SongOverlay;

internal static class SongOverlayJson
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and null properties are left
    /// out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

internal sealed class SongOverlayTransport
{
    private readonly ICompanionPluginTransport _host;

    public SongOverlayTransport(ICompanionPluginTransport host)
    {
        _host = host;
    }

    public Uri BaseUri => _host.PrisalinBaseUri;
    public bool IsConfigured => _host.IsAuthenticated;
    /// <summary>
    /// The payload goes unchanged to the host's PostJsonAsync.
    /// </summary>
    public Task<CompanionPluginHttpResponse> SendJsonAsync(
        string relativePath,
        object payload,
        CancellationToken cancellationToken = default)
        => _host.PostJsonAsync(relativePath, payload, cancellationToken);
}

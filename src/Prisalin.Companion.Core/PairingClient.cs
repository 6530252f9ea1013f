/*
 * Turns a downloaded pairing package into a device credential. The package file is read and
 * checked for format, protocol version and expiry. Its exchange URL and advertised host must share
 * one origin: both https, or both http on loopback. The package token and the caller's device
 * description are then POSTed to the exchange URL, and the JSON reply is mapped into a
 * DeviceCredential.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Prisalin.Companion.Protocol;
namespace Prisalin.Companion.Core;
public sealed class PairingClient(HttpClient http) {
    public async Task<DeviceCredential> PairAsync(string packagePath, object device, CancellationToken cancellationToken) {
        var package = JsonSerializer.Deserialize<PairingBootstrap>(await File.ReadAllBytesAsync(packagePath, cancellationToken), ProtocolV1.JsonOptions) ?? throw new InvalidDataException("Pairing package is invalid.");
        if (package.Format != "prisalin-companion-bootstrap-v1" || package.ProtocolVersion != ProtocolV1.Version) {
            throw new InvalidDataException("Pairing package is incompatible with this companion.");
        }
        // ExpiresAt is compared as Unix milliseconds in UTC. A package whose expiry equals the
        // current millisecond is already treated as expired.
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= package.ExpiresAt) {
            throw new InvalidDataException("Pairing package has expired. Download a new package from Prisalin.");
        }
        var exchange = new Uri(package.ExchangeUrl);
        var advertisedHost = new Uri(package.Host);
        var httpsMatch = exchange.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && advertisedHost.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var explicitLocal = exchange.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && advertisedHost.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && exchange.IsLoopback && advertisedHost.IsLoopback;
        if ((!httpsMatch && !explicitLocal) || exchange.GetLeftPart(UriPartial.Authority) != advertisedHost.GetLeftPart(UriPartial.Authority)) {
            throw new InvalidDataException("Pairing requires HTTPS unless the package explicitly uses one matching localhost origin.");
        }
        using var response = await http.PostAsJsonAsync(package.ExchangeUrl, new { token = package.Token, device }, ProtocolV1.JsonOptions, cancellationToken);
        var contents = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) {
            // The server's response body becomes the exception message, so the user sees the
            // server's reason for refusing.
            throw new InvalidOperationException($"Pairing failed: {contents}");
        }
        // Each of the five fields is required. A missing property makes GetProperty throw
        // KeyNotFoundException, and a wrong JSON type makes GetString or GetInt32 throw.
        using var document = JsonDocument.Parse(contents);
        var root = document.RootElement;
        return new DeviceCredential(
            root.GetProperty("device_id").GetString()!,
            root.GetProperty("device_secret").GetString()!,
            root.GetProperty("host").GetString()!,
            [.. root.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()!)],
            root.GetProperty("protocol_version").GetInt32());
    }
}

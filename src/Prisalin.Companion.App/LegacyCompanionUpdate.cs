/*
 * Two immutable records carry update data, and System.Text.Json maps each property to a snake_case
 * JSON name.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Companion.App;

/// <summary>
/// The property: target puts each attribute on the generated property, so UpdateAvailable reads and
/// writes the JSON key "update_available".
/// </summary>
public sealed record LegacyCompanionUpdate(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("update_available")] bool UpdateAvailable,
    [property: JsonPropertyName("artifact")] CompanionUpdateArtifact Artifact,
    [property: JsonPropertyName("signed")] bool Signed,
    [property: JsonPropertyName("release_notes")] string ReleaseNotes);

/// <summary>
/// ComponentChecksums maps to a JSON object with string keys and string values.
/// </summary>
public sealed record CompanionUpdateCheck(
    [property: JsonPropertyName("current_version")] string CurrentVersion,
    [property: JsonPropertyName("build_checksum")] string BuildChecksum,
    [property: JsonPropertyName("component_checksums")] IReadOnlyDictionary<string, string> ComponentChecksums,
    [property: JsonPropertyName("supports_pending_build")] bool SupportsPendingBuild);

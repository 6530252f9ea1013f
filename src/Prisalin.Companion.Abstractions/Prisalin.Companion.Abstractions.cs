/*
 * Scrubs credentials from log text with four regex passes, turns event ids into lowercase
 * underscore tokens capped at 80 characters, and maps those tokens to error, warn or info levels.
 * FormatLine chains all of these into one timestamped line. The records carry plugin HTTP results,
 * live-stream state, descriptors, pages and health, with defaults for order and attempt.
 */
using System.Text.RegularExpressions;

namespace Prisalin.Companion.Abstractions;

/// <summary>
/// Redacts credentials from log text and normalizes event identifiers and their log levels.
/// </summary>
public static partial class CompanionLogSanitizer
{
    public static string Sanitize(string? value, int maxLength = 4000)
    {
        // Whatever the caller passes, the cap stays between 64 and 65536, so 10 becomes 64.
        var limit = Math.Clamp(maxLength, 64, 65536);
        var sanitized = value ?? "";
        // Each pass runs on the previous pass's output. The scheme word is kept, so "Bearer
        // abc.def" becomes "Bearer [redacted]".
        sanitized = AuthorizationPattern().Replace(sanitized, "$1 [redacted]");
        sanitized = CookiePattern().Replace(sanitized, "$1[redacted]");
        sanitized = QuerySecretPattern().Replace(sanitized, "$1[redacted]");
        sanitized = AssignedSecretPattern().Replace(sanitized, "$1[redacted]");
        // Truncation comes after redaction, so the patterns see the full text. The marker is
        // appended beyond the limit.
        return sanitized.Length <= limit ? sanitized : sanitized[..limit] + "\n[truncated]";
    }

    public static string NormalizeEvent(string? value)
    {
        var normalized = InvalidEventCharacters().Replace((value ?? "").Trim().ToLowerInvariant(), "_");
        normalized = RepeatedUnderscores().Replace(normalized, "_").Trim('_');
        // Null, blank or all-symbol input yields "unknown_event".
        return string.IsNullOrWhiteSpace(normalized) ? "unknown_event" : normalized[..Math.Min(80, normalized.Length)];
    }

    public static string LevelForEvent(string? eventId)
    {
        // Because the id is normalized first, "Upload-Failed" becomes "upload_failed" and is
        // logged as "error".
        var normalized = NormalizeEvent(eventId);
        if (normalized.EndsWith("_failed", StringComparison.Ordinal) || normalized.EndsWith("_error", StringComparison.Ordinal))
        {
            return "error";
        }
        return normalized == "disconnected" || normalized == "audio_dropped" ? "warn" : "info";
    }

    /// <summary>One log line: local time, level, normalized event and the sanitized message.</summary>
    public static string FormatLine(string? eventId, string? message)
    {
        var name = NormalizeEvent(eventId);
        // Normalizing an already normalized name leaves it unchanged, so the level matches the
        // printed name.
        return $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{LevelForEvent(name)}] {name}: {Sanitize(message)}";
    }

    [GeneratedRegex(@"\b(Bearer|Basic|PrisalinDevice)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase)]
    private static partial Regex AuthorizationPattern();

    [GeneratedRegex(@"\b((?:set-)?cookie\s*:\s*)[^\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex CookiePattern();

    /// <summary>
    /// Only the value up to the next "&amp;", "#" or whitespace is replaced. The parameter name
    /// stays visible.
    /// </summary>
    [GeneratedRegex(@"([?&](?:token|key|secret|password|authorization)=)[^&#\s]+", RegexOptions.IgnoreCase)]
    private static partial Regex QuerySecretPattern();

    [GeneratedRegex(@"\b((?:api[_-]?key|access[_-]?token|refresh[_-]?token|client[_-]?secret|password|passwd|secret|signature|authorization)\s*[:=]\s*)[^\s,;}]+", RegexOptions.IgnoreCase)]
    private static partial Regex AssignedSecretPattern();

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex InvalidEventCharacters();

    [GeneratedRegex("_+")]
    private static partial Regex RepeatedUnderscores();
}

/// <summary>
/// Status code and body of a plugin HTTP response.
/// </summary>
public sealed record CompanionPluginHttpResponse(int StatusCode, string Body)
{
    /// <summary>
    /// Both ends of the range are inclusive.
    /// </summary>
    public bool IsSuccessStatusCode => StatusCode is >= 200 and <= 299;
}

/// <summary>
/// Typed live-stream status with a detail text and an attempt count.
/// </summary>
public sealed record CompanionPluginLiveStatus(
    CompanionPluginLiveState State,
    string Detail,
    int Attempt = 0);

public sealed record CompanionPluginDescriptor(
    string Id,
    string Name,
    Version Version,
    string Description,
    int Order = 100);

public sealed record CompanionPluginPage(string Key, string Label, int Order = 100);

public sealed record CompanionPluginStatus(
    CompanionPluginHealth Health,
    string Summary,
    string? Detail = null);

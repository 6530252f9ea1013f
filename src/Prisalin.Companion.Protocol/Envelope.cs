/*
 * Records for the companion protocol's messages. Envelope and ServerEnvelope share the same
 * snake_case JSON fields; Envelope takes any payload for sending, and ServerEnvelope keeps its
 * payload as raw JSON. AudioFrame carries a block of PCM audio with its session, source, sequence
 * and flags. PairingBootstrap holds the pairing token, host, exchange URL, expiry and protocol
 * version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prisalin.Companion.Protocol;

/// <summary>
/// Payload is typed as object, so System.Text.Json serializes it by its runtime type.
/// </summary>
public sealed record Envelope(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("sent_at")] DateTimeOffset SentAt,
    [property: JsonPropertyName("session_id")] Guid? SessionId,
    [property: JsonPropertyName("payload")] object Payload);

/// <summary>
/// Payload stays a JsonElement so it can be read into a concrete type once Type is known.
/// </summary>
public sealed record ServerEnvelope(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("sent_at")] DateTimeOffset SentAt,
    [property: JsonPropertyName("session_id")] Guid? SessionId,
    [property: JsonPropertyName("payload")] JsonElement Payload);

/// <summary>
/// Has no JSON attributes; ProtocolV1.EncodeAudio packs it into a binary frame and requires Pcm to
/// be of even length and at most 6,400 bytes.
/// </summary>
public sealed record AudioFrame(
    Guid SessionId,
    Guid SourceUuid,
    uint Sequence,
    ulong CaptureTimestampUs,
    bool Active,
    bool Muted,
    ReadOnlyMemory<byte> Pcm);

public sealed record PairingBootstrap(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("exchange_url")] string ExchangeUrl,
    [property: JsonPropertyName("expires_at")] long ExpiresAt,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion);

/*
 * Encodes outgoing version 1 messages. Audio frames become a fixed 64-byte little-endian header
 * followed by the PCM bytes. Other messages become UTF-8 JSON envelopes with a new id and the
 * current UTC time. Both encoders are stateless and share only the constants and JsonOptions.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prisalin.Companion.Protocol;

public static class ProtocolV1
{
    public const int Version = 1;
    public const int AudioHeaderBytes = 64;
    public const int MaxAudioPayloadBytes = 6_400;
    public const int MaxJsonBytes = 65_536;

    /// <summary>
    /// The explicit JsonPropertyName attributes take precedence over the web naming policy, and
    /// null values such as an absent session_id are left out.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] EncodeAudio(AudioFrame frame)
    {
        // Even length fits 16-bit samples; 6,400 bytes is 3,200 samples, which is 200 ms at 16 kHz
        // mono.
        if (frame.Pcm.Length > MaxAudioPayloadBytes || frame.Pcm.Length % 2 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "PCM payload must be even and at most 6,400 bytes.");
        }

        var output = new byte[AudioHeaderBytes + frame.Pcm.Length];
        "LACP"u8.CopyTo(output);
        output[4] = 1;
        // Bit 0 marks active and bit 1 marks muted, so a frame that is both has the value 3.
        output[5] = (byte)((frame.Active ? 1 : 0) | (frame.Muted ? 2 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(6), AudioHeaderBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8), frame.Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(12), frame.CaptureTimestampUs);
        // Both UUIDs are written big-endian, while every numeric field is little-endian.
        frame.SessionId.TryWriteBytes(output.AsSpan(20), bigEndian: true, out _);
        frame.SourceUuid.TryWriteBytes(output.AsSpan(36), bigEndian: true, out _);
        // The format is fixed: 16,000 Hz, one channel, 16 bits per sample, then the PCM length,
        // with the samples starting at byte 64.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(52), 16_000);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(56), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(58), 16);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(60), (uint)frame.Pcm.Length);
        frame.Pcm.Span.CopyTo(output.AsSpan(AudioHeaderBytes));

        return output;
    }

    public static byte[] EncodeEnvelope(string type, object payload, Guid? sessionId = null)
    {
        var envelope = new Envelope(Version, type, Guid.NewGuid(), DateTimeOffset.UtcNow, sessionId, payload);
        return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
    }
}

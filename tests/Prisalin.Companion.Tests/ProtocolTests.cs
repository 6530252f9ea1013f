/*
 * Pins down the companion protocol's wire format and log hygiene: the byte layout ProtocolV1 gives
 * an audio frame, the envelope's optional session field, and how CompanionLogSanitizer redacts,
 * truncates, normalizes and grades log text. The tests call only static members, so they share no
 * state and can run in any order.
 */
using System.Buffers.Binary;
using System.Text;
using Prisalin.Companion.Abstractions;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.Tests;

public sealed class ProtocolTests
{
    /// <summary>
    /// Builds a frame with a random source id, a fixed timestamp of 123456, both flags set and
    /// zero-filled PCM of the given length. The session is random unless one is passed in.
    /// </summary>
    internal static AudioFrame Frame(uint sequence, int pcmBytes = 4, Guid? session = null) =>
        new(session ?? Guid.NewGuid(), Guid.NewGuid(), sequence, 123_456, true, true, new byte[pcmBytes]);

    [Fact]
    public void EncodeAudio_WritesTheHeaderLayout()
    {
        var frame = Frame(7) with { Pcm = new byte[] { 1, 2, 3, 4 } };
        var bytes = ProtocolV1.EncodeAudio(frame);

        Assert.Equal("LACP", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(new byte[] { 1, 3 }, bytes[4..6]);
        // The header is 64 bytes: 4 magic, 2 single bytes, this 2-byte length, a 4-byte sequence,
        // an 8-byte timestamp, two 16-byte ids, then 4+2+2+4 bytes of further fields. The PCM
        // starts right after.
        Assert.Equal(64, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6)));
        Assert.Equal(7u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8)));
        Assert.Equal(123_456ul, BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(12)));
        Assert.Equal(frame.SessionId.ToByteArray(bigEndian: true), bytes[20..36]);
        Assert.Equal(frame.SourceUuid.ToByteArray(bigEndian: true), bytes[36..52]);
        Assert.Equal(16_000u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(52)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(56)));
        Assert.Equal(16, BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(58)));
        Assert.Equal(4u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(60)));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes[64..]);
    }

    /// <summary>
    /// 3 is refused for being odd, and 6402 is even but oversize, so each row fails on a different
    /// ground.
    /// </summary>
    [Theory]
    [InlineData(3)]
    [InlineData(6_402)]
    public void EncodeAudio_RefusesOddOrOversizePcm(int pcmBytes) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => ProtocolV1.EncodeAudio(Frame(0, pcmBytes)));

    [Fact]
    public void EncodeEnvelope_LeavesANullSessionOut()
    {
        var session = Guid.NewGuid();
        Assert.DoesNotContain("session_id", Encoding.UTF8.GetString(ProtocolV1.EncodeEnvelope("ping", new { })));
        Assert.Contains($"\"session_id\":\"{session}\"", Encoding.UTF8.GetString(ProtocolV1.EncodeEnvelope("ping", new { }, session)));
    }

    /// <summary>
    /// Each row shows one redaction shape: a value after an auth scheme, a whole Cookie header up
    /// to the line end, a query parameter up to the next &amp;, and key: or key= pairs.
    /// </summary>
    [Theory]
    [InlineData("auth PrisalinDevice dev.secret ok", "auth PrisalinDevice [redacted] ok")]
    [InlineData("Cookie: a=b; c=d\nnext", "Cookie: [redacted]\nnext")]
    [InlineData("GET /live?token=abc&x=1", "GET /live?token=[redacted]&x=1")]
    [InlineData("{client_secret: abc, refresh_token=def}", "{client_secret: [redacted], refresh_token=[redacted]}")]
    public void Sanitize_RedactsSecrets(string input, string expected) =>
        Assert.Equal(expected, CompanionLogSanitizer.Sanitize(input));

    [Fact]
    public void Sanitize_TruncatesAfterRedactionWithinTheClampedLimit()
    {
        // A limit of 0 is clamped up to 64, so 64 characters survive and the marker follows on a
        // new line.
        Assert.Equal(new string('a', 64) + "\n[truncated]", CompanionLogSanitizer.Sanitize(new string('a', 100), 0));
        // Redaction runs first, so the 100-character secret collapses to a marker. The 19
        // characters left fit under 64 and are not truncated.
        Assert.Equal("password=[redacted]", CompanionLogSanitizer.Sanitize("password=" + new string('x', 100), 64));
    }

    /// <summary>
    /// Names are trimmed and lowercased, and runs of other characters collapse to one underscore
    /// with none left at the ends. Null or nothing left gives unknown_event. In these rows, failed
    /// and error names grade as error, dropped and disconnected as warn.
    /// </summary>
    [Theory]
    [InlineData(" Audio Dropped! ", "audio_dropped", "warn")]
    [InlineData("Sync-Failed", "sync_failed", "error")]
    [InlineData("obs__error", "obs_error", "error")]
    [InlineData("Disconnected", "disconnected", "warn")]
    [InlineData("!!!", "unknown_event", "info")]
    [InlineData(null, "unknown_event", "info")]
    public void NormalizeEvent_AndLevelForEvent(string? input, string normalized, string level)
    {
        Assert.Equal(normalized, CompanionLogSanitizer.NormalizeEvent(input));
        Assert.Equal(level, CompanionLogSanitizer.LevelForEvent(input));
    }

    [Fact]
    public void NormalizeEvent_CutsLongNamesTo80() =>
        Assert.Equal(80, CompanionLogSanitizer.NormalizeEvent(new string('x', 120)).Length);
}

/*
 * Frames synthesized-speech data on a stream, reads the frames back, and splits a byte stream into
 * size-capped text lines. Each frame is a 5-byte header followed by the payload: one kind byte,
 * then the payload length as a little-endian 32-bit integer. Audio and Complete build payloads
 * that WriteAsync sends and ReadAsync returns as TtsStreamFrame values. ReadAsync enforces size
 * limits and optional per-frame timeouts, and BoundedUtf8Lines caps the bytes in each
 * LF-terminated line.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LiveTranslate.Core;

/// <summary>
/// Exact little-endian framing for the synthesized-speech stream.
/// Metadata and audio are kept as separate frame kinds; non-audio frames are
/// limited to 4096 bytes, so only audio frames may carry larger payloads.
/// </summary>
public static class TtsStreamProtocol {
    public const string ContentType = "application/vnd.livetranslate.tts-stream";
    public const int MaximumAudioBytes = 48_000;
    /// <summary>
    /// Equals 48,004, the size of the largest payload Audio can return, so every valid Audio chunk
    /// fits in one frame.
    /// </summary>
    public const int MaximumFrameBytes = 4 + MaximumAudioBytes; // sequence plus bounded audio
    public const long MaximumSegmentBytes = 8 * 1024 * 1024;

    public static async Task WriteAsync(Stream stream, TtsStreamFrameKind kind,
                                        ReadOnlyMemory<byte> payload, CancellationToken token) {
        // Only the length range and the kind are checked here. The 4096-byte cap on non-audio
        // frames is enforced when reading.
        if (payload.Length == 0 || payload.Length > MaximumFrameBytes || !Enum.IsDefined(kind)) {
            throw new InvalidDataException("Invalid TTS stream frame.");
        }
        var header = new byte[5];
        header[0] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(payload, token).ConfigureAwait(false);
        // The stream is flushed after every frame, so each frame is sent whole as soon as it is
        // written.
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async IAsyncEnumerable<TtsStreamFrame> ReadAsync(Stream stream,
        [EnumeratorCancellation] CancellationToken token,
        TimeSpan? frameTimeout = null,
        TimeSpan? nextAudioTimeout = null) {
        if (frameTimeout is { } headerLimit && headerLimit <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(frameTimeout));
        }
        if (nextAudioTimeout is { } audioLimit && audioLimit <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(nextAudioTimeout));
        }
        var header = new byte[5];
        while (true) {
            // A new linked source is created on each pass, so the frame timeout restarts for every
            // frame and covers both its header and its payload.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (frameTimeout is { } limit) deadline.CancelAfter(limit);
            var observedToken = deadline.Token;
            // The first byte is read on its own so that end of stream at a frame boundary ends the
            // sequence cleanly. If the stream ends partway through a header or payload,
            // ReadExactlyAsync throws instead.
            if (await stream.ReadAsync(header.AsMemory(0, 1), observedToken).ConfigureAwait(false) == 0) {
                break;
            }
            await stream.ReadExactlyAsync(header.AsMemory(1), observedToken).ConfigureAwait(false);
            var kind = (TtsStreamFrameKind)header[0];
            var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
            if (!Enum.IsDefined(kind) || length <= 0 || length > MaximumFrameBytes
                || (kind != TtsStreamFrameKind.Audio && length > 4096)) {
                throw new InvalidDataException("Invalid TTS stream frame.");
            }
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, observedToken).ConfigureAwait(false);
            // Stops the timer before the frame is handed to the caller.
            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
            // Once audio has arrived, later frames are bounded by the next-audio limit.
            if (kind == TtsStreamFrameKind.Audio && nextAudioTimeout is { } next) {
                // Takes effect from the next pass, because each new deadline reads frameTimeout.
                frameTimeout = next;
            }
            yield return new TtsStreamFrame(kind, payload);
        }
    }

    public static byte[] Audio(int sequence, ReadOnlySpan<byte> pcm) {
        // The byte count must be even and at most 48,000. For example, 100 PCM bytes with sequence
        // 3 give a 104-byte payload: 3 as four little-endian bytes, then the PCM.
        if (sequence < 0 || pcm.IsEmpty || pcm.Length % 2 != 0 || pcm.Length > MaximumAudioBytes) {
            throw new InvalidDataException("Invalid TTS PCM chunk.");
        }
        var result = new byte[pcm.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(result, sequence);
        pcm.CopyTo(result.AsSpan(4));
        return result;
    }

    /// <summary>
    /// Lays out 12 bytes: the chunk count as int32 at offset 0, then the byte total as int64 at
    /// offset 4. Neither value is checked.
    /// </summary>
    public static byte[] Complete(int chunks, long bytes) {
        var result = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(result, chunks);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(4), bytes);
        return result;
    }
}

/// <summary>Bounded LF-delimited UTF-8 events.</summary>
public static class BoundedUtf8Lines {
    public static async IAsyncEnumerable<string> ReadAsync(Stream stream, int maximumBytes,
        [EnumeratorCancellation] CancellationToken token) {
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // Lines can span reads, so partial bytes collect in line until an LF arrives.
        var buffer = new byte[8192];
        using var line = new MemoryStream();
        while (true) {
            var count = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (count == 0) {
                if (line.Length != 0) throw new EndOfStreamException("TTS event was truncated.");
                break;
            }
            var offset = 0;
            for (var index = 0; index < count; index++) {
                if (buffer[index] != (byte)'\n') continue;
                // The limit counts the bytes before the LF, including any CR. With maximumBytes 5,
                // "hello\n" passes and "hello!\n" throws.
                if (line.Length + index - offset > maximumBytes) {
                    throw new InvalidDataException("TTS event exceeds limit.");
                }
                line.Write(buffer, offset, index - offset);
                // GetBuffer is allowed because line was created with the parameterless
                // constructor. Only the first Length bytes are decoded.
                yield return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length)
                    .TrimEnd('\r');
                line.SetLength(0);
                offset = index + 1;
            }
            // Leftover bytes after the last LF are checked against the same limit before they are
            // carried into the next read.
            if (line.Length + count - offset > maximumBytes) throw new InvalidDataException("TTS event exceeds limit.");
            line.Write(buffer, offset, count - offset);
        }
    }
}

/// <summary>Typed contract for a speech synthesis request.</summary>
public sealed record TtsSynthesisRequest(
    string Text,
    string TargetLanguage,
    string VoiceId,
    Guid SegmentId = default,
    Action<TtsSynthesisTelemetry>? Telemetry = null);

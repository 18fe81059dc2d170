/*
 * Frames a translation response stream as a one-byte kind, a four-byte little-endian payload
 * length and a payload of 1 to 131072 bytes. WriteAsync validates each frame, writes header and
 * payload, then flushes. ReadAsync accepts an optional leading FirstText frame whose single byte
 * is version 1, yields it, then yields the next frame and stops. A bad header, a repeated
 * FirstText or another version throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace LiveTranslate.Core;

public sealed record ContextualTextFrame(ContextualTextFrameKind Kind, byte[] Payload);

public static class ContextualTextStreamProtocol
{
    public const string ContentType = "application/vnd.livetranslate.translation-stream.v1";
    public const int MaximumPayloadBytes = 131072;

    public static async Task WriteAsync(Stream stream, ContextualTextFrameKind kind, ReadOnlyMemory<byte> payload, CancellationToken token)
    {
        // Undefined kinds and empty or oversized payloads are refused before any byte is written.
        if (!Enum.IsDefined(kind) || payload.Length is < 1 or > MaximumPayloadBytes) throw new InvalidDataException("Invalid translation stream frame.");
        var header = new byte[5]; header[0] = (byte)kind; BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false); await stream.WriteAsync(payload, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async IAsyncEnumerable<ContextualTextFrame> ReadAsync(Stream stream, [EnumeratorCancellation] CancellationToken token)
    {
        var header = new byte[5]; var firstFrame = false; var notifications = 0;
        while (notifications < 2)
        {
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            // The length is read as signed, so a header with the high bit set yields a negative
            // value that the next check rejects.
            var kind = (ContextualTextFrameKind)header[0]; var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
            if (!Enum.IsDefined(kind) || length is < 1 or > MaximumPayloadBytes) throw new InvalidDataException("Invalid translation stream frame.");
            if (kind == ContextualTextFrameKind.FirstText) { if (firstFrame || length != 1) throw new InvalidDataException("Invalid first-text notification."); }
            var payload = new byte[length]; await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
            if (kind == ContextualTextFrameKind.FirstText) { if (payload[0] != 1) throw new InvalidDataException("Unsupported translation stream version."); firstFrame = true; }
            yield return new ContextualTextFrame(kind, payload);
            // Any kind other than FirstText ends the response, so one call reads at most two
            // frames.
            if (kind != ContextualTextFrameKind.FirstText) yield break;
            ++notifications;
        }
        throw new InvalidDataException("Translation stream has no completed response.");
    }
}

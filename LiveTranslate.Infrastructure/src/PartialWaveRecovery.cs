/*
 * Makes a playable copy of an interrupted 16-bit PCM WAV recording whose name ends in
 * .partial.wav, and leaves the source file untouched. RecoverCopyAsync checks the fixed 44-byte
 * header and takes the payload length from the file size rather than from the header's size
 * fields. It then streams whole sample blocks through Pcm16WaveWriter into a temporary file, and
 * CompleteAsync writes the final sizes. The temporary file is renamed to the .recovered.wav name
 * on success and deleted on any failure.
 */
using System.Buffers.Binary;

using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>
/// PcmBytes is the audio payload that was copied; DiscardedTrailingBytes counts the bytes after the
/// last whole sample block, which were dropped.
/// </summary>
public sealed record WaveRecoveryResult(
    string RecoveredPath,
    long PcmBytes,
    long DiscardedTrailingBytes,
    PcmFormat Format);

public static class PartialWaveRecovery
{
    public static async Task<WaveRecoveryResult> RecoverCopyAsync(
        string partialFile,
        CancellationToken token = default)
    {
        var source = Path.GetFullPath(partialFile);
        const string suffix = ".partial.wav";
        if (!source.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Select a partial WAV segment.", nameof(partialFile));

        // For example, take.partial.wav becomes take.recovered.wav in the same folder; the suffix
        // check ignores case, so the slice removes exactly its length.
        var destination = source[..^suffix.Length] + ".recovered.wav";
        if (File.Exists(destination)) throw new IOException("A recovered copy already exists.");

        await using var input = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The upper bound keeps the payload small enough that payload plus 36 still fits the
        // unsigned 32-bit RIFF size field.
        if (input.Length < 44 || input.Length - 44 > 4_294_967_259L)
            throw new InvalidDataException("Invalid partial WAV length.");

        var header = new byte[44];
        await input.ReadExactlyAsync(header, token);
        // The size fields at offsets 4 and 40 are never read, since an interrupted recording may
        // lack them; only the chunk markers, a 16-byte fmt chunk, format tag 1 and 16 bits per
        // sample are required.
        if (!header.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !header.AsSpan(8, 8).SequenceEqual("WAVEfmt "u8) ||
            !header.AsSpan(36, 4).SequenceEqual("data"u8) ||
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16)) != 16 ||
            BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20)) != 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(34)) != 16)
        {
            throw new InvalidDataException("Unsupported partial WAV header.");
        }

        var channels = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(22));
        var rate = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
        if (channels is < 1 or > 2 || rate is < 8000 or > 384000)
            throw new InvalidDataException("Invalid PCM format.");
        var format = new PcmFormat((int)rate, channels, PcmEncoding.Signed16LittleEndian);
        // Block align and byte rate must match what the writer will produce for this format, so
        // the rebuilt header agrees with the source.
        if (BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(32)) != format.BlockAlign ||
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28)) != rate * format.BlockAlign)
        {
            throw new InvalidDataException("Inconsistent PCM header.");
        }

        var available = input.Length - 44;
        // Trailing bytes of a torn sample block are dropped; if BlockAlign is 4, 1003 available
        // bytes give a payload of 1000 and 3 discarded.
        var payload = available - available % format.BlockAlign;
        if (payload == 0)
            throw new InvalidDataException("No complete PCM samples can be recovered.");

        // The random suffix keeps concurrent recoveries from colliding, and staying in the
        // destination folder makes the final move a rename.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        // Set only after CreateNew succeeds, so cleanup never deletes a file this call did not
        // create.
        var created = false;
        var buffer = new byte[65_536];
        try
        {
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65_536,
                FileOptions.Asynchronous))
            {
                created = true;
                // The writer's limit is exactly the payload, and leaveOpen is true, so the outer
                // using closes the file after the writer is disposed.
                await using (var writer = await Pcm16WaveWriter.CreateAsync(output, format, payload, true, token))
                {
                    var remaining = payload;
                    long sequence = 0;
                    long sampleOffset = 0;
                    var streamId = Guid.NewGuid();
                    while (remaining > 0)
                    {
                        var count = (int)Math.Min(buffer.Length, remaining);
                        await input.ReadExactlyAsync(buffer.AsMemory(0, count), token);
                        // Each chunk becomes one frame with a fresh stream id and consecutive
                        // sequence numbers, and sampleOffset advances by that frame's sample
                        // count.
                        var frame = new AudioFrame(
                            streamId, new AudioGeneration(0, 0), sequence++, 0, sampleOffset, format,
                            buffer.AsSpan(0, count), null);
                        if (!await writer.TryWriteAsync(frame, token))
                            throw new InvalidDataException("Recovered PCM exceeded its expected size.");
                        sampleOffset += frame.SampleCount;
                        remaining -= count;
                    }
                    await writer.CompleteAsync(token);
                }
            }

            // A cancellation that arrives after the copy still stops the result from being
            // published.
            token.ThrowIfCancellationRequested();
            // With overwrite false, a destination created since the earlier check makes the move
            // throw, and the temporary file is then removed below.
            File.Move(temporary, destination, false);
            return new WaveRecoveryResult(destination, payload, available - payload, format);
        }
        finally
        {
            // The buffer is cleared because it held audio.
            Array.Clear(buffer);
            if (created && File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

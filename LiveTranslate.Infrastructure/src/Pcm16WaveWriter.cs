/*
 * Writes mono or stereo 16-bit PCM into a seekable stream as a canonical 44-byte-header WAV.
 * CreateAsync writes a header with zero sizes, TryWriteAsync appends frame bytes up to a
 * block-aligned limit, and CompleteAsync seeks back to rewrite the header with the real size and
 * then flushes. A semaphore serializes these operations and disposal, so DataBytes and the header
 * stay consistent. A failed write or header rewrite marks the writer faulted, and it refuses
 * further writes. Disposing without completing leaves the zero-size header in place.
 */
using System.Buffers.Binary;

using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class Pcm16WaveWriter : IAsyncDisposable
{
    private readonly Stream stream;
    private readonly PcmFormat format;
    /// <summary>
    /// The maximum payload in bytes, a multiple of BlockAlign, so a full segment ends on a sample
    /// boundary.
    /// </summary>
    private readonly long limit;
    private readonly bool leaveOpen;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set when a stream write fails, since neither the stream position nor DataBytes can then be
    /// relied on.
    /// </summary>
    private bool faulted;
    private bool disposed;
    /// <summary>
    /// Set only once disposal finishes, so a close that throws is retried on the next DisposeAsync.
    /// </summary>
    private bool closeConfirmed;

    public long DataBytes { get; private set; }
    public bool IsCompleted { get; private set; }

    private Pcm16WaveWriter(Stream stream, PcmFormat format, long limit, bool leaveOpen)
    {
        this.stream = stream;
        this.format = format;
        this.limit = limit;
        this.leaveOpen = leaveOpen;
    }

    public static async Task<Pcm16WaveWriter> CreateAsync(
        Stream stream, PcmFormat format, long maxDataBytes = 1_000_000_000, bool leaveOpen = false,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(format);
        format.Validate();
        if (format.Encoding != PcmEncoding.Signed16LittleEndian || format.Channels > 2)
            throw new NotSupportedException("WAV recording accepts mono/stereo PCM16 only.");
        // The stream must start empty at position 0 because CompleteAsync overwrites bytes 0 to 43
        // in place.
        if (!stream.CanWrite || !stream.CanSeek || stream.Position != 0 || stream.Length != 0)
            throw new ArgumentException("An empty, writable, seekable stream is required.", nameof(stream));
        // The cap keeps the data size plus 36 inside the uint RIFF size field; a limit below
        // BlockAlign would round down to zero.
        if (maxDataBytes < format.BlockAlign || maxDataBytes > 4_294_967_259L)
            throw new ArgumentOutOfRangeException(nameof(maxDataBytes));

        var writer = new Pcm16WaveWriter(
            stream, format, maxDataBytes - maxDataBytes % format.BlockAlign, leaveOpen);
        try { await stream.WriteAsync(writer.Header(0), token); }
        catch
        {
            // On failure the caller never receives the writer, so the stream is closed here unless
            // the caller keeps ownership of it.
            if (!leaveOpen) await stream.DisposeAsync();
            throw;
        }
        return writer;
    }

    public async Task<bool> TryWriteAsync(AudioFrame frame, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        await gate.WaitAsync(token);
        try
        {
            EnsureWritable();
            if (frame.Format != format)
                throw new ArgumentException("PCM format changed within a WAV segment.", nameof(frame));
            // The check is written as a subtraction so it cannot overflow; a frame that does not
            // fit is rejected without being written, and the writer stays usable.
            if (frame.ByteCount > limit - DataBytes) return false;

            // The copy is cleared after the write, whether or not the write succeeds.
            var bytes = frame.CopyPcm();
            try
            {
                await stream.WriteAsync(bytes, token);
                DataBytes += bytes.Length;
            }
            catch
            {
                faulted = true;
                throw;
            }
            finally { Array.Clear(bytes); }
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task CompleteAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            // This is checked before EnsureWritable so a repeated call returns instead of
            // throwing.
            if (IsCompleted) return;
            EnsureWritable();
            try
            {
                stream.Position = 0;
                // The cast is lossless because DataBytes never exceeds limit.
                await stream.WriteAsync(Header((uint)DataBytes), token);
                await stream.FlushAsync(token);
                IsCompleted = true;
            }
            catch
            {
                faulted = true;
                throw;
            }
        }
        finally { gate.Release(); }
    }

    private void EnsureWritable()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (faulted || IsCompleted)
            throw new InvalidOperationException("The WAV segment is no longer writable.");
    }

    private byte[] Header(uint bytes)
    {
        var h = new byte[44];
        "RIFF"u8.CopyTo(h);
        // The RIFF size counts everything after the first 8 bytes: the 36 remaining header bytes
        // plus the data.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), bytes + 36);
        "WAVEfmt "u8.CopyTo(h.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22), (ushort)format.Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), (uint)format.SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28), (uint)(format.SampleRate * format.BlockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32), (ushort)format.BlockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34), 16);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), bytes);
        return h;
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            // If closing the stream throws, closeConfirmed stays false and a later call tries
            // again; disposed is already set, so writes are refused either way.
            if (closeConfirmed) return;
            disposed = true;
            if (!leaveOpen) await stream.DisposeAsync();
            closeConfirmed = true;
        }
        finally { gate.Release(); }
    }
}

/*
 * Keeps the newest contiguous run of submitted render PCM, up to a fifth of a second, along with
 * the frame index of its first frame. Add appends data and counts every stale or non-contiguous
 * frame it drops in DiscardedFrames. Publish hands the run out as a numbered block only when the
 * device timing says it ends at the last submitted frame, and then empties the buffer.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

internal sealed class PendingRenderReference : IDisposable
{
    private readonly PcmFormat format;
    private readonly byte[] pending;
    private int bytes;
    private long firstFrame, sequence;
    private bool disposed;
    internal int PendingBytes => bytes;
    internal long DiscardedFrames { get; private set; }
    internal bool IsErased => pending.All(static value => value == 0);

    internal PendingRenderReference(PcmFormat format)
    {
        format.Validate();
        this.format = format;
        // Capacity is SampleRate / 5 frames, so 48000 Hz with BlockAlign 4 gives 9600 frames, or
        // 38400 bytes.
        pending = new byte[checked(format.SampleRate / 5 * format.BlockAlign)];
        if (pending.Length == 0) throw new ArgumentOutOfRangeException(nameof(format));
    }

    internal void Add(long firstSubmittedFrame, ReadOnlySpan<byte> pcm)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (firstSubmittedFrame < 0 || pcm.IsEmpty || pcm.Length % format.BlockAlign != 0)
            throw new ArgumentException("Invalid submitted reference PCM.");
        var end = checked(firstSubmittedFrame + pcm.Length / format.BlockAlign);
        // Input that leaves a gap after, or overlaps, the buffered run makes that run unusable, so
        // the whole run is discarded.
        if (bytes > 0 && firstSubmittedFrame != firstFrame + bytes / format.BlockAlign)
        {
            DiscardedFrames += bytes / format.BlockAlign;
            Clear();
        }
        // Input at least as large as the buffer keeps only its last capacity bytes, and the start
        // frame is recomputed from the end of the input.
        if (pcm.Length >= pending.Length)
        {
            DiscardedFrames += bytes / format.BlockAlign + (pcm.Length - pending.Length) / format.BlockAlign;
            Clear();
            var length = pending.Length;
            pcm[^length..].CopyTo(pending);
            bytes = pending.Length;
            firstFrame = end - bytes / format.BlockAlign;
            return;
        }
        if (bytes == 0) firstFrame = firstSubmittedFrame;
        // Drops the oldest bytes to make room. With a capacity of 38400, 30000 bytes buffered and
        // 10000 incoming, 1600 bytes (400 frames at BlockAlign 4) are shifted out.
        var move = Math.Max(0, bytes + pcm.Length - pending.Length);
        if (move > 0)
        {
            pending.AsSpan(move, bytes - move).CopyTo(pending);
            bytes -= move;
            firstFrame += move / format.BlockAlign;
            DiscardedFrames += move / format.BlockAlign;
            pending.AsSpan(bytes).Clear();
        }
        pcm.CopyTo(pending.AsSpan(bytes));
        bytes += pcm.Length;
    }

    internal RenderedPcmBlock? Publish(RenderTimingObservation timing)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (bytes == 0 || timing.DevicePosition == 0 || timing.DeviceFrequency == 0 || timing.SampleRate != format.SampleRate
            || timing.MasterTimestamp < 0 || timing.PaddingFrames < 0 || timing.StreamLatency < TimeSpan.Zero
            || firstFrame + bytes / format.BlockAlign != timing.SubmittedFrames) return null;
        var block = new RenderedPcmBlock(sequence++, firstFrame, format, pending.AsMemory(0, bytes).ToArray(), timing);
        Clear();
        return block;
    }

    private void Clear()
    {
        Array.Clear(pending);
        bytes = 0;
    }

    public void Dispose()
    {
        if (disposed) return;
        Clear();
        disposed = true;
    }
}

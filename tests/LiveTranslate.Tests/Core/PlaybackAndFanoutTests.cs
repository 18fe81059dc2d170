/*
 * Exercises RoutePlaybackBuffer, which holds one stream's frames for a playback device,
 * prebuffering before it plays, padding short reads with silence and refusing frames it cannot
 * accept, and AudioFanout delivery to several routes.
 */
using System.Buffers.Binary;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class PlaybackAndFanoutTests
{
    private static readonly PcmFormat Pcm16k = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    private static readonly Guid Stream = Guid.NewGuid();
    private static readonly AudioGeneration Gen = new(1, 0);

    /// <summary>
    /// Fills every 16-bit sample with value; the sample index is sequence times samples, so default
    /// 160-sample frames (320 bytes, 10 ms) are contiguous.
    /// </summary>
    private static AudioFrame Frame(long sequence, int samples = 160, short value = 1000,
        AudioGeneration? generation = null, PcmFormat? format = null)
    {
        var fmt = format ?? Pcm16k;
        var pcm = new byte[samples * fmt.BlockAlign];
        for (var i = 0; i < pcm.Length; i += 2) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i), value);
        return new AudioFrame(Stream, generation ?? Gen, sequence, 0, sequence * samples, fmt, pcm);
    }

    // 20 ms prebuffer = 640 bytes; capacity 3200 bytes.
    private static RoutePlaybackBuffer Buffer() =>
        new(Stream, Gen, Pcm16k, TimeSpan.FromMilliseconds(20), TimeSpan.FromSeconds(1), 3200);

    private static short FirstSample(byte[] pcm) => BinaryPrimitives.ReadInt16LittleEndian(pcm);

    [Fact]
    public void Playback_prebuffers_then_plays_then_drains_to_stopped()
    {
        var buffer = Buffer();
        var device = new byte[640];
        Assert.Equal(PlaybackEnqueueResult.Accepted, buffer.Enqueue(Frame(0)));

        // One 320-byte frame is below the 640-byte prebuffer, so the read is filled with silence
        // and the buffer stays Buffering.
        Assert.Equal(640, buffer.Read(device));
        Assert.Equal(0, FirstSample(device));
        Assert.Equal(PlaybackBufferState.Buffering, buffer.Snapshot.State);

        buffer.Enqueue(Frame(1));
        // Two frames make 640 bytes, reaching the prebuffer, so all 320 samples play at the frame
        // value.
        Assert.Equal(640, buffer.Read(device));
        Assert.All(Enumerable.Range(0, 320), i => Assert.Equal(1000, BinaryPrimitives.ReadInt16LittleEndian(device.AsSpan(i * 2))));

        buffer.Enqueue(Frame(2));
        // Drain lets the last 320 bytes play without reaching the prebuffer; the read returns only
        // those bytes, after which the buffer stops and refuses new frames.
        buffer.Drain();
        Assert.Equal(320, buffer.Read(device));
        Assert.Equal(PlaybackBufferState.Stopped, buffer.Snapshot.State);
        Assert.Equal(PlaybackEnqueueResult.Closed, buffer.Enqueue(Frame(3)));
    }

    [Fact]
    public void A_full_scale_negative_sample_plays_through_at_full_volume()
    {
        var buffer = Buffer();
        var device = new byte[640];
        buffer.Enqueue(Frame(0, value: short.MinValue));
        buffer.Enqueue(Frame(1, value: short.MinValue));

        Assert.Equal(640, buffer.Read(device));
        // short.MinValue must come back unchanged, with no clipping or inversion.
        Assert.Equal(short.MinValue, FirstSample(device));
    }

    [Fact]
    public void Enqueue_refuses_stale_foreign_and_out_of_order_frames_and_overflow_latches_backlogged()
    {
        var buffer = Buffer();
        // Generation (1, 1) differs from the buffer's (1, 0) and is refused as stale.
        Assert.Equal(PlaybackEnqueueResult.Stale, buffer.Enqueue(Frame(0, generation: new(1, 1))));
        Assert.Equal(PlaybackEnqueueResult.WrongFormat,
            buffer.Enqueue(Frame(0, format: new(48_000, 1, PcmEncoding.Signed16LittleEndian))));
        // 1000 samples is 2000 bytes, within the 3200-byte capacity.
        Assert.Equal(PlaybackEnqueueResult.Accepted, buffer.Enqueue(Frame(5, samples: 1000)));
        // Reusing sequence 5 counts as out of order.
        Assert.Equal(PlaybackEnqueueResult.OutOfOrder, buffer.Enqueue(Frame(5)));

        // Another 2000 bytes would make 4000, over capacity; the buffer latches Backlogged,
        // refuses even the small frame 7, and the snapshot shows its bytes discarded with nothing
        // left to read.
        Assert.Equal(PlaybackEnqueueResult.Backlogged, buffer.Enqueue(Frame(6, samples: 1000)));
        Assert.Equal(PlaybackEnqueueResult.Backlogged, buffer.Enqueue(Frame(7)));
        Assert.Equal(0, buffer.Read(new byte[640]));
        Assert.Equal((PlaybackBufferState.Backlogged, 0L), (buffer.Snapshot.State, buffer.Snapshot.Bytes));
    }

    [Fact]
    public void A_completed_segment_shorter_than_the_prebuffer_plays_and_its_tail_counts_as_underrun()
    {
        var buffer = Buffer();
        var segment = Guid.NewGuid();
        // Completing the segment lets its 320 bytes play although they fall short of the 640-byte
        // prebuffer.
        buffer.Enqueue(Frame(0), segment);
        buffer.CompleteSegment(segment);
        var device = new byte[640];

        Assert.Equal(640, buffer.Read(device));
        Assert.Equal(1000, FirstSample(device));
        // Byte 320 is where the segment's audio ends; the silence after it counts as one underrun
        // while the state stays Playing.
        Assert.Equal(0, BinaryPrimitives.ReadInt16LittleEndian(device.AsSpan(320)));
        Assert.Equal((PlaybackBufferState.Playing, 1L), (buffer.Snapshot.State, buffer.Snapshot.Underruns));
    }

    [Fact]
    public async Task Fanout_delivers_each_frame_to_every_route_and_completes_them()
    {
        using var fanout = new AudioFanout(Stream, Gen);
        var first = fanout.Attach(Guid.NewGuid(), 1 << 20, TimeSpan.FromSeconds(1));
        var second = fanout.Attach(Guid.NewGuid(), 1 << 20, TimeSpan.FromSeconds(1));

        Assert.True(fanout.Publish(Frame(0)).Accepted);
        // A second frame with the same sequence is not accepted.
        Assert.False(fanout.Publish(Frame(0)).Accepted);
        fanout.Complete();

        // Each route gets the one accepted frame and then null after Complete.
        foreach (var route in new[] { first, second })
        {
            Assert.Equal(0, (await route.ReadAsync())!.Sequence);
            Assert.Null(await route.ReadAsync());
        }
    }
}

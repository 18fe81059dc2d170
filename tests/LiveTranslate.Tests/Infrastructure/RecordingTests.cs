/*
 * Tests session recording from the controller down to the files it writes. The controller
 * validates the streams, accepts frames while running, and on stop leaves a completed WAV segment
 * and JSON manifests for the session and each track. A separate test drives the queue worker with
 * a sink that can fail, checking the end reason it reports for each fault. The last test recovers
 * a WAV left partly written.
 */
using System.Buffers.Binary;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using static LiveTranslate.Tests.Infrastructure.Infra;

namespace LiveTranslate.Tests.Infrastructure;

public sealed class RecordingTests
{
    /// <summary>
    /// 16 kHz mono PCM16; the controller rejects the same stream when it uses float samples.
    /// </summary>
    static readonly PcmFormat Mono16k = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    static readonly RecordingAudioStream Stream = new(Guid.NewGuid(), new AudioGeneration(7, 0), Mono16k, true, null);

    /// <summary>
    /// Each frame's position is sequence times samples. At the default of 160 samples (10 ms at 16
    /// kHz), each frame carries 320 bytes.
    /// </summary>
    static AudioFrame Frame(long sequence, int samples = 160) =>
        new(Stream.StreamId, Stream.Generation, sequence, 0, sequence * samples, Mono16k, Pcm(samples, 100));

    [Fact]
    public async Task Recording_writes_the_stream_to_a_completed_wave_segment_and_manifests()
    {
        using var folder = new TempFolder();
        await using var controller = new SessionRecordingController();
        var floating = Stream with { Format = new PcmFormat(16_000, 1, PcmEncoding.Float32LittleEndian) };
        // A float32 stream is rejected with ArgumentException before the valid recording starts in
        // the same folder.
        await Assert.ThrowsAsync<ArgumentException>(() => controller.StartAsync(folder.Path, [floating]));

        await controller.StartAsync(folder.Path, [Stream]);
        for (var sequence = 0; sequence < 3; sequence++) Assert.True(controller.TryEnqueue(Stream, Frame(sequence)));
        await controller.StopAsync();

        var track = controller.Status.Tracks.Single();
        // Three frames of 160 samples at 2 bytes each give the 960 bytes reported.
        Assert.Equal(new RecordingResult(RecordingEndReason.Completed, 3, 960), track.Result);
        var wave = await File.ReadAllBytesAsync(Path.Combine(track.DirectoryPath, "segment-00001.wav"));
        // A 44-byte header plus 960 data bytes; the data chunk size at offset 40 has been
        // finalised to 960.
        Assert.Equal((44 + 960, 960u), (wave.Length, BinaryPrimitives.ReadUInt32LittleEndian(wave.AsSpan(40))));
        Assert.Contains("\"State\": \"Completed\"", File.ReadAllText(Path.Combine(controller.Status.DirectoryPath, "recording.json")));
        Assert.Contains("\"State\": \"Completed\"", File.ReadAllText(Path.Combine(track.DirectoryPath, "manifest.json")));
        // Once stopped, the controller refuses any further frames.
        Assert.False(controller.TryEnqueue(Stream, Frame(3)));
    }

    /// <summary>
    /// A sink whose write or dispose throws, depending on the flags, so each failure path can be
    /// triggered.
    /// </summary>
    sealed class Sink(bool failWrite, bool failDispose) : IRecordingFrameSink
    {
        public Task WriteAsync(AudioFrame frame, CancellationToken token) => failWrite ? throw new IOException("disk") : Task.CompletedTask;
        public Task CompleteAsync(CancellationToken token) => Task.CompletedTask;
        public ValueTask DisposeAsync() => failDispose ? throw new IOException("close") : ValueTask.CompletedTask;
    }

    [Theory]
    [InlineData("overflow", RecordingEndReason.Overflow)]
    [InlineData("abort", RecordingEndReason.Aborted)]
    [InlineData("write", RecordingEndReason.WriteFailed)]
    [InlineData("dispose", RecordingEndReason.CleanupFailed)]
    public async Task Queue_worker_reports_why_a_recording_ended(string fault, RecordingEndReason reason)
    {
        // With a limit of 100 the very first frame is refused, which the worker reports as
        // Overflow; the other cases use a limit large enough that it never applies.
        var worker = new RecordingQueueWorker(new Sink(fault == "write", fault == "dispose"), Stream.StreamId, Stream.Generation,
            fault == "overflow" ? 100 : 1 << 20, TimeSpan.FromSeconds(2));
        Assert.Equal(fault != "overflow", worker.TryEnqueue(Frame(0)));
        // Only the abort case stops without draining the queued frame, and it ends as Aborted.
        var stop = worker.StopAsync(drain: fault != "abort");
        // A sink that could not be closed is reported to the caller so it can retry the stop.
        if (fault == "dispose") await Assert.ThrowsAsync<IOException>(() => stop);
        else await stop;
        // Completion reports the reason even when StopAsync itself threw.
        Assert.Equal(reason, (await worker.Completion).Reason);
        // After any kind of stop, the worker refuses new frames.
        Assert.False(worker.TryEnqueue(Frame(1)));
    }

    [Fact]
    public async Task A_partial_segment_is_recovered_into_a_complete_copy_without_its_torn_tail()
    {
        using var folder = new TempFolder();
        var partial = Path.Combine(folder.Path, "segment-00001.partial.wav");
        var stereo = new PcmFormat(16_000, 2, PcmEncoding.Signed16LittleEndian);
        await using (var file = File.Create(partial))
        {
            // The writer is dropped without completing, as after a crash: the header keeps zero sizes.
            var writer = await Pcm16WaveWriter.CreateAsync(file, stereo, leaveOpen: true);
            // 200 samples of 9 give 400 bytes, which is 100 stereo frames of 4 bytes each.
            await writer.TryWriteAsync(new AudioFrame(Guid.NewGuid(), new AudioGeneration(0, 0), 0, 0, 0, stereo, Pcm(200, 9)));
            await writer.DisposeAsync();
            // One stray byte after the audio forms an incomplete stereo frame, as a torn tail
            // would.
            file.WriteByte(1);
        }

        var result = await PartialWaveRecovery.RecoverCopyAsync(partial);

        // The 401 bytes after the header keep 400 (whole 4-byte blocks) and discard 1; the format
        // is read back from the partial header.
        Assert.Equal((400L, 1L, stereo), (result.PcmBytes, result.DiscardedTrailingBytes, result.Format));
        Assert.EndsWith("segment-00001.recovered.wav", result.RecoveredPath);
        var copy = await File.ReadAllBytesAsync(result.RecoveredPath);
        // The copy is 44 + 400 = 444 bytes; its RIFF size at offset 4 is 444 − 8 = 436, and its
        // data size at offset 40 is 400.
        Assert.Equal((444, 436u, 400u), (copy.Length, BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(copy.AsSpan(40))));
        // Recovering the same partial file a second time throws IOException.
        await Assert.ThrowsAsync<IOException>(() => PartialWaveRecovery.RecoverCopyAsync(partial));
    }
}

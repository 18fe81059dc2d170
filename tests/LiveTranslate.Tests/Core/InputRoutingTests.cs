/*
 * Drives AudioInputRouter end to end with fakes: a device catalog with one endpoint, a capture
 * service whose session publishes frames through an AudioFanout, and a converter factory that only
 * re-chunks. Open shows the required order, Select then OpenCaptureAsync then CreateOutput, and
 * the tests check frame flow into the canonical stream, exclusive capture ownership and reporting
 * of sample gaps.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class InputRoutingTests
{
    private static readonly PcmFormat Pcm16k = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    private static readonly AudioGeneration Gen = new(1, 0);

    /// <summary>
    /// Frames published with Send go through Producer into the route queue attached in the
    /// constructor, which the router reads as the capture's frames.
    /// </summary>
    private sealed class FakeCapture : IAudioCaptureSession
    {
        /// <summary>
        /// Continuations run asynchronously, so completing the capture inside StopAsync or
        /// DisposeAsync does not run waiting code inline.
        /// </summary>
        private readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public FakeCapture(AudioGeneration generation)
        {
            Producer = new AudioFanout(StreamId, generation);
            Frames = Producer.Attach(Guid.NewGuid(), 1 << 20, TimeSpan.FromSeconds(10));
        }
        public AudioFanout Producer { get; }
        public Guid StreamId { get; } = Guid.NewGuid();
        public PcmFormat Format => Pcm16k;
        public AudioRouteQueue Frames { get; }
        public Task Completion => done.Task;
        public Task StopAsync(CancellationToken cancellationToken = default) { done.TrySetResult(); return Task.CompletedTask; }
        public ValueTask DisposeAsync() { Producer.Dispose(); done.TrySetResult(); return ValueTask.CompletedTask; }

        /// <summary>
        /// Each frame is 3200 bytes, 1600 samples of 16-bit mono at 16 kHz, so contiguous frames
        /// advance the sample index by 1600.
        /// </summary>
        public void Send(long sequence, long sampleIndex) =>
            Producer.Publish(new AudioFrame(StreamId, Gen, sequence, 0, sampleIndex, Pcm16k, new byte[3200]));
    }

    private sealed class Devices : IAudioDeviceService
    {
        public IReadOnlyList<AudioEndpoint> Enumerate() => [new("line-1", "Line In", true, true)];
        public Task TestMicrophoneAsync(string endpointId, Action<float> onPeak, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task TestSpeakerAsync(string endpointId, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class Captures : IAudioCaptureService
    {
        /// <summary>
        /// Records the most recent session so a test can push frames into the capture the router
        /// opened.
        /// </summary>
        public FakeCapture? Last;
        public Task<IAudioCaptureSession> StartAsync(string endpointId, AudioGeneration generation, CancellationToken cancellationToken) =>
            Task.FromResult<IAudioCaptureSession>(Last = new FakeCapture(generation));
    }

    /// <summary>Same-format converter: Core's packetizer re-chunks without resampling.</summary>
    private sealed class PassThroughConverters : IAudioFrameConverterFactory
    {
        /// <summary>
        /// Any format mismatch throws, so a test fails if the router asks for resampling.
        /// </summary>
        public IAudioFrameConverter Create(PcmFormat input, PcmFormat output, int chunkMilliseconds) =>
            input == output ? new PcmFramePacketizer(output, chunkMilliseconds) : throw new NotSupportedException();
    }

    private static async Task<(AudioInputRouter Router, FakeCapture Capture, CanonicalAudioStream Output)> Open(
        AudioSourceProcessingProfile profile)
    {
        var captures = new Captures();
        var router = new AudioInputRouter([new CaptureDeviceAudioInputCatalog(new Devices(), captures)]);
        // The profile is chosen here, letting the theories run both profiles over the same fake
        // device.
        var snapshot = router.Select(new AudioInputSelection(AudioInputSourceType.PhysicalInputDevice, "line-1", profile));
        var lease = await router.OpenCaptureAsync(snapshot, Gen);
        return (router, captures.Last!, router.CreateOutput(lease, new PassThroughConverters(), Pcm16k));
    }

    [Theory(Timeout = 10_000)]
    [InlineData(AudioSourceProcessingProfile.Microphone)]
    [InlineData(AudioSourceProcessingProfile.Digital)]
    public async Task Selected_source_flows_through_the_processor_to_the_canonical_stream_and_releases_on_dispose(
        AudioSourceProcessingProfile profile)
    {
        var (router, capture, output) = await Open(profile);
        capture.Send(0, 0);
        capture.Send(1, 1600);
        capture.Producer.Complete();

        // Each 1600-sample input frame comes out as exactly one canonical packet, since input and
        // output formats match.
        var frames = new[] { await output.ReadAsync(), await output.ReadAsync() }
            .Select(batch => Assert.Single(batch!.Frames)).ToArray();
        Assert.Equal(new long[] { 0, 1600 }, frames.Select(frame => frame.SourceSampleIndex));
        Assert.All(frames, frame => Assert.Equal("line-1", frame.SourceMetadata!.SourceId));
        // After Producer.Complete, the output ends with null once the two batches are read.
        Assert.Null(await output.ReadAsync());
        Assert.Equal(2, output.ProcessingSnapshot.CanonicalPackets);

        await output.DisposeAsync();
        // Disposing the output releases the capture lease back to the router.
        Assert.False(router.HasCaptureOwner);
    }

    [Fact(Timeout = 10_000)]
    public async Task An_open_capture_blocks_reselection_and_a_second_capture_until_disposed()
    {
        var (router, _, output) = await Open(AudioSourceProcessingProfile.Digital);
        var snapshot = router.SelectedSource;

        // While a lease is open, both reselecting the same source and opening another capture are
        // refused.
        Assert.Throws<InvalidOperationException>(() => router.Select(snapshot.Source.Selection));
        await Assert.ThrowsAsync<InvalidOperationException>(() => router.OpenCaptureAsync(snapshot, Gen));

        await output.DisposeAsync();
        // After release the same selection is accepted and gets a higher revision than the earlier
        // snapshot.
        Assert.True(router.Select(snapshot.Source.Selection).Revision > snapshot.Revision);
    }

    [Theory(Timeout = 10_000)]
    [InlineData(AudioSourceProcessingProfile.Microphone)]
    [InlineData(AudioSourceProcessingProfile.Digital)]
    public async Task A_sample_gap_is_reported_and_output_positions_restart_at_the_gap(AudioSourceProcessingProfile profile)
    {
        var (_, capture, output) = await Open(profile);
        capture.Send(0, 0);
        // The frame at 0 covers samples 0 to 1599, so starting at 4800 leaves a 3200-sample gap
        // that must be flagged on the second batch.
        capture.Send(1, 4800);

        Assert.False((await output.ReadAsync())!.Observation.Discontinuity);
        var gap = (await output.ReadAsync())!;

        Assert.True(gap.Observation.Discontinuity);
        Assert.Equal(4800, Assert.Single(gap.Frames).SourceSampleIndex);
        Assert.Equal(1, output.ProcessingSnapshot.Discontinuities);
        await output.DisposeAsync();
    }
}

/*
 * Tests the quick audio front end, which takes each native capture frame together with the
 * converter's packets for that frame and returns the packets to pass on. The first test uses the
 * real factory: with the native WebRTC library it processes the audio, and without it it must fall
 * back to the converter's baseline packets. The second test injects Decimator as the processor to
 * check how a gap between capture positions is handled.
 */
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.AudioWindows;

public class QuickAudioFrontEndTests
{
    private static readonly PcmFormat Stereo48k = new(48_000, 2, PcmEncoding.Float32LittleEndian);
    private static readonly PcmFormat Mono16k = new(16_000, 1, PcmEncoding.Signed16LittleEndian);

    /// <summary>
    /// The playback service's callback throws if it is ever invoked.
    /// </summary>
    private static WindowsAudioPlaybackService Speakers() =>
        new WindowsAudioPlaybackService(_ => throw new NotSupportedException());

    /// <summary>
    /// Builds and disposes one processor to probe for the native library. Only DllNotFoundException
    /// counts as absent; any other error propagates.
    /// </summary>
    private static bool NativeApmLoads()
    {
        try { new WebRtcAudioProcessor(48_000, 2, 1, 16_000, true, QuickNoiseSuppressionLevel.Moderate).Dispose(); return true; }
        catch (DllNotFoundException) { return false; }
    }

    [Fact]
    public void WebRtc_front_end_turns_float_capture_into_100ms_packets_or_falls_back_to_baseline_without_the_native_apm()
    {
        var frontEnd = new WindowsQuickAudioFrontEndFactory(new QuickAudioFrontEndConfiguration { Enabled = true })
            .Create(1, ["speaker-1"], Speakers(), Mono16k);
        var converter = new WindowsAudioConverterFactory().Create(Stereo48k, Mono16k, 100);
        var baseline = new List<AudioFrame>();
        var output = new List<AudioFrame>();
        // Ten 100 ms stereo frames go through the converter for the baseline. The same frame and
        // its packets then go through the front end.
        for (var i = 0; i < 10; i++)
        {
            var native = StreamingPcmConverterTests.Sine(i);
            var packets = converter.Process(native);
            baseline.AddRange(packets);
            output.AddRange(frontEnd.Process(native, packets));
        }

        Assert.All(output, frame => Assert.Equal(Mono16k, frame.Format));
        Assert.Equal(Enumerable.Range(0, output.Count).Select(i => (long)i), output.Select(frame => frame.Sequence));
        if (NativeApmLoads())
        {
            Assert.True(frontEnd.Snapshot.AecAvailable);
            // The WebRTC processor works in 10 ms blocks, so one second of capture is 100 blocks,
            // and the output stays in 1,600-sample (100 ms at 16 kHz) packets.
            Assert.Equal(100, frontEnd.Snapshot.ProcessedFrames);
            Assert.All(output, frame => Assert.Equal(1_600, frame.SampleCount));
        }
        else
        {
            // The native library is missing here: the front end says why and passes the baseline on.
            Assert.False(frontEnd.Snapshot.AecAvailable);
            Assert.Equal(nameof(DllNotFoundException), frontEnd.Snapshot.FallbackReason);
            // In fallback the output is byte-for-byte the converter's baseline.
            Assert.Equal(baseline.Select(frame => frame.CopyPcm()), output.Select(frame => frame.CopyPcm()));
        }
        frontEnd.Dispose();
    }

    /// <summary>Keeps the first capture channel and every third sample: 48 kHz in, 16 kHz out.</summary>
    private sealed class Decimator : IQuickAudioDspProcessor
    {
        /// <summary>
        /// Resets is read after the capture gap to confirm the front end reset the processor once.
        /// </summary>
        public int Resets;
        /// <summary>
        /// 480 samples per channel is 10 ms at 48 kHz.
        /// </summary>
        public int CaptureSamplesPerChannel => 480;
        public int CaptureChannels => 2;
        public NativeApmStatistics Statistics => new(false, "Test", 0, null, 0, false);
        public NativeVoiceActivity VoiceActivity => new(false, "Test", 0, null, 0, false, null);
        public void Reset() => Resets++;
        public void ProcessRender(float[] reference) { }
        public void ProcessCapture(float[] capture, float[] cleaned, int streamDelayMs)
        {
            // Reads capture at i*3, so cleaned receives every third value from the start of
            // capture.
            for (var i = 0; i < cleaned.Length; i++) cleaned[i] = capture[i * 3];
        }
        public void Dispose() { }
    }

    [Fact]
    public void A_capture_gap_drops_the_partial_packet_resets_the_processor_and_flags_the_next_packet()
    {
        var processor = new Decimator();
        // The factory returns this one Decimator, so the test can read its Resets.
        using var frontEnd = new WindowsQuickAudioFrontEnd(1, ["speaker-1"], Speakers(), Mono16k,
            new QuickAudioFrontEndConfiguration { Enabled = true }, (_, _, _) => processor);

        // 150 ms frames: each leaves half a packet pending; the second starts 50 ms late.
        var first = frontEnd.Process(StreamingPcmConverterTests.Sine(0, 7_200), []);
        // The first frame ends at sample 7,200 and this one starts at 9,600. That leaves a
        // 2,400-sample gap, which is 50 ms at 48 kHz.
        var second = frontEnd.Process(StreamingPcmConverterTests.Sine(1, 7_200, start: 9_600), []);

        Assert.Null(frontEnd.Snapshot.FallbackReason);
        // 7,200 samples make one full 4,800-sample packet starting at 0, with 2,400 samples left
        // pending.
        Assert.Equal(0, Assert.Single(first).SourceSampleIndex);
        var resumed = Assert.Single(second);
        // 9,600 source samples at 48 kHz map to index 3,200 at 16 kHz. The pending 2,400 samples
        // are discarded, the processor is reset once, and the packet after the gap is flagged as a
        // discontinuity.
        Assert.Equal(3_200, resumed.SourceSampleIndex);
        Assert.True(resumed.CaptureObservation?.Discontinuity);
        Assert.Equal(1, processor.Resets);
        Assert.Equal(1, frontEnd.Snapshot.CaptureDiscontinuities);
        Assert.Equal(2_400, frontEnd.Snapshot.DiscardedCaptureSamples);
    }
}

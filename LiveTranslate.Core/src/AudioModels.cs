namespace LiveTranslate.Core;

/// <summary>Median and 95th-percentile queue delay, with its trend, over one measurement window.</summary>
/// <param name="P50Ms">P50Ms property.</param>
/// <param name="P95Ms">P95Ms property.</param>
/// <param name="Trend">Trend property.</param>
/// <param name="Observations">Observations.</param>
public sealed record AudioQueueWindowMetrics(double P50Ms, double P95Ms, string Trend, int Observations);

/// <summary>
/// A normalized little-endian PCM datagram with a stream-local source-clock ordinal.
/// SourceSampleIndex is a monotonic ordinal, not wall-clock audio time.
/// </summary>
public sealed class AudioFrame
{
    private readonly byte[] bytes;
    /// <summary>Gets the stream identifier; it is immutable after construction.</summary>
    public Guid StreamId { get; }
    /// <summary>Gets the identity of the capture generation that owns this value.</summary>
    public AudioGeneration Generation { get; }
    /// <summary>Gets the accepted ordinal for this capture stream; it is immutable after construction.</summary>
    public long Sequence { get; }
    /// <summary>Gets the monotonic time this process took ownership of the frame; it is immutable after construction.</summary>
    public long MonotonicTimestamp { get; }
    /// <summary>Gets the stream-local source sample ordinal; it is immutable after construction.</summary>
    public long SourceSampleIndex { get; }
    /// <summary>Gets the validated PCM format shared by every sample in this datagram.</summary>
    public PcmFormat Format { get; }
    /// <summary>Gets the number of complete audio samples; it is immutable after construction.</summary>
    public int SampleCount { get; }
    /// <summary>Gets the exact byte size of the immutable PCM datagram.</summary>
    public int ByteCount => bytes.Length;
    /// <summary>Gets the source playback duration; it is immutable after construction.</summary>
    public TimeSpan Duration { get; }
    /// <summary>Gets the additive worker evidence; null means this is not a capture-start datagram.</summary>
    public AudioCaptureObservation? CaptureObservation { get; }
    /// <summary>Gets the additive monotonic desktop-processing completion timestamp.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long? ProcessingCompletedTimestamp { get; }
    /// <summary>Gets the verbatim engine timing captured when this packet entered Wave.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public AudioPacketTiming? PacketTiming { get; }
    /// <summary>Gets the authenticated source/client lineage used only for observability correlation.</summary>
    public AudioSourceFrameMetadata? SourceMetadata { get; }

    private AudioFrame(
        AudioFrame source,
        long? completedTimestamp,
        AudioPacketTiming? packetTiming = null,
        AudioSourceFrameMetadata? sourceMetadata = null,
        long? sequence = null,
        long? sourceSampleIndex = null)
    {
        StreamId = source.StreamId;
        Generation = source.Generation;
        Sequence = sequence ?? source.Sequence;
        MonotonicTimestamp = source.MonotonicTimestamp;
        SourceSampleIndex = sourceSampleIndex ?? source.SourceSampleIndex;
        Format = source.Format;
        SampleCount = source.SampleCount;
        Duration = source.Duration;
        CaptureObservation = source.CaptureObservation;
        // The PCM array is shared between a frame and every copy derived from it, not cloned. This
        // relies on nothing writing to it after construction; CopyPcm and CopyPcmTo only read from
        // it.
        bytes = source.bytes;
        ProcessingCompletedTimestamp = completedTimestamp;
        // A null argument keeps the source's value, so this constructor cannot clear PacketTiming
        // or SourceMetadata once they are set.
        PacketTiming = packetTiming ?? source.PacketTiming;
        SourceMetadata = sourceMetadata ?? source.SourceMetadata;
    }

    /// <summary>Marks desktop processing completion without changing immutable PCM identity.</summary>
    public AudioFrame WithProcessingCompletedTimestamp(long timestamp)
    {
        // Negative timestamps are refused. Zero is accepted as a valid completion time.
        if (timestamp < 0) throw new ArgumentOutOfRangeException(nameof(timestamp));
        return new(this, timestamp);
    }

    /// <summary>Attaches exact packet timing without changing immutable PCM identity.</summary>
    public AudioFrame WithPacketTiming(AudioPacketTiming timing) =>
        new(this, ProcessingCompletedTimestamp, timing);

    /// <summary>Binds the desktop-local ordinal only after a neighboring microphone total is known.</summary>
    public AudioFrame WithSourcePosition(long sequence, long sourceSampleIndex)
    {
        // Both values are checked, but the exception always names sequence.
        if (sequence < 0 || sourceSampleIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sequence));
        // Passing null timing and metadata keeps the existing values through the fallbacks above.
        // Only the sequence and the source ordinal are rebound.
        return new(this, ProcessingCompletedTimestamp, null, null, sequence, sourceSampleIndex);
    }

    /// <summary>Attaches immutable source metadata exactly once.</summary>
    public AudioFrame WithSourceMetadata(AudioSourceFrameMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // The metadata's source type, id and profile must pass the same validation as an input
        // selection before the metadata can be attached.
        new AudioInputSelection(
            metadata.SourceType,
            metadata.SourceId,
            metadata.ProcessingProfile).Validate();
        if (string.IsNullOrWhiteSpace(metadata.CaptureIdentity) ||
            metadata.BrowserSequence is < 0 ||
            metadata.DesktopReceiveTimestamp is < 0 ||
            metadata.BrowserTimestampSeconds is { } timestamp && (!double.IsFinite(timestamp) || timestamp < 0))
            throw new ArgumentException("Metadata nguồn âm thanh không hợp lệ.");
        // Metadata binds once. Record equality lets the same value be attached again, while a
        // different value is refused.
        if (SourceMetadata is not null && SourceMetadata != metadata)
            throw new InvalidOperationException("Không thể gắn frame của một nguồn sang nguồn khác.");
        // Reattaching equal metadata returns this same instance instead of allocating a new frame.
        return SourceMetadata == metadata ? this : new(this, ProcessingCompletedTimestamp, sourceMetadata: metadata);
    }

    /// <summary>
    /// Copies PCM; callers cannot mutate this immutable frame.
    /// </summary>
    public AudioFrame(
        Guid streamId,
        AudioGeneration generation,
        long sequence,
        long monotonicTimestamp,
        long sourceSampleIndex,
        PcmFormat format,
        ReadOnlySpan<byte> pcm,
        AudioCaptureObservation? captureObservation = null)
    {
        ArgumentNullException.ThrowIfNull(format);
        format.Validate();
        // The exception names sequence for any of these failures, including an empty stream id.
        if (streamId == Guid.Empty || generation.Session < 0 || generation.Stream < 0 || sequence < 0 || sourceSampleIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(sequence));
        // Empty PCM is rejected, so SampleCount is always at least 1. Later divisions by the
        // sample count therefore never divide by zero.
        if (pcm.IsEmpty || pcm.Length % format.BlockAlign != 0)
            throw new ArgumentException("PCM must contain whole sample frames.", nameof(pcm));

        StreamId = streamId;
        Generation = generation;
        Sequence = sequence;
        MonotonicTimestamp = monotonicTimestamp;
        SourceSampleIndex = sourceSampleIndex;
        Format = format;
        CaptureObservation = captureObservation;
        // The caller's span is copied, so later changes to the caller's buffer do not reach this
        // frame.
        bytes = pcm.ToArray();
        SampleCount = bytes.Length / format.BlockAlign;
        // Duration is rounded up so it is never shorter than the audio. For example, one sample at
        // 48000 Hz is 10,000,000 / 48,000 ≈ 208.33 ticks, which becomes 209 ticks.
        Duration = TimeSpan.FromTicks((long)Math.Ceiling(SampleCount * (double)TimeSpan.TicksPerSecond / format.SampleRate));
    }

    /// <summary>Copies the immutable buffer for transfer to the platform audio engine.</summary>
    public byte[] CopyPcm() => (byte[])bytes.Clone();

    /// <summary>Copies the immutable PCM buffer into caller-owned native storage.</summary>
    public void CopyPcmTo(Span<byte> destination) => bytes.AsSpan().CopyTo(destination);

    /// <summary>
    /// Reports a complete waveform signal independently from whether replay is enabled.
    /// </summary>
    public AudioSignalMetrics MeasureSignal()
    {
        double squared = 0, peak = 0;
        long samples = 0, clipped = 0;
        // This divides by BytesPerSample, not BlockAlign, so the value can differ from
        // SampleCount. Every value read by the loop below counts in the denominator.
        var sampleCount = bytes.Length / Format.BytesPerSample;
        for (var index = 0; index < bytes.Length; index += Format.BytesPerSample)
        {
            // Dividing 16-bit PCM by 32768 maps it to [-1, 1). For example, -32768 gives exactly
            // -1.0 and 32767 gives about 0.99997.
            double value = Format.Encoding == PcmEncoding.Signed16LittleEndian
                ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index, 2)) / 32768.0
                : System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index, 4));
            // A non-finite float is counted in the fourth metric and kept out of peak, energy and
            // clipping. It still counts in the sampleCount denominator.
            if (!double.IsFinite(value))
            {
                samples++;
                continue;
            }
            peak = Math.Max(peak, Math.Abs(value));
            squared += value * value;
            // The limit sits just below full scale so that 16-bit peaks count as clipped. For
            // example, 32735 / 32768 ≈ 0.99902, which counts. Floats above 1 are not clamped here.
            if (Math.Abs(value) >= 0.999) clipped++;
        }
        return new(Math.Sqrt(squared / sampleCount), peak, (double)clipped / sampleCount, samples);
    }

    /// <summary>Returns the maximum sample amplitude across the exact immutable datagram.</summary>
    public double MeasurePeak()
    {
        double peak = 0;
        for (var index = 0; index < bytes.Length; index += Format.BytesPerSample)
        {
            var value = Format.Encoding == PcmEncoding.Signed16LittleEndian
                ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index, 2)) / 32768.0
                : System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index, 4));
            // Peak is capped at 1 here, so an out-of-range float cannot report more than full
            // scale. MeasureSignal does not apply this cap.
            if (double.IsFinite(value)) peak = Math.Max(peak, Math.Min(1, Math.Abs(value)));
        }
        return peak;
    }

    /// <summary>Returns the square root of average squared amplitude across the exact datagram.</summary>
    public double MeasureRms()
    {
        double squared = 0; var count = 0;
        for (var index = 0; index < bytes.Length; index += Format.BytesPerSample)
        {
            var value = Format.Encoding == PcmEncoding.Signed16LittleEndian
                ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index, 2)) / 32768.0
                : System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index, 4));
            if (!double.IsFinite(value)) continue;
            // Clamping keeps out-of-range float samples from inflating RMS above full scale.
            value = Math.Clamp(value, -1.0, 1.0);
            squared += value * value; count++;
        }
        // If every sample is non-finite, the result is 0 instead of NaN.
        return count == 0 ? 0 : Math.Sqrt(squared / count);
    }
}

/// <summary>
/// Reduces independently reported component states to the operator-facing severity.
/// Critical outranks warning, unknown, and ready; an empty projection is ready.
/// </summary>
public static class AudioHealthAggregator
{
    public static AudioHealthState Combine(IEnumerable<AudioHealthState> states)
    {
        // NotApplicable starts as the baseline because it has the lowest priority (-1), so any
        // reported state replaces it. If only NotApplicable states are present, the result is
        // NotApplicable.
        var result = AudioHealthState.NotApplicable;
        var seen = false;
        foreach (var state in states)
        {
            seen = true;
            if (Priority(state) > Priority(result)) result = state;
        }
        // An empty input reports Good, not the NotApplicable baseline.
        return seen ? result : AudioHealthState.Good;
    }

    /// <summary>
    /// The readiness state is always appended, so Combine never sees an empty sequence. A component
    /// that is not ready is at least Warning, even when no issues are listed.
    /// </summary>
    public static AudioHealthState Evaluate(bool ready, IEnumerable<AudioHealthIssue> issues) =>
        Combine(issues.Select(issue => issue.State).Append(
            ready ? AudioHealthState.Good : AudioHealthState.Warning));

    /// <summary>
    /// Good and any unlisted state share priority 0. Among those states, the first one seen is
    /// kept.
    /// </summary>
    private static int Priority(AudioHealthState state) => state switch
    {
        AudioHealthState.Critical => 3,
        AudioHealthState.Warning => 2,
        AudioHealthState.Unknown => 1,
        AudioHealthState.NotApplicable => -1,
        _ => 0,
    };
}

/// <summary>Records a user-visible device, capture, queue-pressure, or renderer-discontinuity event.</summary>
public sealed record AudioDiagnosticEvent(
    long Timestamp,
    DateTimeOffset Time,
    AudioDiagnosticCategory Category,
    AudioHealthState Severity,
    string Code,
    string Message,
    string? DeviceId = null,
    string? TechnicalDetails = null);

/*
 * Several independent helpers live here. Two rolling latency windows turn timestamped measurements
 * into median and 95th percentile figures, and each keeps a short-lived cache of its last result.
 * A packetizer regroups contiguous PCM frames into fixed-length chunks and carries their timing
 * and capture details across. The rest are a drain budget timer, rules for picking a presentation
 * arrangement by item count, and a codec that packs a token dictionary into one prefixed Base64
 * JSON string. Timestamps passed to the latency windows are clock ticks, turned into seconds by
 * dividing by the clock's Frequency.
 */
using System.Diagnostics;

namespace LiveTranslate.Core;

/// <summary>
/// Keeps one bounded latency history per output and reports per-output metrics. Any output that
/// disappears from the input or reports unusable timing loses its history, so stale readings never
/// mix into a later window.
/// </summary>
internal sealed class OutputLatencyWindows
{
    /// <summary>
    /// Keyed by endpoint and renderer together, so the same renderer on another endpoint gets a
    /// separate history.
    /// </summary>
    private readonly Dictionary<(string EndpointId, Guid RendererId), Samples> histories = [];
    private IAudioMasterClock clock;
    private TimeSpan window;
    private int maximumSamples;

    public OutputLatencyWindows(IAudioMasterClock clock, TimeSpan window, int maximumSamples)
    {
        this.clock = clock;
        this.window = window;
        this.maximumSamples = maximumSamples;
    }

    internal void Reset() => histories.Clear();

    internal AudioOutputHealthObservation[] Observe(
        AudioOutputHealthObservation[] outputs,
        long now)
    {
        // Histories of outputs missing from this call are pruned first; the keys are copied with
        // ToArray because removing entries while enumerating the dictionary's Keys would throw.
        var live = outputs
            .Select(output => (output.EndpointId, output.RendererId))
            .ToHashSet();
        foreach (var key in histories.Keys.Where(key => !live.Contains(key)).ToArray())
        {
            histories.Remove(key);
        }

        // Each output is copied with its TimingWindow replaced, and that value is null whenever
        // the output does not qualify.
        return outputs
            .Select(output => output with { TimingWindow = Observe(output, now) })
            .ToArray();
    }

    private OutputLatencyWindowMetrics? Observe(
        AudioOutputHealthObservation output,
        long now)
    {
        var key = (output.EndpointId, output.RendererId);
        // Disconnection, a warming clock, missing latency or timestamp, a timestamp later than
        // now, or a reading as old as the window all discard the history. Example: Frequency
        // 10,000,000, window 2 s, now minus timestamp 25,000,000 ticks gives 2.5 s, which is at
        // least 2, so the history is removed.
        if (!output.Connected
            || output.ClockWarmingUp
            || output.PlaybackLatencyMs is not { } latency
            || output.PlaybackTimingTimestamp is not { } timestamp
            || timestamp > now
            || (now - timestamp) / (double)clock.Frequency >= window.TotalSeconds)
        {
            histories.Remove(key);
            return null;
        }

        if (!histories.TryGetValue(key, out var samples))
        {
            histories[key] = samples = new Samples();
        }

        // A timestamp earlier than the last accepted one means timing went backwards, so the
        // history restarts. A fresh Samples has LastTimestamp -1, so it accepts any nonnegative
        // timestamp.
        if (timestamp < samples.LastTimestamp)
        {
            histories.Remove(key);
            return null;
        }
        // A repeated timestamp is not enqueued again, but the window is still trimmed and metrics
        // recomputed or served from cache.
        if (timestamp > samples.LastTimestamp)
        {
            samples.Values.Enqueue((timestamp, latency));
            samples.LastTimestamp = timestamp;
        }
        // Drops from the oldest end until no more than maximumSamples remain and the oldest sample
        // is younger than the window, measured against now.
        while (samples.Values.Count > maximumSamples
            || (samples.Values.Count > 0
                && (now - samples.Values.Peek().T) / (double)clock.Frequency
                    >= window.TotalSeconds))
        {
            samples.Values.Dequeue();
        }

        // Span runs from the oldest retained sample to the newest accepted timestamp, not to now.
        var span = samples.Values.Count == 0
            ? 0
            : (samples.LastTimestamp - samples.Values.Peek().T) / (double)clock.Frequency;
        // At least 5 samples covering at least one second are required. The cache is cleared here
        // so a thinned window cannot return earlier metrics.
        if (samples.Values.Count < 5 || span < 1)
        {
            samples.Cached = null;
            return null;
        }
        // Cached metrics stay valid for less than 0.2 s, measured from the now value they were
        // computed at, which is stored as their Timestamp.
        if (samples.Cached is { } cached
            && (now - cached.Timestamp) / (double)clock.Frequency < .2)
        {
            return cached;
        }

        // Quantiles use nearest rank: index ceil(q × n) − 1, clamped to the array. Example with 10
        // values: 0.5 gives index 4 (the fifth smallest); 0.95 gives ceil(9.5) − 1 = 9 (the
        // largest).
        var values = samples.Values.Select(value => value.Ms).Order().ToArray();
        double Quantile(double by)
            => values[
                Math.Clamp(
                    (int)Math.Ceiling(by * values.Length) - 1,
                    0,
                    values.Length - 1)];
        var p50 = Quantile(.5);
        var p95 = Quantile(.95);
        // The last argument is the spread between the 95th percentile and the median.
        return samples.Cached = new OutputLatencyWindowMetrics(
            values.Length,
            span,
            now,
            p50,
            p95,
            p95 - p50);
    }

    /// <summary>
    /// Queue holds samples oldest first. LastTimestamp −1 means nothing has been accepted yet.
    /// </summary>
    private sealed class Samples
    {
        public readonly Queue<(long T, double Ms)> Values = new();
        public OutputLatencyWindowMetrics? Cached;
        public long LastTimestamp = -1;
    }
}

/// <summary>
/// Starts timing at construction. Remaining recomputes from the Stopwatch on every read and turns
/// null once the budget is spent, immediately so for a zero or negative budget.
/// </summary>
internal sealed class OwnedSessionDrainWindow(TimeSpan budget)
{
    private readonly TimeSpan budget = budget;
    private readonly long requestedAt = Stopwatch.GetTimestamp();

    /// <summary>Gets the remaining drain budget, or <c>null</c> once the drain must end.</summary>
    public TimeSpan? Remaining
    {
        get
        {
            var remaining = budget - Stopwatch.GetElapsedTime(requestedAt);
            return remaining > TimeSpan.Zero ? remaining : null;
        }
    }
}

/// <summary>
/// Buffers contiguous input frames from one stream, generation and source, and emits fixed-length
/// chunks. An input frame can be split across chunks, so one Process call may return none, one or
/// several. After Finish, further Process calls throw.
/// </summary>
public sealed class PcmFramePacketizer : IAudioFrameConverter
{
    private readonly PcmFormat format;
    private readonly byte[] pending;
    private Guid? stream;
    private AudioGeneration generation;
    private AudioSourceFrameMetadata? source;
    private AudioFrame? first;
    private long nextSample, sequence;
    private long packetSample, packetTimestamp;
    private int pendingBytes;
    private long? firstProcessed, lastProcessed;
    private bool finished, discontinuity, timingQualified;
    private long inputSequence = -1;

    public PcmFramePacketizer(PcmFormat format, int chunkMilliseconds)
    {
        format.Validate();
        // The chunk length must be 10–100 ms and hold a whole number of samples. Example: 48,000
        // Hz × 20 ms = 960,000, divisible by 1000, so 960 samples, or 3,840 bytes with BlockAlign
        // 4. 44,100 Hz × 15 ms leaves remainder 500 and is rejected.
        if (chunkMilliseconds is < 10 or > 100
            || (format.SampleRate * chunkMilliseconds) % 1000 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkMilliseconds));
        }
        this.format = format;
        pending = new byte[checked(format.SampleRate * chunkMilliseconds
            / 1000 * format.BlockAlign)];
    }

    public IReadOnlyList<AudioFrame> Process(AudioFrame frame)
    {
        if (finished)
        {
            throw new InvalidOperationException("Packetizer đã kết thúc.");
        }
        // A frame must match the fixed format and hold at most one second of samples.
        if (frame.Format != format || frame.SampleCount > format.SampleRate)
        {
            throw new ArgumentException("Định dạng hoặc kích thước frame không hợp lệ.", nameof(frame));
        }
        // The first frame fixes the stream, generation, source metadata and expected start sample
        // that every later frame is checked against.
        if (stream is null)
        {
            stream = frame.StreamId;
            generation = frame.Generation;
            source = frame.SourceMetadata;
            nextSample = frame.SourceSampleIndex;
        }
        // A foreign stream, generation or source, a sequence that does not increase, or a sample
        // index that moves backwards (overlap) throws. A forward gap instead restarts the chunk
        // below.
        if (frame.StreamId != stream || frame.Generation != generation
            || frame.Sequence <= inputSequence
            || frame.SourceSampleIndex < nextSample
            || !SameSource(source, frame.SourceMetadata))
        {
            throw new InvalidOperationException(
                "Frame không thuộc nguồn hiện tại hoặc đã bị đảo thứ tự.");
        }
        // A gap or sequence hole makes the pending chunk non-contiguous. Start
        // a new chunk and preserve the discontinuity on the next emitted frame.
        if (frame.SourceSampleIndex != nextSample
            || (inputSequence >= 0 && frame.Sequence != inputSequence + 1)
            || frame.CaptureObservation?.Discontinuity == true)
        {
            pendingBytes = 0;
            first = null;
            discontinuity = true;
        }
        var frames = new List<AudioFrame>();
        var data = frame.CopyPcm();
        // Copies the frame into pending and emits whenever a chunk fills. Any remainder carries
        // into the next call.
        for (var offset = 0; offset < data.Length;)
        {
            // Starting a chunk records the frame, the chunk's sample index and its timestamp
            // offset into the frame. Example: offset 1,920 bytes with BlockAlign 4 is 480 samples,
            // and at 48,000 Hz this adds 10 ms worth of Stopwatch ticks to the frame's
            // MonotonicTimestamp.
            if (pendingBytes == 0)
            {
                first = frame;
                packetSample = frame.SourceSampleIndex + offset / format.BlockAlign;
                packetTimestamp = frame.MonotonicTimestamp
                    + (long)((double)(offset / format.BlockAlign) * Stopwatch.Frequency
                                / format.SampleRate);
                firstProcessed = frame.PacketTiming?.FirstProcessedTimestamp
                    ?? frame.ProcessingCompletedTimestamp;
                timingQualified = true;
            }
            // lastProcessed follows every frame feeding the chunk. timingQualified stays true only
            // if each contributing frame reports DeviceQpcQualified.
            lastProcessed = frame.PacketTiming?.LastProcessedTimestamp
                ?? frame.ProcessingCompletedTimestamp;
            timingQualified &= frame.PacketTiming?.DeviceQpcQualified == true;
            var count = Math.Min(pending.Length - pendingBytes, data.Length - offset);
            data.AsSpan(offset, count).CopyTo(pending.AsSpan(pendingBytes));
            pendingBytes += count;
            offset += count;
            if (pendingBytes == pending.Length)
            {
                frames.Add(Emit());
            }
        }
        // Updated after the loop so the next frame's contiguity is checked against the end of this
        // one. The checked addition throws on overflow.
        inputSequence = frame.Sequence;
        nextSample = checked(frame.SourceSampleIndex + frame.SampleCount);
        return frames;
    }

    /// <summary>
    /// Repeated calls return nothing. The first call flushes any partial chunk, which is shorter
    /// than the full ones.
    /// </summary>
    public IReadOnlyList<AudioFrame> Finish()
    {
        if (finished)
        {
            return [];
        }
        finished = true;
        return pendingBytes == 0 ? [] : [Emit()];
    }

    private AudioFrame Emit()
    {
        var first = this.first!;
        var capture = first.CaptureObservation;
        // Shifts the device position by where the chunk starts inside its first frame. Example:
        // position 10,000, frame index 5,000, packetSample 5,480 gives 10,480.
        if (capture?.DeviceSamplePosition is { } position)
        {
            capture = capture with
            {
                DeviceSamplePosition = checked(
                    position + packetSample - first.SourceSampleIndex)
            };
        }
        if (discontinuity && capture is not null)
        {
            capture = capture with { Discontinuity = true };
        }
        // Without a capture observation, a callback-sourced one is created just to carry the
        // discontinuity flag.
        if (discontinuity && capture is null)
        {
            capture = new AudioCaptureObservation(
                AudioTimestampSource.Callback,
                null,
                true,
                false,
                null);
        }
        // Output sequence numbers count emitted chunks from zero, independent of input sequence
        // numbers.
        var result = new AudioFrame(
            stream!.Value,
            generation,
            sequence++,
            packetTimestamp,
            packetSample,
            format,
            pending.AsSpan(0, pendingBytes),
            capture);
        if (this.first!.SourceMetadata is { } metadata)
        {
            result = result.WithSourceMetadata(metadata);
        }
        if (lastProcessed is { } last)
        {
            result = result.WithProcessingCompletedTimestamp(last);
        }
        // Packet timing is attached only when both processed timestamps are known, and it records
        // the Stopwatch time of emission.
        if (firstProcessed is { } first2 && lastProcessed is { } last2)
        {
            result = result.WithPacketTiming(new AudioPacketTiming(
                packetTimestamp,
                first2,
                last2,
                Stopwatch.GetTimestamp(),
                timingQualified));
        }
        // Clears chunk state so the next byte copied starts a new chunk.
        pendingBytes = 0;
        this.first = null;
        discontinuity = false;
        return result;
    }

    /// <summary>
    /// Two null metadata values count as the same source. Otherwise all four fields must match.
    /// </summary>
    private static bool SameSource(
        AudioSourceFrameMetadata? left,
        AudioSourceFrameMetadata? right)
        => left is null
            ? right is null
            : right is not null && left.SourceId == right.SourceId
                && left.SourceType == right.SourceType
                && left.ProcessingProfile == right.ProcessingProfile
                && left.CaptureIdentity == right.CaptureIdentity;
}

public static class PresentationArrangements
{
    /// <summary>
    /// Counts other than 3 and 4 fall back to Horizontal, including counts outside 1–4 that
    /// IsAllowed rejects.
    /// </summary>
    public static PresentationArrangement Default(int count) => count switch
    {
        3 => PresentationArrangement.Vertical,
        4 => PresentationArrangement.Grid,
        _ => PresentationArrangement.Horizontal,
    };

    public static bool IsAllowed(int count, PresentationArrangement arrangement) => arrangement switch
    {
        PresentationArrangement.Horizontal or PresentationArrangement.Vertical => count is >= 1 and <= 4,
        PresentationArrangement.TwoAboveOne or PresentationArrangement.OneAboveTwo => count == 3,
        PresentationArrangement.Grid => count == 4,
        _ => false,
    };

    /// <summary>
    /// A requested arrangement is kept only if allowed for the count. Example: Grid with 3 items
    /// resolves to Vertical.
    /// </summary>
    public static PresentationArrangement Resolve(
        int count,
        PresentationArrangement? arrangement)
        => arrangement is { } value && IsAllowed(count, value)
            ? value
            : Default(count);
}

/// <summary>Bounded processing latency window metrics.</summary>
/// <param name="Observations">Number of observations retained.</param>
/// <param name="SpanSeconds">Time covered by the observations.</param>
/// <param name="Timestamp">Most recent observation time.</param>
/// <param name="P50Ms">Median observed processing time.</param>
/// <param name="P95Ms">95th percentile observed processing time.</param>
/// <param name="MaximumMs">Maximum observed processing time.</param>
/// <param name="MinimumInputDurationMs">Shortest observed input duration.</param>
/// <param name="MaximumInputDurationMs">Longest observed input duration.</param>
public sealed record ProcessingLatencyWindowMetrics(
    int Observations,
    double SpanSeconds,
    long Timestamp,
    double P50Ms,
    double P95Ms,
    double MaximumMs,
    double MinimumInputDurationMs,
    double MaximumInputDurationMs);

/// <summary>
/// Ring-buffer latency window with fixed capacity. Unlike the output windows, it resets on any
/// timestamp that is not strictly increasing.
/// </summary>
public sealed class ProcessingLatencyWindow
{
    private readonly IAudioMasterClock clock;
    private readonly TimeSpan window, warmup;
    private readonly (long Timestamp, double WorkMs, double InputMs)[] samples;
    private readonly double[] sorting;
    private int start, count;
    private long lastTimestamp = -1;
    private ProcessingLatencyWindowMetrics? cached;

    public ProcessingLatencyWindow(
        IAudioMasterClock clock,
        TimeSpan window,
        TimeSpan warmup,
        int maximumSamples)
    {
        // Every constructor range failure is reported under the window parameter name.
        if (clock.Frequency <= 0
            || window <= TimeSpan.Zero || window > TimeSpan.FromMinutes(1)
            || warmup < TimeSpan.Zero || warmup > window
            || maximumSamples is < 5 or > 8192)
        {
            throw new ArgumentOutOfRangeException(nameof(window));
        }
        this.clock = clock;
        this.window = window;
        this.warmup = warmup;
        samples = new (long, double, double)[maximumSamples];
        sorting = new double[maximumSamples];
    }

    public ProcessingLatencyWindowMetrics? Observe(
        long timestamp,
        double workMs,
        TimeSpan inputDuration)
    {
        // Input errors are reported under the workMs parameter name, whichever argument failed.
        if (timestamp < 0 || !double.IsFinite(workMs) || workMs < 0
            || inputDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(workMs));
        }
        if (timestamp <= lastTimestamp)
        {
            Reset();
        }
        lastTimestamp = timestamp;
        // Expires samples from the oldest end. If the buffer is still full afterwards, the oldest
        // slot is released for the new sample.
        while (count > 0
            && (timestamp - samples[start].Timestamp) / (double)clock.Frequency
                >= window.TotalSeconds)
        {
            start = (start + 1) % samples.Length;
            count--;
        }
        if (count == samples.Length)
        {
            start = (start + 1) % samples.Length;
            count--;
        }
        // Ring index example: capacity 8, start 6, count 3 writes to slot (6 + 3) % 8 = 1.
        samples[(start + count) % samples.Length] = (
            timestamp,
            workMs,
            inputDuration.TotalMilliseconds);
        count++;
        // Span runs from the oldest retained sample to this one. At least 5 samples and a span of
        // at least warmup are needed, so a zero warmup leaves only the count rule.
        var span = (timestamp - samples[start].Timestamp) / (double)clock.Frequency;
        if (count < 5 || span < warmup.TotalSeconds)
        {
            cached = null;
            return null;
        }
        // Results are reused for less than 0.2 s after the timestamp they were computed at.
        if (cached is not null
            && (timestamp - cached.Timestamp) / (double)clock.Frequency < .2)
        {
            return cached;
        }
        // sorting is reused scratch space, and only its first count entries are meaningful. With
        // at least 5 samples here, the MaxValue start is always replaced.
        var minimum = double.MaxValue;
        var maximum = 0d;
        for (var i = 0; i < count; i++)
        {
            var sample = samples[(start + i) % samples.Length];
            sorting[i] = sample.WorkMs;
            minimum = Math.Min(minimum, sample.InputMs);
            maximum = Math.Max(maximum, sample.InputMs);
        }
        Array.Sort(sorting, 0, count);
        double Quantile(double q)
            => sorting[Math.Clamp((int)Math.Ceiling(q * count) - 1, 0, count - 1)];
        // After sorting, the maximum work time is the last of the count entries.
        return cached = new ProcessingLatencyWindowMetrics(
            count,
            span,
            timestamp,
            Quantile(.5),
            Quantile(.95),
            sorting[count - 1],
            minimum,
            maximum);
    }

    public void Reset()
    {
        start = count = 0;
        lastTimestamp = -1;
        cached = null;
    }
}

/// <summary>
/// Packs a token dictionary as a fixed prefix plus Base64 of its JSON, and reads it back. The same
/// validity rules apply when creating and when resolving.
/// </summary>
public static class ProviderCredentialBundle
{
    private const string Prefix = "livetranslate-openai-v1:";

    public static string Create(
        IReadOnlyDictionary<string, string> tokens)
    {
        if (!Valid(tokens))
        {
            throw new ArgumentException("Backend không cấp đủ quyền truy cập OpenAI.");
        }
        return Prefix + Convert.ToBase64String(System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(tokens));
    }

    /// <summary>
    /// Unlike TryResolve, a valid bundle that lacks the key throws here.
    /// </summary>
    public static string Resolve(string credential, string key)
    {
        if (!TryResolve(credential, key, out var token))
        {
            throw new InvalidOperationException("Backend không cấp quyền OpenAI cho chức năng này.");
        }
        return token!;
    }

    public static bool TryResolve(string credential, string key, out string? token)
    {
        token = null;
        // Length is capped at 256 KiB of characters before decoding. A malformed bundle throws
        // rather than returning false, so false means only a valid bundle without the key.
        if (credential.Length > 256 * 1024
            || !credential.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Thông tin xác thực OpenAI không hợp lệ.");
        }
        try
        {
            var tokens = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                Convert.FromBase64String(credential[Prefix.Length..]));
            if (tokens is null || !Valid(tokens))
            {
                throw new InvalidOperationException("Backend không cấp quyền OpenAI cho chức năng này.");
            }
            return tokens.TryGetValue(key, out token);
        }
        catch (Exception exception) when (exception is FormatException
            or System.Text.Json.JsonException)
        {
            throw new InvalidOperationException("Thông tin xác thực OpenAI không hợp lệ.");
        }
    }

    /// <summary>
    /// Requires 1–33 entries with nonblank keys of up to 100 characters and nonblank values of up
    /// to 4,096 characters, none containing CR or LF.
    /// </summary>
    private static bool Valid(IReadOnlyDictionary<string, string> tokens)
        => tokens.Count is >= 1 and <= 33
            && tokens.All(pair => !string.IsNullOrWhiteSpace(pair.Key)
                && pair.Key.Length <= 100
                && !string.IsNullOrWhiteSpace(pair.Value)
                && pair.Value.Length <= 4096
                && pair.Key.IndexOfAny(['\r', '\n']) < 0
                && pair.Value.IndexOfAny(['\r', '\n']) < 0);
}

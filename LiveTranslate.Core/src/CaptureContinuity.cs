/*
 * Keeps running continuity counters for captured audio packets from one stream. Both public
 * Observe overloads pass the same fields to one private method. That method restarts counting
 * whenever the stream id, generation or format changes. It then counts flagged discontinuities and
 * timestamp errors, sequence gaps and rewinds, and device-position gaps and rewinds against the
 * position predicted from the previous packet. Each call returns a new snapshot of all counters.
 */
using System;

namespace LiveTranslate.Core;

public sealed record CaptureContinuitySnapshot(long ObservedPackets, long PositionObservedPackets,
    long DiscontinuityFlags, long PositionGapEvents, long PositionGapSamples, long PositionRewinds,
    long MissingSequencePackets, long SequenceRewinds, long TimestampErrors, long InvalidPositions,
    long? LastDevicePosition, bool CounterSaturated = false);

public sealed class CaptureContinuityTracker
{
    private Guid stream;
    private AudioGeneration generation;
    private PcmFormat format = null!;
    private long packets, positioned, flags, gaps, gapSamples, rewinds;
    private long missingSequence, sequenceRewinds, timestampErrors, invalidPositions;
    private long? lastSequence, expectedPosition, lastPosition;
    private bool saturated;

    public CaptureContinuitySnapshot Observe(AudioFrame frame) => Observe(frame.StreamId,
        frame.Generation, frame.Format, frame.Sequence, frame.SampleCount, frame.CaptureObservation);

    public CaptureContinuitySnapshot Observe(AudioInputObservation frame) => Observe(
        frame.StreamId, frame.Generation, frame.Format, frame.Sequence, frame.SampleCount,
        frame.CaptureObservation);

    private CaptureContinuitySnapshot Observe(Guid streamId, AudioGeneration observedGeneration,
        PcmFormat observedFormat, long observedSequence, int sampleCount,
        AudioCaptureObservation? observation)
    {
        // A change in any of these three keys starts counting from zero, so counts from different
        // streams, generations or formats never mix.
        if (stream != streamId || generation != observedGeneration || format != observedFormat)
        {
            Reset();
            (stream, generation, format) = (streamId, observedGeneration, observedFormat);
        }

        packets++;
        if (observation?.Discontinuity == true) flags++;
        if (observation?.TimestampError == true) timestampErrors++;
        if (lastSequence is { } previous)
        {
            // A repeated or lower sequence counts as a rewind and drops the position prediction,
            // so the next positioned packet sets a new baseline instead of counting a gap.
            // Example: previous 5 and observed 9 adds 3 missing packets.
            if (observedSequence <= previous) { sequenceRewinds++; expectedPosition = null; }
            else if (observedSequence - previous > 1) Add(ref missingSequence, observedSequence - previous - 1);
        }
        lastSequence = observedSequence;
        var position = observation?.DeviceSamplePosition;
        if (position is null)
        {
            // With no position there is no baseline, so the next positioned packet only sets a new
            // one.
            lastPosition = expectedPosition = null;
            return Snapshot;
        }
        // The upper bound keeps position + sampleCount from overflowing when the next expected
        // position is computed.
        if (position < 0 || position > long.MaxValue - sampleCount)
        {
            invalidPositions++;
            lastPosition = expectedPosition = null;
            return Snapshot;
        }
        positioned++;
        if (expectedPosition is { } expected)
        {
            // Example: with expected 4800, position 5000 counts one gap of 200 samples, and
            // position 4700 counts one rewind.
            if (position > expected) { gaps++; Add(ref gapSamples, position.Value - expected); }
            else if (position < expected) rewinds++;
        }
        lastPosition = position;
        expectedPosition = position + sampleCount;
        return Snapshot;
    }

    private void Add(ref long counter, long value)
    {
        // Clamps at long.MaxValue and latches the saturated flag instead of wrapping. Only
        // missingSequence and gapSamples are added through here.
        if (counter > long.MaxValue - value) { counter = long.MaxValue; saturated = true; }
        else counter += value;
    }

    /// <summary>
    /// Builds a new record on each read, so a returned snapshot does not change with later
    /// observations.
    /// </summary>
    public CaptureContinuitySnapshot Snapshot => new(packets, positioned, flags, gaps, gapSamples,
        rewinds, missingSequence, sequenceRewinds, timestampErrors, invalidPositions, lastPosition,
        saturated);

    /// <summary>
    /// Returns every counter, the saturation flag and the sequence and position baselines to their
    /// starting values.
    /// </summary>
    public void Reset()
    {
        stream = Guid.Empty;
        generation = default;
        format = null!;
        packets = positioned = flags = gaps = gapSamples = rewinds = missingSequence =
            sequenceRewinds = timestampErrors = invalidPositions = 0;
        lastSequence = expectedPosition = lastPosition = null;
        saturated = false;
    }
}

/*
 * Collects timestamped pipeline stages per speech segment and, when a target-language stage that
 * can close a measurement arrives, turns the stored timestamps into one latency sample of
 * millisecond durations. Source stages are shared by all target languages of a segment. Target
 * stages are kept per language, and buffer times and playback start and end are kept per language
 * and route. ContextualNameMatch is a separate helper for loose substring matching of names.
 */
using System.Diagnostics;
using System.Globalization;

namespace LiveTranslate.Core;

/// <summary>
/// All state is guarded by one lock, so Add may be called from several threads.
/// </summary>
public sealed class ContextualLatencyTracker
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, Stages> segments = [];
    /// <summary>
    /// Segment ids in first-seen order, used to evict the oldest segment once more than 256 are
    /// tracked.
    /// </summary>
    private readonly Queue<Guid> order = [];

    /// <summary>
    /// Records the stage, then returns a sample only for playback_read, playback_end,
    /// audio_suppressed_validation, tts_generation_completed or segment_dequeued on a target
    /// language already seen, and null otherwise. Each sample recomputes every duration from
    /// whatever timestamps have arrived so far, so later samples for the same segment can fill in
    /// more fields.
    /// </summary>
    public ContextualLatencySample? Add(ContextualStageTimestamp stage)
    {
        lock (gate)
        {
            Dictionary<string, long> stages;
            if (!segments.TryGetValue(stage.SegmentId, out var item))
            {
                item = new();
                segments.Add(stage.SegmentId, item);
                // A late stage for an evicted segment starts a fresh entry without its earlier
                // timestamps.
                order.Enqueue(stage.SegmentId);
                while (order.Count > 256) segments.Remove(order.Dequeue());
            }
            // A later stage without context keeps the earlier context.
            if (stage.Context is not null) item.Context = stage.Context;
            if (stage.TargetLanguage is null)
            {
                // Stages with no target language are source stages; a repeated stage overwrites
                // the earlier timestamp.
                item.Source[stage.Stage] = stage.MonotonicTimestamp;
            }
            else
            {
                if (!item.Targets.TryGetValue(stage.TargetLanguage, out var target))
                    item.Targets[stage.TargetLanguage] = target = new(StringComparer.Ordinal);
                // A routed audio_buffered goes only to the per-route table; an unrouted one is
                // kept with the target stages and serves as the fallback later.
                if (stage.Stage == "audio_buffered" && stage.RouteId is { } buffered)
                    item.RouteBuffers[(stage.TargetLanguage.ToLowerInvariant(), buffered)] = stage.MonotonicTimestamp;
                else
                    target[stage.Stage] = stage.MonotonicTimestamp;
                if (stage.RouteId is { } route)
                {
                    var key = (stage.TargetLanguage.ToLowerInvariant(), route);
                    // TryAdd keeps the first playback read and end per language and route, so
                    // repeated reads do not move the start.
                    if (stage.Stage == "playback_read") item.RouteStarts.TryAdd(key, stage.MonotonicTimestamp);
                    if (stage.Stage == "playback_end") item.RouteEnds.TryAdd(key, stage.MonotonicTimestamp);
                }
            }

            // Zero or negative timestamps count as missing.
            long? Source(string name)
            {
                var value = item.Source.GetValueOrDefault(name);
                return value > 0 ? value : null;
            }
            // Reads the target stages found by the check below and is only called after that check
            // succeeds.
            long? Target(string name)
            {
                var target = stages;
                var value = target.GetValueOrDefault(name);
                return value > 0 ? value : null;
            }
            if (stage.Stage is not ("playback_read" or "playback_end" or "audio_suppressed_validation" or "tts_generation_completed" or "segment_dequeued")
                || stage.TargetLanguage is null
                || !item.Targets.TryGetValue(stage.TargetLanguage, out stages))
                return null;
            // Fields that measure up to the current playback read are filled only on playback_read
            // and are null otherwise.
            bool playback = stage.Stage == "playback_read";
            var playbackStart = RouteValue(item.RouteStarts);
            var playbackEnd = RouteValue(item.RouteEnds);
            return new ContextualLatencySample(
                stage.SegmentId,
                stage.TargetLanguage,
                stage.RouteId,
                Duration(Source("speech_start"), Source("transcript_final")),
                Duration(Target("context_retrieval_start"), Target("context_retrieval_received") ?? Target("context_retrieval_fallback")),
                Duration(Target("translation_start"), Target("translation_received")),
                Duration(Target("translation_received"), Target("validation_passed") ?? Target("validation_failed")),
                Duration(Target("correction_start"), Target("correction_received")),
                playback ? Duration(Target("tts_request_start"), Target("tts_first_audio")) : null,
                playback ? Duration(Source("speech_start") ?? Source("transcript_final"), stage.MonotonicTimestamp) : null,
                Duration(Target("tts_request_start"), Target("tts_generation_completed")),
                playback ? Duration(stage.RouteId is { } playbackRoute && item.RouteBuffers.TryGetValue((stage.TargetLanguage.ToLowerInvariant(), playbackRoute), out var routeBuffered) ? routeBuffered : Target("audio_buffered"), stage.MonotonicTimestamp) : null,
                playbackStart,
                playbackEnd,
                Duration(playbackStart, playbackEnd),
                Duration(Source("speech_start"), Source("transcript_first_partial")),
                Duration(Source("transcript_final"), Target("translation_received")),
                Duration(Target("translation_received"), Target("tts_first_audio")),
                item.Context,
                null,
                Duration(Source("transcript_final"), Target("translation_first_text")),
                Duration(Target("segment_enqueued"), Target("segment_dequeued")),
                playback ? Duration(Source("transcript_final"), playbackStart) : null);

            // Lowercases the language to match the keys written above; without a route id the
            // value is null.
            long? RouteValue(Dictionary<(string, Guid), long> values)
                => stage.RouteId is { } route && values.TryGetValue((stage.TargetLanguage.ToLowerInvariant(), route), out var value)
                    ? value
                    : null;
        }
    }

    private sealed class Stages
    {
        public ContextualSegmentMetadata? Context { get; set; }
        public Dictionary<string, long> Source { get; } = new(StringComparer.Ordinal);
        public Dictionary<(string Language, Guid Route), long> RouteBuffers { get; } = [];
        public Dictionary<(string Language, Guid Route), long> RouteStarts { get; } = [];
        public Dictionary<(string Language, Guid Route), long> RouteEnds { get; } = [];
        public Dictionary<string, Dictionary<string, long>> Targets { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Timestamps are Stopwatch ticks; the result is null when either is missing or the end
    /// precedes the start. For example, with a frequency of 10,000,000 ticks per second, 1,000 to
    /// 26,000 ticks gives 2.5 ms.
    /// </summary>
    private static double? Duration(long? start, long? end)
        => start is long a && end is long b && b >= a
            ? Math.Round(Stopwatch.GetElapsedTime(a, b).TotalMilliseconds, 2)
            : null;
}

public static class ContextualNameMatch
{
    /// <summary>
    /// True when name occurs anywhere in text, ignoring case and diacritics under the invariant
    /// culture, so "jose" matches "José"; a blank name never matches.
    /// </summary>
    public static bool Contains(string text, string name)
        => !string.IsNullOrWhiteSpace(name) && CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                text, name, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}

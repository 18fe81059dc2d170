/*
 * Keeps rolling latency windows per language, route, metric and segment context, and turns them
 * into nearest-rank percentile summaries. Add splits one sample into up to seventeen metric
 * readings, deduplicates each by segment ID, updates the matching window and returns a
 * distribution for each series it changed. Snapshot recomputes every series and Reset discards
 * them all. One lock guards the shared dictionary across all three calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveTranslate.Core;

public sealed record ContextualLatencyDistribution(
    string TargetLanguage,
    Guid? RouteId,
    string Metric,
    int Observations,
    double P50Ms,
    double P95Ms,
    double MaximumMs,
    ContextualSegmentMetadata Context);

public sealed record BackendTranslationLatencyDistribution(
    string SessionId,
    ContextualLatencyDistribution Distribution);

/// <summary>Begrenzte Latenzstatistik mit 128-Segmentfenster je Reihe und höchstens 256 Reihen.</summary>
public sealed class ContextualLatencyStatistics
{
    private const int WindowSize = 128;
    private const int MaximumSeries = 256;
    private readonly object gate = new();
    /// <summary>
    /// Language is lowercased in the key, so "DE" and "de" share a series; Route stays null for
    /// every metric except the four playback ones.
    /// </summary>
    private readonly Dictionary<(string Language, Guid? Route, string Metric, ContextualSegmentMetadata Context), Series> series = [];

    /// <summary>
    /// Values holds the latest 128 readings, while Identities and Seen remember up to 512 segment
    /// IDs, so a repeat is ignored even after its value has left the window.
    /// </summary>
    private sealed class Series
    {
        public Queue<double> Values { get; } = [];
        public Queue<Guid> Identities { get; } = [];
        public HashSet<Guid> Seen { get; } = [];
    }

    public IReadOnlyList<ContextualLatencyDistribution> Add(ContextualLatencySample sample)
    {
        lock (gate)
        {
            var changed = new List<ContextualLatencyDistribution>();
            void Add(string metric, double? milliseconds, Guid? route = null)
            {
                // Missing, NaN, infinite and negative readings are dropped before any series is
                // created.
                if (milliseconds is not { } value || !double.IsFinite(value) || value < 0) return;
                var key = (sample.TargetLanguage.ToLowerInvariant(), route, metric, Context: sample.Context);
                if (!series.TryGetValue(key, out var item))
                {
                    // Once 256 series exist, readings for a new key are discarded, but existing
                    // series keep updating.
                    if (series.Count == MaximumSeries) return;
                    series[key] = item = new Series();
                }
                // A segment already counted in this series adds nothing, so resubmitting a sample
                // does not skew the percentiles.
                if (!item.Seen.Add(sample.SegmentId)) return;
                item.Identities.Enqueue(sample.SegmentId);
                while (item.Identities.Count > 512) item.Seen.Remove(item.Identities.Dequeue());
                item.Values.Enqueue(value);
                while (item.Values.Count > WindowSize) item.Values.Dequeue();
                // Only series touched by this sample are reported back.
                changed.Add(Distribution(key, item));
            }
            Add("speech_to_final_transcript", sample.TranscriptionMs);
            Add("backend_request_to_first_nonempty_text_delta", sample.BackendFirstTextDeltaMs);
            Add("speech_to_first_partial", sample.SpeechToFirstPartialMs);
            Add("final_to_translation_complete", sample.FinalToTranslationCompleteMs);
            Add("final_to_translation_first_text", sample.FinalToTranslationFirstTextMs);
            Add("final_to_playback_read", sample.FinalToPlaybackReadMs, sample.RouteId);
            Add("translation_to_speech_first_audio", sample.TranslationToSpeechFirstAudioMs);
            Add("context_retrieval", sample.ContextRetrievalMs);
            Add("translation_input_queue", sample.InputQueueWaitMs);
            Add("translation_complete", sample.TranslationMs);
            Add("validation", sample.ValidationMs);
            Add("correction", sample.CorrectionMs);
            Add("speech_first_audio", sample.TtsFirstAudioMs);
            Add("speech_generation", sample.TtsGenerationMs);
            Add("playback_queue", sample.PlaybackQueueDelayMs, sample.RouteId);
            Add("total_to_buffer_read", sample.TotalMs, sample.RouteId);
            Add("playback_read_duration", sample.PlaybackReadDurationMs, sample.RouteId);
            return changed;
        }
    }

    private static ContextualLatencyDistribution Distribution((string Language, Guid? Route, string Metric, ContextualSegmentMetadata Context) key, Series item)
    {
        // With 128 values, P95 takes index ceil(121.6)-1 = 121 and P50 takes index 63; with one
        // value both take index 0. The array is never empty, because a series is only created
        // together with its first value.
        var sorted = item.Values.Order().ToArray();
        double Percentile(double percentile)
            => sorted[Math.Max(0, (int)Math.Ceiling(sorted.Length * percentile) - 1)];
        return new ContextualLatencyDistribution(key.Language, key.Route, key.Metric, sorted.Length, Percentile(0.50), Percentile(0.95), sorted[^1], key.Context);
    }

    public IReadOnlyList<ContextualLatencyDistribution> Snapshot()
    {
        lock (gate)
            return series.Select(pair => Distribution(pair.Key, pair.Value)).ToArray();
    }

    public void Reset()
    {
        // Clearing also forgets the seen segment IDs, so earlier segments can be counted again.
        lock (gate)
            series.Clear();
    }
}

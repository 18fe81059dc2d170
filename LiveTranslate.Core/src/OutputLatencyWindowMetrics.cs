/*
 * Immutable record holding a window's observation count, span, timestamp, percentiles and
 * variation.
 */
namespace LiveTranslate.Core;

public sealed record OutputLatencyWindowMetrics(
    int Observations,
    double SpanSeconds,
    long Timestamp,
    double P50Ms,
    double P95Ms,
    double VariationMs);

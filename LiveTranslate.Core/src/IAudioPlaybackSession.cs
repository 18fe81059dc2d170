/*
 * Defines the contract for a playback session and the records for rendered PCM blocks. Each block
 * is tagged with the endpoint, renderer and session generation that produced it, so it can serve
 * as a render reference packet or a timing snapshot.
 */
namespace LiveTranslate.Core;

public sealed class PlaybackUnavailableException(string message) : IOException(message);

public sealed record RenderedPcmBlock(
    long Sequence,
    long FirstSubmittedFrame,
    PcmFormat Format,
    ReadOnlyMemory<byte> Pcm,
    RenderTimingObservation Timing);

public sealed record RenderReferenceStream(
    string EndpointId,
    Guid RendererId,
    long SessionGeneration);

public sealed record RenderReferencePacket(
    RenderReferenceStream Stream,
    RenderedPcmBlock Block);

public sealed record AudioPlaybackTimingSnapshot(
    RenderReferenceStream Stream,
    RenderTimingSnapshot Timing);

public interface IAudioPlaybackSession : IAsyncDisposable
{
    RoutePlaybackBuffer Buffer { get; }
    Task Completion { get; }
    Task FinishAsync(TimeSpan deadline, CancellationToken cancellationToken = default);
    Task AbortAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both default to null, so sessions that do not report scheduling or render timing need not
    /// implement them.
    /// </summary>
    AudioThreadSchedulingSnapshot? Scheduling => null;
    AudioPlaybackTimingSnapshot? RenderTiming => null;
}

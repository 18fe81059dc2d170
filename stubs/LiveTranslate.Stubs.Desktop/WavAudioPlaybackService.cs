// Stand-in for the Windows playback service (WASAPI render endpoints) on systems without it: each
// folder in <data folder>/audio-devices/outputs is a render endpoint. An opened output pulls the
// route's playback buffer in real time, as a device would, and writes everything it plays (silence
// included) into a new WAV file in that folder, in the buffer's format. It also reports what it
// played as the render reference, like the Windows service does for echo cancellation.
using System.Collections.Concurrent;
using System.Diagnostics;
using LiveTranslate.Core;

namespace LiveTranslate.Stubs.Desktop;

public sealed class WavAudioPlaybackService(string dataFolder) : IAudioPlaybackService, IAudioRenderReferenceSource
{
    private readonly ConcurrentDictionary<string, byte> endpoints = new(StringComparer.Ordinal);
    public event Action<RenderReferenceStream>? RenderStreamOpened;
    public event Action<RenderReferenceStream>? RenderStreamClosed;
    public event Action<RenderReferencePacket>? RenderReferenceAvailable;

    public Task<IAudioPlaybackSession> OpenAsync(string endpointId, RoutePlaybackBuffer buffer,
        CancellationToken cancellationToken) =>
        Task.FromResult<IAudioPlaybackSession>(Open(endpointId, buffer, "playback", cancellationToken));

    /// <summary>Opens the output; the WAV file's name starts with the time and ends with kind.</summary>
    internal Session Open(string endpointId, RoutePlaybackBuffer buffer, string kind, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        cancellationToken.ThrowIfCancellationRequested();
        var folder = WavDeviceFolders.OutputFolder(dataFolder, endpointId);
        // As on Windows, one endpoint carries one open output at a time.
        if (!endpoints.TryAdd(endpointId, 0))
            throw new InvalidOperationException("The WAV output is already used by another output.");
        try
        {
            var writer = new WavFile.Writer(
                Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{kind}.wav"), buffer.Format);
            return new Session(this, endpointId, buffer, writer, cancellationToken);
        }
        catch
        {
            endpoints.TryRemove(endpointId, out _);
            throw;
        }
    }

    internal sealed class Session : IAudioPlaybackSession
    {
        private readonly WavAudioPlaybackService service;
        private readonly WavFile.Writer writer;
        private readonly RenderReferenceStream identity;
        private readonly CancellationTokenRegistration registration;

        public RoutePlaybackBuffer Buffer { get; }
        public Task Completion { get; }
        public string FilePath => writer.Path;

        public Session(WavAudioPlaybackService service, string endpointId, RoutePlaybackBuffer buffer,
            WavFile.Writer writer, CancellationToken cancellationToken)
        {
            this.service = service;
            this.writer = writer;
            Buffer = buffer;
            identity = new RenderReferenceStream(endpointId, Guid.NewGuid(), buffer.Generation.Session);
            // Cancelling the open's token ends the output, as on Windows.
            registration = cancellationToken.Register(buffer.Abort);
            try { service.RenderStreamOpened?.Invoke(identity); } catch { }
            Completion = Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            try
            {
                var format = Buffer.Format;
                // One pass reads at most 200 ms, the longest render reference block Core accepts.
                var chunk = new byte[format.SampleRate / 5 * format.BlockAlign];
                long origin = Stopwatch.GetTimestamp(), played = 0, sequence = 0;
                while (true)
                {
                    await Task.Delay(10).ConfigureAwait(false);
                    var now = Stopwatch.GetTimestamp();
                    var due = (long)((Int128)(now - origin) * format.SampleRate / Stopwatch.Frequency) - played;
                    var frames = (int)Math.Min(due, format.SampleRate / 5);
                    if (frames <= 0) continue;
                    var read = Buffer.Read(chunk.AsSpan(0, frames * format.BlockAlign));
                    // The buffer returns nothing only once it has stopped: drained, aborted or
                    // backlogged. Before that it pads with silence.
                    if (read == 0) break;
                    writer.Write(chunk.AsSpan(0, read));
                    var first = played;
                    played += read / format.BlockAlign;
                    // What is written counts as played at once, so the device position is the
                    // submitted total.
                    var block = new RenderedPcmBlock(sequence++, first, format, chunk.AsSpan(0, read).ToArray(),
                        new RenderTimingObservation(now, (ulong)played, (ulong)format.SampleRate, played,
                            format.SampleRate, 0, TimeSpan.Zero));
                    try { service.RenderReferenceAvailable?.Invoke(new RenderReferencePacket(identity, block)); } catch { }
                }
                if (Buffer.Snapshot.State == PlaybackBufferState.Backlogged)
                    throw new IOException("The output fell behind; its queue was cleared and the output stopped.");
            }
            finally
            {
                registration.Dispose();
                try { writer.Dispose(); }
                finally
                {
                    try { service.RenderStreamClosed?.Invoke(identity); } catch { }
                    service.endpoints.TryRemove(identity.EndpointId, out _);
                }
            }
        }

        public async Task FinishAsync(TimeSpan deadline, CancellationToken cancellationToken = default)
        {
            if (deadline <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(deadline));
            // Queued audio plays out; past the deadline, or on cancellation, the output is aborted.
            Buffer.Drain();
            try { await Completion.WaitAsync(deadline, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (error is TimeoutException or OperationCanceledException)
            {
                Buffer.Abort();
                throw;
            }
        }

        public async Task AbortAsync(CancellationToken cancellationToken = default)
        {
            Buffer.Abort();
            // The file is closed and the endpoint freed by the time Completion ends, so a failure
            // it reports does not fail the abort.
            try { await Completion.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
        }

        public async ValueTask DisposeAsync() => await AbortAsync().ConfigureAwait(false);
    }
}

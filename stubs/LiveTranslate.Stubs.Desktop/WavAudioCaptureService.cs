// Stand-in for the Windows capture service (WASAPI microphones and line inputs) on systems without
// it: each WAV file in <data folder>/audio-devices/inputs is a capture endpoint. A session streams
// the file's samples in real time, in 10 ms AudioFrames of the file's own format (the Format the
// session reports; Core converts it to the provider format). When the file's data ends the input
// stays open and delivers silence, like a microphone in a quiet room, until it is stopped.
using System.Diagnostics;
using LiveTranslate.Core;

namespace LiveTranslate.Stubs.Desktop;

public sealed class WavAudioCaptureService(string dataFolder) : IAudioCaptureService
{
    public Task<IAudioCaptureSession> StartAsync(string endpointId, AudioGeneration generation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var file = new FileStream(WavDeviceFolders.InputFile(dataFolder, endpointId), FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            var (format, dataLength) = WavFile.ReadHeader(file);
            return Task.FromResult<IAudioCaptureSession>(new Session(file, format, dataLength, generation));
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    private sealed class Session : IAudioCaptureSession
    {
        private readonly FileStream file;
        private readonly AudioGeneration generation;
        private readonly AudioFanout fanout;
        private readonly CancellationTokenSource stop = new();
        private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long remaining;

        public Guid StreamId { get; } = Guid.NewGuid();
        public PcmFormat Format { get; }
        public AudioRouteQueue Frames { get; }
        public Task Completion { get; }
        /// <summary>
        /// The file handle, closed after the last frame. Core accepts a Completion that reports an
        /// early end (a read failure, or a reader that fell two seconds behind) once this is done.
        /// </summary>
        public Task NativeCleanupCompletion => closed.Task;

        public Session(FileStream file, PcmFormat format, long dataLength, AudioGeneration generation)
        {
            this.file = file;
            this.generation = generation;
            remaining = dataLength;
            Format = format;
            fanout = new AudioFanout(StreamId, generation);
            // Two seconds of audio may wait for the reader; more closes the route, as a device
            // queue overflow would.
            Frames = fanout.Attach(Guid.NewGuid(), 2L * format.SampleRate * format.BlockAlign, TimeSpan.FromSeconds(2));
            Completion = Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            try
            {
                var blockFrames = Math.Max(1, Format.SampleRate / 100);
                var block = new byte[blockFrames * Format.BlockAlign];
                long origin = Stopwatch.GetTimestamp(), sample = 0, sequence = 0;
                while (true)
                {
                    // A block is handed over once its last sample is due, and stamped with the
                    // time of its first sample, so the file plays at its own rate without drift.
                    var due = origin + Ticks(sample + blockFrames);
                    var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), due);
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, stop.Token).ConfigureAwait(false);
                    stop.Token.ThrowIfCancellationRequested();
                    var wanted = (int)Math.Min(block.Length, remaining);
                    var read = wanted == 0 ? 0 : await file.ReadAtLeastAsync(block.AsMemory(0, wanted), wanted,
                        throwOnEndOfStream: false, stop.Token).ConfigureAwait(false);
                    remaining = read < wanted ? 0 : remaining - read;
                    block.AsSpan(read).Clear();
                    var frame = new AudioFrame(StreamId, generation, sequence++, origin + Ticks(sample), sample,
                        Format, block, new AudioCaptureObservation(AudioTimestampSource.DeviceQpc, sample, false, false));
                    if (fanout.Publish(frame).BackloggedRoutes.Count > 0)
                        throw new IOException("The WAV input's frame queue overflowed; its reader fell behind.");
                    sample += blockFrames;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            finally
            {
                // Frames already queued stay readable; the reader then sees the end.
                fanout.Complete();
                await file.DisposeAsync().ConfigureAwait(false);
                closed.TrySetResult();
            }
        }

        private long Ticks(long samples) => (long)((Int128)samples * Stopwatch.Frequency / Format.SampleRate);

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            stop.Cancel();
            // The stop is what was asked for; a failure that ended the input earlier is still
            // reported through Completion.
            try { await Completion.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing drops frames still queued, as closing a device does.
            fanout.Dispose();
            await StopAsync().ConfigureAwait(false);
        }
    }
}

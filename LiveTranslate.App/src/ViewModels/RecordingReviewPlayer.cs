using System.IO;
using LiveTranslate.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Plays the tracks of a reviewed recording together on the chosen output, through the App's
/// playback service (the one sessions use). Every local
/// WAV clip is placed on the archive timeline (its start minus the recording start), converted to
/// 48 kHz stereo and mixed under its track's volume (0 when the track is off) and the master
/// volume (0 to 100). Speed is applied by resampling, so pitch follows speed. A cloud buffer,
/// when given, is mixed in as one more source and reports buffering. PlaybackEnded is raised
/// once the mix has played out or the output stops with an error (kept in LastPlaybackError); it is
/// not raised for Pause, a device switch or Dispose.
/// </summary>
internal sealed class RecordingReviewPlayer(IAudioPlaybackService playback) : IDisposable
{
    private static readonly WaveFormat MixFormat = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    private static readonly PcmFormat OutputFormat = new(48_000, 2, PcmEncoding.Float32LittleEndian);
    private readonly Guid streamId = Guid.NewGuid();
    private readonly List<(RecordingReviewTrack Track, VolumeSampleProvider Volume)> trackVolumes = [];
    private readonly List<IDisposable> readers = [];
    private IReadOnlyList<RecordingReviewTrack> tracks = [];
    private DateTimeOffset startedAtUtc;
    private TimeSpan duration;
    private string? endpointId;
    private double speed = 1;
    private double masterVolume = 100;
    private CloudPlaybackBuffer? cloudBuffer;
    private VolumeSampleProvider? master;
    private SpeedSampleProvider? timeline;
    private IAudioPlaybackSession? output;
    private Task pump = Task.CompletedTask;
    private Task closing = Task.CompletedTask;
    private Exception? pumpError;
    private long sequence;
    private int run;
    private TimeSpan start;

    public event EventHandler? PlaybackEnded;
    public Exception? LastPlaybackError { get; private set; }
    public bool IsPaused { get; private set; }
    public bool IsPlaying => output is not null && !IsPaused;
    public bool IsBuffering => cloudBuffer?.IsBuffering == true;
    /// <summary>What the output has played: the mix read so far less what is still queued.</summary>
    public TimeSpan Position => timeline is null ? start
        : start + timeline.Elapsed - (output?.Buffer.Snapshot.QueuedDuration ?? TimeSpan.Zero) * speed;

    public void Configure(IReadOnlyList<RecordingReviewTrack> reviewTracks, DateTimeOffset recordingStartedAtUtc,
        TimeSpan recordingDuration, string outputEndpointId, double playbackSpeed, double volume,
        CloudPlaybackBuffer? cloud)
    {
        StopOutput();
        ReleaseGraph();
        tracks = reviewTracks;
        startedAtUtc = recordingStartedAtUtc;
        duration = recordingDuration;
        endpointId = outputEndpointId;
        speed = playbackSpeed;
        masterVolume = volume;
        cloudBuffer = cloud;
        start = TimeSpan.Zero;
        IsPaused = false;
    }

    /// <summary>Moves the start of the next prepared mix; positions are clamped to the recording.</summary>
    public void Seek(TimeSpan position)
    {
        StopOutput();
        ReleaseGraph();
        start = position < TimeSpan.Zero ? TimeSpan.Zero : position > duration ? duration : position;
        IsPaused = false;
    }

    /// <summary>
    /// Opens the clips and builds the mix from position. A paused player keeps its mix and only
    /// resumes it.
    /// </summary>
    public Task PrepareAsync(TimeSpan position, CancellationToken token)
    {
        if (IsPaused && master is not null) return Task.CompletedTask;
        return Task.Run(() =>
        {
            ReleaseGraph();
            start = position;
            var mixer = new MixingSampleProvider(MixFormat) { ReadFully = false };
            foreach (var track in tracks)
            {
                var clips = new MixingSampleProvider(MixFormat) { ReadFully = false };
                foreach (var clip in track.Clips.Where(clip => !clip.IsCloud))
                {
                    token.ThrowIfCancellationRequested();
                    var offset = clip.StartedAtUtc - startedAtUtc - position;
                    if (offset + clip.Duration <= TimeSpan.Zero) continue;
                    var reader = new WaveFileReader(clip.Path);
                    readers.Add(reader);
                    clips.AddMixerInput(new OffsetSampleProvider(ToMixFormat(reader.ToSampleProvider()))
                    {
                        DelayBy = offset > TimeSpan.Zero ? offset : TimeSpan.Zero,
                        SkipOver = offset < TimeSpan.Zero ? -offset : TimeSpan.Zero
                    });
                }
                var volume = new VolumeSampleProvider(clips);
                trackVolumes.Add((track, volume));
                mixer.AddMixerInput(volume);
            }
            if (cloudBuffer is not null) mixer.AddMixerInput(ToMixFormat(cloudBuffer));
            timeline = new SpeedSampleProvider(mixer, speed);
            master = new VolumeSampleProvider(timeline);
            RefreshVolumes();
        }, token);
    }

    /// <summary>Opens the output when there is none, or resumes the paused one.</summary>
    public async Task PlayAsync()
    {
        if (master is null) throw new InvalidOperationException("Bản ghi chưa được chuẩn bị để phát.");
        var current = run;
        // The previous output frees its endpoint and the paused pump stops before mixing resumes.
        await Task.WhenAny(closing);
        await pump;
        if (output is null)
        {
            var buffer = new RoutePlaybackBuffer(streamId, default, OutputFormat, TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(300), OutputFormat.SampleRate * OutputFormat.BlockAlign);
            var session = await playback.OpenAsync(endpointId ?? throw new InvalidOperationException(
                "Chưa chọn thiết bị phát."), buffer, CancellationToken.None);
            // A stop, seek or dispose during the open leaves this output unused.
            if (current != run)
            {
                await session.DisposeAsync();
                return;
            }
            output = session;
            pumpError = null;
            _ = session.Completion.ContinueWith(task => OutputStopped(current, task.Exception?.InnerException),
                TaskScheduler.Default);
        }
        if (current != run || output is not { } opened || master is not { } mix) return;
        IsPaused = false;
        pump = Task.Run(() => PumpAsync(opened, mix, current));
    }

    /// <summary>Stops feeding the output; what it has queued plays out, then it plays silence.</summary>
    public void Pause() => IsPaused = true;

    public void SetMasterVolume(double volume)
    {
        masterVolume = volume;
        RefreshVolumes();
    }

    public void SetSpeed(double value)
    {
        speed = value;
        if (timeline is not null) timeline.Speed = value;
    }

    /// <summary>A playing or paused mix continues on the new device from where it is.</summary>
    public void SetEndpoint(string? id)
    {
        endpointId = id;
        if (output is null) return;
        var wasPlaying = IsPlaying;
        StopOutput();
        if (wasPlaying && id is not null)
            _ = PlayAsync().ContinueWith(task => OutputStopped(run, task.Exception?.InnerException),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    public void RefreshVolumes()
    {
        foreach (var (track, volume) in trackVolumes)
            volume.Volume = track.IsEnabled ? (float)Math.Clamp(track.Volume / 100, 0, 1) : 0;
        if (master is not null) master.Volume = (float)Math.Clamp(masterVolume / 100, 0, 1);
    }

    public void Dispose()
    {
        StopOutput();
        ReleaseGraph();
    }

    /// <summary>Feeds the mix to the output in 20 ms frames; at its end the output plays out what is queued.</summary>
    private async Task PumpAsync(IAudioPlaybackSession session, ISampleProvider mix, int current)
    {
        var samples = new float[MixFormat.SampleRate / 50 * MixFormat.Channels];
        var bytes = new byte[samples.Length * sizeof(float)];
        try
        {
            while (!IsPaused && current == run)
            {
                var read = mix.Read(samples, 0, samples.Length);
                if (read == 0)
                {
                    session.Buffer.Drain();
                    return;
                }
                Buffer.BlockCopy(samples, 0, bytes, 0, read * sizeof(float));
                await session.Buffer.EnqueueWhenReadyAsync(new AudioFrame(streamId, default, sequence++, 0, 0,
                    OutputFormat, bytes.AsSpan(0, read * sizeof(float))), CancellationToken.None);
            }
        }
        catch (Exception error)
        {
            pumpError = error;
            session.Buffer.Abort();
        }
    }

    private void OutputStopped(int current, Exception? error)
    {
        if (current != run) return;
        LastPlaybackError = error ?? pumpError;
        IsPaused = false;
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops and releases the output without raising PlaybackEnded.</summary>
    private void StopOutput()
    {
        run++;
        if (output is null) return;
        output.Buffer.Abort();
        // The pump stops at once on the aborted buffer, before ReleaseGraph closes its readers.
        pump.Wait();
        closing = output.DisposeAsync().AsTask();
        output = null;
    }

    private void ReleaseGraph()
    {
        if (timeline is not null) start += timeline.Elapsed;
        foreach (var reader in readers) reader.Dispose();
        readers.Clear();
        trackVolumes.Clear();
        timeline = null;
        master = null;
    }

    private static ISampleProvider ToMixFormat(ISampleProvider source)
    {
        if (source.WaveFormat.Channels == 1) source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels > 2)
            throw new InvalidDataException("Bản ghi có số kênh chưa được hỗ trợ.");
        return source.WaveFormat.SampleRate == MixFormat.SampleRate
            ? source
            : new WdlResamplingSampleProvider(source, MixFormat.SampleRate);
    }

    /// <summary>
    /// Plays its source faster or slower by linear interpolation between frames. Elapsed counts
    /// the source time consumed, so it stays on the recording's timeline at any speed.
    /// </summary>
    private sealed class SpeedSampleProvider(ISampleProvider source, double speed) : ISampleProvider
    {
        private readonly int channels = source.WaveFormat.Channels;
        private float[] frames = [];
        private int available;
        private double cursor;
        private long consumedFrames;
        private bool ended;

        public double Speed { get; set; } = speed;
        public WaveFormat WaveFormat => source.WaveFormat;
        public TimeSpan Elapsed => TimeSpan.FromSeconds((consumedFrames + cursor) / WaveFormat.SampleRate);

        public int Read(float[] buffer, int offset, int count)
        {
            var written = 0;
            var step = Math.Clamp(Speed, 0.25, 4);
            while (written + channels <= count)
            {
                // Two source frames around the cursor are needed for interpolation.
                if ((int)cursor + 1 >= available && !Fill()) break;
                var index = (int)cursor;
                var fraction = (float)(cursor - index);
                for (var channel = 0; channel < channels; channel++)
                {
                    var left = frames[index * channels + channel];
                    var right = index + 1 < available ? frames[(index + 1) * channels + channel] : left;
                    buffer[offset + written + channel] = left + (right - left) * fraction;
                }
                written += channels;
                cursor += step;
            }
            return written;
        }

        /// <summary>Drops the frames before the cursor and reads more; false once the source ended.</summary>
        private bool Fill()
        {
            if (ended && (int)cursor >= available) return false;
            var keep = Math.Max(0, available - (int)cursor);
            var dropped = available - keep;
            var next = new float[(keep + WaveFormat.SampleRate / 10) * channels];
            Array.Copy(frames, dropped * channels, next, 0, keep * channels);
            consumedFrames += dropped;
            cursor -= dropped;
            var read = ended ? 0 : source.Read(next, keep * channels, next.Length - keep * channels);
            if (read == 0) ended = true;
            frames = next;
            available = keep + read / channels;
            return (int)cursor < available;
        }
    }
}

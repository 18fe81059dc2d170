using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.CoreSessions;

// Edge fakes only: devices, capture, pass-through conversion, playback and the AI providers.
static class Rig
{
    /// <summary>
    /// 16 kHz mono 16-bit, so a 100 ms frame is 1600 samples × 2 bytes = 3200 bytes, the size Send
    /// publishes.
    /// </summary>
    public static readonly PcmFormat In = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    /// <summary>
    /// 24 kHz mono 16-bit, so 100 ms is 2400 samples × 2 bytes = 4800 bytes, the chunk size used by
    /// SpeechTranslator and Voice.
    /// </summary>
    public static readonly PcmFormat Out = new(24_000, 1, PcmEncoding.Signed16LittleEndian);
    /// <summary>
    /// Sets every odd byte, the high byte of each little-endian sample, to 0x10, so every sample is
    /// 4096 and no block is all zeros; Playback relies on that to count it as audible.
    /// </summary>
    public static byte[] Tone(int bytes) { var pcm = new byte[bytes]; for (var i = 1; i < bytes; i += 2) pcm[i] = 0x10; return pcm; }
    /// <summary>
    /// Each call gets a fresh Guid, and the endpoint serves as both the device id and the name; the
    /// key reuses the "fake", "test" and "m" values that SpeechTranslator reports.
    /// </summary>
    public static OutputRoute Route(string endpoint, string target = "vi", string model = "m")
        => new(Guid.NewGuid(), endpoint, new StreamKey("fake", "test", model, target, ""), endpoint);
    /// <summary>
    /// Polls every 5 ms and throws TimeoutException carrying the description after 10 s; a
    /// condition that is already true returns before any delay.
    /// </summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(5))
            if (clock.ElapsedMilliseconds > 10_000) throw new TimeoutException(what);
    }
}

sealed class Devices : IAudioDeviceService
{
    /// <summary>
    /// Returns a fixed list of three endpoints; the two test methods finish at once and never call
    /// onPeak.
    /// </summary>
    public IReadOnlyList<AudioEndpoint> Enumerate() => [new("line-1", "Line", true, true), new("spk-1", "A", false, true), new("spk-2", "B", false, true)];
    public Task TestMicrophoneAsync(string endpointId, Action<float> onPeak, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task TestSpeakerAsync(string endpointId, CancellationToken cancellationToken) => Task.CompletedTask;
}

sealed class FakeCapture : IAudioCaptureSession
{
    /// <summary>
    /// Continuations run asynchronously so code awaiting Completion does not run inline on the
    /// thread that calls Lose or DisposeAsync.
    /// </summary>
    private readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly AudioFanout producer;
    private readonly AudioGeneration generation;
    private long sequence;
    public FakeCapture(string endpointId, AudioGeneration generation)
    {
        (EndpointId, this.generation) = (endpointId, generation);
        // The capture publishes through its own fanout, and Frames is the single queue attached to
        // it, created before any Send.
        producer = new AudioFanout(StreamId, generation);
        Frames = producer.Attach(Guid.NewGuid(), 1 << 20, TimeSpan.FromSeconds(10));
    }
    public string EndpointId { get; }
    public Guid StreamId { get; } = Guid.NewGuid();
    public PcmFormat Format => Rig.In;
    public AudioRouteQueue Frames { get; }
    public Task Completion => done.Task;
    /// <summary>Publishes 100 ms frames of non-silent audio.</summary>
    public void Send(int frames)
    {
        // The sequence carries across Send calls, and the fifth argument advances by 1600 per
        // frame, the sample count of 100 ms at 16 kHz: frame 3 gives 4800.
        for (var i = 0; i < frames; i++, sequence++)
            producer.Publish(new AudioFrame(StreamId, generation, sequence, Stopwatch.GetTimestamp(), sequence * 1600, Rig.In, Rig.Tone(3200)));
    }
    /// <summary>Frames end; unless the owner asked for it, the source was lost.</summary>
    public void Lose() { producer.Complete(); done.TrySetResult(); }
    /// <summary>
    /// Stopping goes through Lose, so it completes the fanout and Completion exactly as a lost
    /// source does.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default) { Lose(); return Task.CompletedTask; }
    /// <summary>
    /// Disposes the fanout instead of completing it; TrySetResult is a no-op if Lose already ran.
    /// </summary>
    public ValueTask DisposeAsync() { producer.Dispose(); done.TrySetResult(); return ValueTask.CompletedTask; }
}

sealed class Captures : IAudioCaptureService
{
    /// <summary>
    /// Holds every capture in start order; Last throws if nothing has started yet.
    /// </summary>
    public readonly List<FakeCapture> Started = [];
    public FakeCapture Last => Started[^1];
    public Task<IAudioCaptureSession> StartAsync(string endpointId, AudioGeneration generation, CancellationToken cancellationToken)
    {
        Started.Add(new FakeCapture(endpointId, generation));
        return Task.FromResult<IAudioCaptureSession>(Last);
    }
}

sealed class PassThrough : IAudioFrameConverterFactory
{
    /// <summary>
    /// Any change of format throws NotSupportedException, so the providers' input format must equal
    /// the capture format (Rig.In).
    /// </summary>
    public IAudioFrameConverter Create(PcmFormat input, PcmFormat output, int chunkMilliseconds) =>
        input == output ? new PcmFramePacketizer(output, chunkMilliseconds) : throw new NotSupportedException();
}

/// <summary>Each output reads its buffer like a device and counts the audible bytes it heard.</summary>
sealed class Playback : IAudioPlaybackService
{
    /// <summary>
    /// Audible byte totals per endpoint, summed across every output ever opened on it.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> heard = new();
    private readonly ConcurrentBag<Output> outputs = [];
    /// <summary>
    /// Incremented with Interlocked from OpenAsync and DisposeAsync, so tests can check that every
    /// opened output was disposed.
    /// </summary>
    public int Opened, Disposed;
    /// <summary>
    /// Returns 0 for an endpoint that has never played anything.
    /// </summary>
    public long HeardOn(string endpoint) => heard.GetValueOrDefault(endpoint);
    /// <summary>The endpoint's outputs fail as if the device was unplugged.</summary>
    public void Fail(string endpoint) { foreach (var output in outputs.Where(o => o.Endpoint == endpoint)) output.Done.TrySetException(new IOException("unplugged")); }
    public Task<IAudioPlaybackSession> OpenAsync(string endpointId, RoutePlaybackBuffer buffer, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Opened);
        var output = new Output(this, endpointId, buffer);
        outputs.Add(output);
        return Task.FromResult<IAudioPlaybackSession>(output);
    }

    sealed class Output : IAudioPlaybackSession
    {
        private readonly CancellationTokenSource stop = new();
        private readonly Playback owner;
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Output(Playback owner, string endpoint, RoutePlaybackBuffer buffer)
        {
            (this.owner, Endpoint, Buffer) = (owner, endpoint, buffer);
            _ = Task.Run(async () =>
            {
                // A 10 ms block: 24000 / 100 × 2 = 480 bytes for Rig.Out.
                var block = new byte[buffer.Format.SampleRate / 100 * buffer.Format.BlockAlign];
                // The loop ends on dispose, on Fail, or once the buffer reports Stopped; the
                // TrySetResult after it does nothing if Fail already faulted Done.
                while (!stop.IsCancellationRequested && !Done.Task.IsCompleted && buffer.Snapshot.State != PlaybackBufferState.Stopped)
                {
                    var read = buffer.Read(block);
                    // A read counts in full if any byte in it is nonzero, and counts as 0 if it is
                    // pure silence.
                    long audible = block.AsSpan(0, read).IndexOfAnyExcept((byte)0) < 0 ? 0 : read;
                    owner.heard.AddOrUpdate(endpoint, audible, (_, sum) => sum + audible);
                    await Task.Delay(2);
                }
                Done.TrySetResult();
            });
        }
        public string Endpoint { get; }
        public RoutePlaybackBuffer Buffer { get; }
        public Task Completion => Done.Task;
        public async Task FinishAsync(TimeSpan deadline, CancellationToken cancellationToken = default)
        { Buffer.Drain(); try { await Completion.WaitAsync(deadline, cancellationToken); } catch (Exception) when (!cancellationToken.IsCancellationRequested) { } }
        public Task AbortAsync(CancellationToken cancellationToken = default) { Buffer.Abort(); return Task.CompletedTask; }
        /// <summary>
        /// Stops the loop, records the disposal, then waits for the loop to end, ignoring a fault
        /// left by Fail.
        /// </summary>
        public async ValueTask DisposeAsync() { stop.Cancel(); Interlocked.Increment(ref owner.Disposed); try { await Completion; } catch { } }
    }
}

/// <summary>Quick-mode speech translator: every input frame comes back as 100 ms of translated audio.</summary>
sealed class SpeechTranslator : ITranslationProvider
{
    /// <summary>
    /// When set, ConnectAsync waits until the test completes it or the token is cancelled; Connects
    /// is incremented first, so an attempt can be seen while it is still blocked.
    /// </summary>
    public TaskCompletionSource? ConnectGate;
    public int Connects;
    public string Id => "fake"; public string Environment => "test"; public string Model => "m";
    public PcmFormat InputFormat => Rig.In; public PcmFormat OutputFormat => Rig.Out;
    public IReadOnlySet<string> SupportedTargets { get; } = new HashSet<string> { "vi", "fr" };
    public async Task<ITranslationSession> ConnectAsync(string credential, string target, Guid streamId,
        AudioGeneration generation, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Connects);
        if (ConnectGate is { } gate) await gate.Task.WaitAsync(cancellationToken);
        return new Session(streamId, generation);
    }

    sealed class Session(Guid streamId, AudioGeneration generation) : ITranslationSession
    {
        private readonly Channel<TranslationEvent> events = Channel.CreateUnbounded<TranslationEvent>();
        private long sequence;
        public bool SupportsFiniteInputCompletion => true;
        public Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken)
        {
            // The first frame of a session also queues one transcript event, ahead of its audio.
            if (++sequence == 1) events.Writer.TryWrite(new TranslationTranscript(false, "xin chao", "vi"));
            // Each input frame becomes 4800 bytes (100 ms at 24 kHz), with the offset stepping by
            // 2400: 0, 2400, 4800.
            events.Writer.TryWrite(new TranslatedAudio(new AudioFrame(streamId, generation, sequence, Stopwatch.GetTimestamp(),
                (sequence - 1) * 2400, Rig.Out, Rig.Tone(4800))));
            return Task.CompletedTask;
        }
        /// <summary>
        /// Closing the channel lets ReadEventsAsync end after the queued events have been read.
        /// </summary>
        public Task CompleteInputAsync(CancellationToken cancellationToken) { events.Writer.TryComplete(); return Task.CompletedTask; }
        public IAsyncEnumerable<TranslationEvent> ReadEventsAsync(CancellationToken cancellationToken) => events.Reader.ReadAllAsync(cancellationToken);
        public ValueTask DisposeAsync() { events.Writer.TryComplete(); return ValueTask.CompletedTask; }
    }
}

/// <summary>Contextual recognizer: the test speaks the transcript updates itself.</summary>
sealed class Recognizer : IRealtimeTranscriptionProvider
{
    /// <summary>
    /// The most recent session, so the test can call Last.Say on it.
    /// </summary>
    public Session? Last;
    public PcmFormat InputFormat => Rig.In;
    public TranscriptionProviderCapabilities Capabilities => new(true, 10, 40);
    public Task<IRealtimeTranscriptionSession> ConnectAsync(string credential, TranscriptionSetup setup, CancellationToken cancellationToken = default)
        => Task.FromResult<IRealtimeTranscriptionSession>(Last = new Session());

    public sealed class Session : IRealtimeTranscriptionSession
    {
        private readonly Channel<TranscriptionUpdate> updates = Channel.CreateUnbounded<TranscriptionUpdate>();
        public void Say(string text) => updates.Writer.TryWrite(new(text, true));
        public bool SupportsFiniteInputCompletion => true;
        /// <summary>
        /// Audio is ignored; updates come only from Say.
        /// </summary>
        public Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Ending audio closes the updates channel, which ends ReadUpdatesAsync once the queue is
        /// empty.
        /// </summary>
        public Task EndAudioStreamAsync(CancellationToken cancellationToken) { updates.Writer.TryComplete(); return Task.CompletedTask; }
        public IAsyncEnumerable<TranscriptionUpdate> ReadUpdatesAsync(CancellationToken cancellationToken) => updates.Reader.ReadAllAsync(cancellationToken);
        public ValueTask DisposeAsync() { updates.Writer.TryComplete(); return ValueTask.CompletedTask; }
    }
}

sealed class TextTranslator : IContextualTranslationProvider
{
    /// <summary>
    /// Records each request's source text in arrival order; Answer can be replaced to change the
    /// reply.
    /// </summary>
    public readonly ConcurrentQueue<string> Sources = new();
    public Func<string, string> Answer = source => "VI(" + source + ")";
    public Task<string> TranslateAsync(ContextualTranslationRequest request, CancellationToken cancellationToken)
    { Sources.Enqueue(request.SourceText); return Task.FromResult(Answer(request.SourceText)); }
}

sealed class Voice : ITextToSpeechProvider
{
    public readonly ConcurrentQueue<string> Spoken = new();
    public PcmFormat OutputFormat => Rig.Out;
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(string text, string targetLanguage, string voiceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Spoken.Enqueue(text);
        // The body runs only when enumerated, so the text is recorded then, and the call yields
        // three 4800-byte chunks, 300 ms at Rig.Out.
        for (var i = 0; i < 3; i++) { await Task.Yield(); yield return Rig.Tone(4800); }
    }
}

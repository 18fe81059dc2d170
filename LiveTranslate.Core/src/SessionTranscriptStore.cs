/*
 * Keeps the live transcript of one session in memory: one source timeline plus one translation
 * timeline per stream id, with all state guarded by a single lock. Begin opens a new session, or
 * continues the current one, and sets the generation. Apply accepts only updates for that
 * generation, picks or creates their timeline and merges them through Upsert. Each change builds
 * an immutable snapshot under the lock and then raises Changed after the lock is released.
 */
namespace LiveTranslate.Core;

public sealed partial class SessionTranscriptStore(int maxSegmentsPerTimeline = 512,
    int maxCharactersPerSegment = 8000) : ISessionTranscriptStore
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, Timeline> translations = [];
    private Timeline? source;
    private Guid activeSourceStreamId;
    private Guid sessionId;
    /// <summary>
    /// Starts at -1, and sessionId starts empty, so Apply rejects everything until Begin has run.
    /// </summary>
    private long generation = -1;
    private DateTimeOffset? startedAt;
    private SessionState state = SessionState.Stopped;
    private bool retentionLimited;
    /// <summary>Recorded health correlations retained by each transcript segment.</summary>
    public const int MaximumHealthSnapshotsPerSegment = 32;

    public event Action<SessionTranscriptSnapshot>? Changed;

    public SessionTranscriptSnapshot Snapshot
    {
        get { lock (gate) return CreateSnapshot(); }
    }

    public void Begin(long nextGeneration, DateTimeOffset startedAtUtc, bool continuation = false)
    {
        SessionTranscriptSnapshot snapshot;
        lock (gate)
        {
            // A continuation keeps the existing timelines and start time. The first Begin still
            // starts fresh because sessionId is empty.
            if (!continuation || sessionId == Guid.Empty)
            {
                sessionId = Guid.NewGuid();
                source = null;
                translations.Clear();
                retentionLimited = false;
                startedAt = startedAtUtc;
            }
            // Cleared so that the next non-interrupted source update of this generation claims the
            // source stream again.
            activeSourceStreamId = Guid.Empty;
            generation = nextGeneration;
            state = SessionState.Connecting;
            snapshot = CreateSnapshot();
        }
        // Raised after the lock is released, so handlers run without holding gate.
        Notify(snapshot);
    }

    public bool Apply(SessionTranscriptEvent update)
    {
        if (string.IsNullOrEmpty(update.Text)) return false;
        SessionTranscriptSnapshot snapshot;
        lock (gate)
        {
            // Drops late updates from an earlier run, for example a generation 3 update that
            // arrives after Begin(4).
            if (sessionId == Guid.Empty || update.Generation != generation) return false;
            Timeline timeline;
            if (update.IsSource)
            {
                source ??= new(update.StreamId, update.LanguageCode ?? "", "source");
                // The first non-interrupted source update claims the source stream. Later
                // non-interrupted updates from any other stream are rejected, while interrupted
                // ones pass from any stream. For example, once A is claimed, a final from B
                // returns false but an interrupted update from B is accepted.
                if (update.State != TranscriptSegmentState.Interrupted &&
                    activeSourceStreamId == Guid.Empty)
                {
                    activeSourceStreamId = update.StreamId;
                    source.StreamId = update.StreamId;
                }
                if (update.State != TranscriptSegmentState.Interrupted &&
                    activeSourceStreamId != update.StreamId) return false;
                timeline = source;
            }
            else if (!translations.TryGetValue(update.StreamId, out timeline!))
                translations.Add(update.StreamId,
                    timeline = new(update.StreamId, update.LanguageCode ?? "", update.TargetLanguage));
            // A blank code never overwrites a known one.
            if (!string.IsNullOrWhiteSpace(update.LanguageCode)) timeline.LanguageCode = update.LanguageCode;
            // Route ids accumulate across updates, and the set drops duplicates.
            if (update.RouteIds is not null) foreach (var id in update.RouteIds) timeline.RouteIds.Add(id);
            if (!Upsert(timeline, update)) return false;
            snapshot = CreateSnapshot();
        }
        Notify(snapshot);
        return true;
    }

    /// <summary>
    /// Notifies even when the state is unchanged.
    /// </summary>
    public void SetState(SessionState nextState)
    {
        SessionTranscriptSnapshot snapshot;
        lock (gate) { state = nextState; snapshot = CreateSnapshot(); }
        Notify(snapshot);
    }

    /// <summary>
    /// Keeps only the tail of the text. For example, with 8005 characters and a limit of 8000,
    /// start is 5. If text[5] is the low half of a surrogate pair, start moves to 6, giving 7999
    /// characters without splitting the pair. Both truncation flags stay set once raised.
    /// </summary>
    private string Bound(string text, Timeline timeline)
    {
        if (text.Length <= maxCharactersPerSegment) return text;
        timeline.RetentionLimited = retentionLimited = true;
        var start = text.Length - maxCharactersPerSegment;
        if (start > 0 && char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1])) start++;
        return text[start..];
    }

    /// <summary>
    /// Mutable per-stream state, read and written only under gate.
    /// </summary>
    private sealed class Timeline(Guid streamId, string languageCode, string targetLanguage)
    {
        public Guid StreamId { get; set; } = streamId;
        public string LanguageCode { get; set; } = languageCode;
        public string TargetLanguage { get; } = targetLanguage;
        public HashSet<Guid> RouteIds { get; } = [];
        public List<Segment> Segments { get; } = [];
        public bool RetentionLimited { get; set; }
    }

    private sealed class Segment(
        string id,
        long revision,
        string text,
        TranscriptSegmentState state,
        TimeSpan timestamp,
        bool providerTimestamp)
    {
        public string Id { get; } = id;
        public long Revision { get; set; } = revision;
        public string Text { get; set; } = text;
        public TranscriptSegmentState State { get; set; } = state;
        public TimeSpan Timestamp { get; } = timestamp;
        public bool ProviderTimestamp { get; } = providerTimestamp;
        public long Generation { get; set; }
        public Guid StreamId { get; set; }
        public long TextStartOffset { get; set; }
        public string? LastUpdateText { get; set; } = "";
        public TranscriptMutation? LastMutation { get; set; }
        public Queue<TranscriptAudioHealthCorrelation> AudioHealthHistory { get; } = [];
        public bool AudioHealthHistoryLimited;
    }

    /// <summary>
    /// Translations are sorted by target language and then by stream id, so snapshot order does not
    /// depend on dictionary order.
    /// </summary>
    private SessionTranscriptSnapshot CreateSnapshot() => new(
        sessionId, generation, startedAt, state,
        source is null ? null : Freeze(source),
        [.. translations.Values.OrderBy(item => item.TargetLanguage).ThenBy(item => item.StreamId).Select(Freeze)],
        retentionLimited);

    /// <summary>
    /// Copies the route ids, segments and health history into new arrays, so snapshots do not share
    /// the live collections.
    /// </summary>
    private static TranscriptTimelineSnapshot Freeze(Timeline value) => new(value.StreamId,
        value.LanguageCode,
        value.TargetLanguage, [.. value.RouteIds],
        [.. value.Segments.Select(item => new TranscriptSegmentSnapshot(item.Id,
            item.Revision,
            item.Text,
            item.State,
            item.Timestamp,
            item.ProviderTimestamp,
            item.Generation,
            item.TextStartOffset,
            Array.AsReadOnly(item.AudioHealthHistory.ToArray()), item.AudioHealthHistoryLimited,
            item.StreamId))],
        value.RetentionLimited);

    private void Notify(SessionTranscriptSnapshot snapshot)
    {
        // Handler exceptions are swallowed, so Begin, Apply and SetState do not throw after their
        // state has already changed.
        try { Changed?.Invoke(snapshot); } catch { }
    }
}

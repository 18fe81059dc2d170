/*
 * Nested helper types and small members of the main view-model: by-ref state structs for staleness
 * checks, cancellation owners for recording starts and previews, diagnostic formatting helpers and
 * collection-change handlers that raise property notifications. Each staleness check compares
 * values captured when work began (session id, write version, generation, user id) with the
 * view-model's current fields, so a caller can tell when that work is out of date. The
 * cancellation owners run cancel and seal under one lock. A cancel asked for after sealing starts
 * nothing new, and the seal call returns the in-flight cancellation task for callers to await.
 */
using System.Collections.Specialized;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    // State the helpers below take by reference: the request, autosave, snapshot and cloud-list
    // values they compare against the view-model's current ones.
    private struct FreeServerOneSegmentRequestScope
    {
        /// <summary>
        /// Compared with the active backend session's id, so a session replaced after the request
        /// began fails the check.
        /// </summary>
        internal string expectedSessionId;
    }

    private struct AutosaveOwner
    {
        /// <summary>
        /// Checked by IsCurrentAutosave: any cancellation, a newer write version, a user change, a
        /// pending account closure or a started shutdown makes the captured autosave stale.
        /// </summary>
        internal CancellationTokenSource cancellation;
        internal long version;
        internal string? uid;
    }

    private struct HealthSnapshotBuilder
    {
        internal System.Text.StringBuilder text;
    }

    private struct CloudLibraryLoad
    {
        /// <summary>
        /// Checked by IsCurrentCloudLibrary together with generation and user id; the token source
        /// is compared by reference against the current cloud-recordings source.
        /// </summary>
        internal CancellationTokenSource cancellation;
        internal long generation;
        internal string? sessionUserId;
    }

    private TranslationAuthorizationSession RequireQuickBackendSession(ref FreeServerOneSegmentRequestScope scope)
    {
        // Returns the session only if its id still matches the scope, it uses the google provider,
        // the mode is quick and Google is selected; any mismatch throws instead of returning.
        TranslationAuthorizationSession? session = activeBackendSession;
        if (session is null || session.SessionId != scope.expectedSessionId ||
            session.AiProvider != "google" || TranslationMode != "quick" ||
            SelectedAiProvider != AiProvider.Google)
            throw new InvalidOperationException("Phiên Dịch nhanh Server 1 đã kết thúc hoặc thay đổi.");
        return session;
    }
     private bool IsCurrentAutosave(ref AutosaveOwner autosave) => !autosave.cancellation.IsCancellationRequested && autosave.version == configurationWriteVersion && currentAuthentication?.UserId == autosave.uid && !HasPendingAccountClosure && applicationShutdownTask is null;
     /// <summary>
     /// A null value yields the fallback text; otherwise p50/p95 get two decimals and span one,
     /// e.g. 1.234/5.6, 40 observations, span 2.25 formats as "1.23/5.60 ms · 40 packet · 2.3 s"
     /// (current culture).
     /// </summary>
     internal static string ProcessingMetric(ProcessingLatencyWindowMetrics? value, string unit = "packet")
         => value is { } metrics ? $"{metrics.P50Ms:0.00}/{metrics.P95Ms:0.00} ms · {metrics.Observations} {unit} · {metrics.SpanSeconds:0.0} s" : "Chưa xác định";
     private void AppendMetricGroup(string name, IEnumerable<AudioHealthMetricRow> rows, ref HealthSnapshotBuilder snapshot)
     {
         snapshot.text.AppendLine().AppendLine(name);
         // The row named Thiết bị and source metric names keep their raw value; every other value
         // is also mapped through ServerDiagnosticLabel.
         foreach (var row in rows) snapshot.text.AppendLine($"{ServerDiagnosticLabel(row.Name)}: {(row.Name == "Thiết bị" || SourceDiagnosticMetricNames.Contains(row.Name) ? row.Value : ServerDiagnosticLabel(row.Value))}");
     }
    /// <summary>
    /// A choice matches only when selection, capture identity and executable path are all equal.
    /// </summary>
    internal static bool SelectsDescriptor(AudioInputChoice choice, AudioInputSourceDescriptor descriptor)
        => choice.Descriptor.Selection == descriptor.Selection &&
           choice.Descriptor.CaptureIdentity == descriptor.CaptureIdentity &&
           choice.Descriptor.ApplicationExecutablePath == descriptor.ApplicationExecutablePath;
    internal static string FormatChannels(int channels) => channels switch { 1 => "Mono", 2 => "Stereo", _ => $"{channels} kênh" };
    /// <summary>
    /// Divides by 1000 with invariant culture and up to three decimals, so 44100 gives "44.1 kHz"
    /// and 48000 gives "48 kHz".
    /// </summary>
    internal static string FormatSample(int rate) => (rate / 1000d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    private sealed class HealthCaptureClock : IAudioMasterClock
    {
        public long Frequency => 1_000;
        /// <summary>
        /// Fixed values: 1500 ticks at 1000 per second always read as 1.5 s.
        /// </summary>
        public long GetTimestamp() => 1_500;
    }

    private void MarkAccountConnected() => SetAccountConnectionState("Đã kết nối", "#078A42");
    private void MarkSignInCancelled() => ApplyAccountConnectivity(requireServer: false);
    private void MarkSignInFailed() => ApplyAccountConnectivity(requireServer: false);

    private sealed class RecordingStartCancellationOwner(CancellationTokenSource source)
    {
        private CancellationTokenSource cancellationSource = source;
        private readonly object gate = new();
        private Task? cancelling;
        private bool sealedForClosure;

        /// <summary>
        /// The first call starts CancelAsync and caches its task; later calls get that same task.
        /// After JoinAndSeal, no cancellation is started and a completed task is returned if none
        /// was running.
        /// </summary>
        public Task Cancel()
        {
            Task task;
            lock (gate)
            {
                if (sealedForClosure) task = cancelling ?? Task.CompletedTask;
                else task = cancelling ??= cancellationSource.CancelAsync();
            }
            return task;
        }

        /// <summary>
        /// Seals first, so any Cancel afterwards starts nothing; returns the pending cancellation
        /// for the caller to await.
        /// </summary>
        public Task JoinAndSeal()
        {
            lock (gate)
            {
                sealedForClosure = true;
                return cancelling ?? Task.CompletedTask;
            }
        }
    }
    private sealed record ChromeCaptureIntent(AudioInputSelection Selection, bool Resume);
    private sealed record ChromeSharePermission(bool Idle, bool Paused, ChromeCaptureIntent? Requested = null);
    private sealed class ChromeInputPreparationException(string message) : InvalidOperationException(message);
     private bool ShouldApplyAudioRules() => audioInputs.SelectedSource?.Source.Selection.Profile is AudioSourceProcessingProfile.Digital;
    private OutputRoute PreserveRouteControls(OutputRoute route)
    {
        var current = Routes.First(candidate => candidate.Id == route.Id);
        // Keeps the incoming route but takes volume and mute from the displayed route; First
        // throws if Routes has no entry with this id.
        return route with { Volume = current.Volume, Muted = current.IsMuted };
    }
    private sealed class ContextualResponseLatencyWindow
    {
        public Queue<double> Recent { get; } = new();
        public Queue<Guid> Identities { get; } = new();
        public HashSet<Guid> Seen { get; } = [];
    }
    private sealed class ResponseLatencyState
    {
        public Queue<double> RecentMilliseconds { get; } = new();
        public long LastOutputAt;
        public int MeasuredSpeechSequence;
    }
    private sealed class TranscriptStreamAssembly
    {
        public required long Generation { get; init; }
        public long Revision { get; set; }
        public long TextStartOffset { get; set; }
        public string? LanguageCode { get; set; }
        public string Text { get; set; } = "";
        public string TargetLanguage { get; set; } = "";
        public IReadOnlyList<Guid>? RouteIds { get; set; }
        public DateTimeOffset? ReceivedAtUtc { get; set; }
    }
    private sealed record ContextualProfileLibrary(IReadOnlyList<DomainTranslationProfile> Domains,
        IReadOnlyList<ScriptTranslationProfile> Scripts);
    private sealed record PreflightProfileSnapshot(ContextualProfileLibrary Library,
        IReadOnlyList<ScriptPreparationTargetRow> Rows,
        IReadOnlyDictionary<Guid, ScriptPreparationEstimate> Estimates);
    private void UpdateSessionResourcesCollection(object? sender, NotifyCollectionChangedEventArgs args)
        => OnPropertyChanged(nameof(VisibleSessionResources));
    private void UpdateUpdatesCollection(object? sender, NotifyCollectionChangedEventArgs args)
        => OnPropertyChanged(nameof(HasMultipleUpdateCandidates));
    private void UpdateScriptRowsCollection(object? sender, NotifyCollectionChangedEventArgs args)
        => OnPropertyChanged(nameof(ScriptPreparationSummary));
    private void UpdateRoutesCollection(object? sender, NotifyCollectionChangedEventArgs change)
    {
        // Removed routes are unhooked from RouteChanged and added ones passed to ObserveRoute
        // before order, counts and LiveRoutes are refreshed.
        if (change.OldItems is not null)
            foreach (OutputRouteViewModel route in change.OldItems)
                route.PropertyChanged -= RouteChanged;
        if (change.NewItems is not null)
            foreach (OutputRouteViewModel route in change.NewItems)
                ObserveRoute(route);
        UpdateDisplayOrder();
        NotifyCounts();
        OnPropertyChanged(nameof(LiveRoutes));
    }
     private sealed class PreviewCancellationOwner : IDisposable
     {
         private readonly CancellationTokenSource source = new();
         private readonly Timer deadline;
         private readonly object gate = new();
         private Task cancellation = Task.CompletedTask;
         private bool requested;
         private bool sealedOwner;

         public PreviewCancellationOwner()
         {
             // One-shot deadline: fires once after 10 seconds, with an infinite period, and asks
             // for a stop as if a caller had.
             deadline = new Timer(_ => RequestStop(), null, TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
         }

         public CancellationToken Token => source.Token;

         public void RequestStop()
         {
             lock (gate)
             {
                 // Only the first request before sealing cancels; repeats and timer firings after
                 // sealing or disposal return early.
                 if (sealedOwner || requested) return;
                 requested = true;
                 cancellation = source.CancelAsync();
             }
         }

         public Task SealAndJoinAsync()
         {
             lock (gate)
             {
                 sealedOwner = true;
                 // Stops the deadline so the timer cannot request a stop after sealing; the
                 // returned task is the pending cancellation, or completed if none was requested.
                 deadline.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                 return cancellation;
             }
         }

         public void Dispose()
         {
             // Sealing under the lock before disposing means a racing timer callback sees
             // sealedOwner and never touches the disposed source.
             lock (gate)
             {
                 sealedOwner = true;
                 deadline.Dispose();
                 source.Dispose();
             }
         }
     }
    private sealed class RecordingActionOwner(
         CancellationTokenSource cancellation,
         Action finish)
         : IDisposable
     {
         public CancellationToken Token => cancellation.Token;
         public void Cancel() => cancellation.Cancel();
         /// <summary>
         /// Dispose only invokes finish; it does not dispose the token source.
         /// </summary>
         public void Dispose() => finish();
     }

    private sealed class RecordingIoOwner(Action finish) : IDisposable
     {
         private Action? completion = finish;

         public void Dispose()
             => Interlocked.Exchange(ref completion, null)?.Invoke();
     }
     private bool IsCurrentCloudLibrary(ref CloudLibraryLoad load)
        => !load.cancellation.IsCancellationRequested && load.generation == cloudLibraryGeneration && ReferenceEquals(cloudRecordingsCancellation, load.cancellation) &&
            IsCloudRecordingsOpen && IsRecordingsModalOpen && currentAuthentication?.UserId == load.sessionUserId;
    private SettingsLoadResult LoadStartupSettings() => settings.Load();
    private bool ShowsRecordingReviewOutputControl(AudioEndpoint device) => device.Id == rememberedRecordingReviewOutputEndpointId;
    /// <summary>
    /// Case-insensitive: a target equal to the correction source language, such as "EN" against
    /// "en", is not editable.
    /// </summary>
    private bool CanEditScript(string target) => !target.Equals(ScriptCorrectionSourceLanguage, StringComparison.OrdinalIgnoreCase);
    private bool CanCorrectParallelSource(string target) => !target.Equals(ScriptCorrectionSourceLanguage, StringComparison.OrdinalIgnoreCase);
    private bool IsCurrentStutterSelection(TranscriptTimelineSnapshot item)
    {
        Guid id = item.StreamId;
        Guid? selected = SelectedTranscriptStream?.StreamId;
        // False when no transcript stream is selected; otherwise true only for the matching stream
        // id.
        return selected.HasValue && id == selected.GetValueOrDefault();
    }
    private bool IsCurrentParallelSelection(TranscriptTimelineSnapshot item)
    {
        Guid id = item.StreamId;
        Guid? selected = SelectedTranscriptStream?.StreamId;
        return selected.HasValue && id == selected.GetValueOrDefault();
    }
}

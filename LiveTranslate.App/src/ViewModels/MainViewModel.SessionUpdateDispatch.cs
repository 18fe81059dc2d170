/*
 * Carries session updates from background producers onto the UI through dispatchSession and
 * applies them to the view model's observable state. Transcript, output-level and input-level
 * updates each have an interlocked queued flag, so at most one apply callback per kind is pending.
 * Each apply method clears its flag and queues itself again if more data arrived meanwhile. Apply
 * steps drop updates whose Generation is not sessionGeneration, which ApplySessionState moves
 * forward as state transitions arrive. In quick mode, response latency is measured per target
 * language under responseLatencyGate and shown as a rolling average label.
 */
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using NAudio.Wave;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Measures, per target language, the time from speechStartedAt to the first output that
    /// follows a silence gap, at most once per speech sequence. Example: speech starts at T and
    /// output arrives at T+1.2s after OutputResetSilence of quiet; 1.2s is within range, so it is
    /// recorded.
    /// </summary>
    private void ObserveResponseLatencyOutput(SessionOutputLevel update)
    {
        if (TranslationMode != "quick")
            return;
        // Older generations are dropped here; a newer one passes and makes EnsureLatencyGeneration
        // reset the state.
        if (update.Generation < Interlocked.Read(in sessionGeneration))
            return;
        // A zero timestamp means the producer did not stamp the update, so the current time is
        // used.
        long observedAt = update.MonotonicTimestamp != 0
            ? update.MonotonicTimestamp
            : Stopwatch.GetTimestamp();
        string? label = null;
        lock (responseLatencyGate)
        {
            EnsureLatencyGeneration(update.Generation);
            if (!responseLatencyByTarget.TryGetValue(
                update.TargetLanguage, out var target))
                responseLatencyByTarget.Add(update.TargetLanguage,
                    target = new ResponseLatencyState());
            // A gap is either the first output seen for this target or output after at least
            // OutputResetSilence of quiet. Continuous output therefore never counts as a new
            // response.
            bool gap = target.LastOutputAt == 0
                || Stopwatch.GetElapsedTime(target.LastOutputAt, observedAt)
                    >= OutputResetSilence;
            // Updated even when nothing is measured, so steady output keeps gap false for the next
            // update.
            target.LastOutputAt = observedAt;
            // Skips when no speech start is known, when this utterance was already measured for
            // this target, or when the output is not after a gap.
            if (speechStartedAt == 0 || target.MeasuredSpeechSequence == speechSequence
                || !gap)
                return;

            TimeSpan elapsed = Stopwatch.GetElapsedTime(speechStartedAt, observedAt);
            // Values below MinimumResponseLatency or above 30 seconds are treated as outliers and
            // not recorded.
            if (elapsed < MinimumResponseLatency || elapsed > TimeSpan.FromSeconds(30))
                return;
            target.MeasuredSpeechSequence = speechSequence;
            target.RecentMilliseconds.Enqueue(elapsed.TotalMilliseconds);
            // Keeps only the last five samples. Example: 1000, 1400 and 1200 ms average to 1200
            // ms, which becomes "1,2 giây".
            while (target.RecentMilliseconds.Count > 5)
                target.RecentMilliseconds.Dequeue();
            label = FormatResponseLatency(target.RecentMilliseconds.Average());
        }
        // The dispatch happens outside the lock, so UI work never holds responseLatencyGate.
        if (label is not null)
            dispatchSession(() => ApplyResponseLatency(
                update.Generation, update.TargetLanguage, label));
    }

    /// <summary>
    /// Called under responseLatencyGate. When the generation changes, all per-target samples and
    /// speech tracking are discarded so one run's values do not mix with the next.
    /// </summary>
    private void EnsureLatencyGeneration(long generation)
    {
        if (responseLatencyGeneration == generation)
            return;
        responseLatencyGeneration = generation;
        responseLatencyByTarget.Clear();
        speechStartedAt = lastVoiceAt = 0;
        speechSequence = 0;
        speechActive = false;
    }

    /// <summary>
    /// Formats seconds to one decimal and replaces '.' with ','. Example: 1234 ms gives "1.2", then
    /// "1,2 giây".
    /// </summary>
    private static string FormatResponseLatency(double milliseconds)
        => $"{milliseconds / 1000.0:0.0} giây".Replace('.', ',');

    private void ApplyResponseLatency(
        long generation,
        string targetLanguage,
        string label)
    {
        // Checked again because this runs later on the dispatcher, and the session may have
        // stopped or moved to another generation by then.
        if (!acceptsInputLevel || generation != sessionGeneration)
            return;
        // Updates are keyed by provider language code, so routes are matched through
        // ProviderLanguageCode. All enabled routes with the same language share one label.
        foreach (var route in Routes.Where(route =>
            route.Enabled && ProviderLanguageCode(route.Language) == targetLanguage))
            route.ResponseLatencyLabel = label;
    }

    /// <summary>
    /// Clears contextual and quick-mode latency state and shows the measuring placeholder on every
    /// route. Generation -1 makes the next EnsureLatencyGeneration call reset again for any real
    /// generation.
    /// </summary>
    private void ResetResponseLatencyLabels()
    {
        lock (contextualResponseLatencyGate)
            contextualResponseLatencyByRoute.Clear();
        contextualLatencyStatistics?.Reset();
        contextualBackendLatencyDiagnostics?.ResetBackendTranslationLatency();
        lock (responseLatencyGate)
        {
            responseLatencyGeneration = -1;
            responseLatencyByTarget.Clear();
            speechStartedAt = lastVoiceAt = 0;
            speechSequence = 0;
            speechActive = false;
        }
        foreach (var route in Routes)
            route.ResponseLatencyLabel = "Đang đo…";
    }


    private void QueueTranscripts()
    {
        // CompareExchange moves the flag from 0 to 1, so only the first caller in a burst
        // dispatches.
        if (Interlocked.CompareExchange(ref transcriptQueued, 1, 0) == 0)
            dispatchSession(ApplyTranscripts);
    }

    private void ApplyTranscripts()
    {
        // Marks a batch in progress; the finally block clears it even if an update throws.
        Interlocked.Exchange(ref applyingTranscriptBatch, 1);
        try
        {
            // Works on a snapshot ordered by receive time, then revision. TryRemove keeps an entry
            // from being applied twice, and entries from other generations are removed without
            // being applied.
            foreach (var item in pendingTranscripts.ToArray()
                .OrderBy(item => item.Value.ReceivedAtUtc)
                .ThenBy(item => item.Value.Revision))
                if (pendingTranscripts.TryRemove(item.Key, out var update)
                    && update.Generation == sessionGeneration)
                    ApplyTranscriptUpdate(update);
        }
        finally { Interlocked.Exchange(ref applyingTranscriptBatch, 0); }
        // The presentation is refreshed once per batch, not once per update.
        RefreshTranscriptPresentation(transcriptStore.Snapshot);
        // Producers that ran while the flag was set did not dispatch. The IsEmpty check below
        // queues another pass for whatever they added.
        Interlocked.Exchange(ref transcriptQueued, 0);
        if (!pendingTranscripts.IsEmpty)
            QueueTranscripts();
    }

    private void QueueOutputLevels()
    {
        if (Interlocked.CompareExchange(ref outputLevelQueued, 1, 0) == 0)
            dispatchSession(ApplyOutputLevels);
    }

    private void ApplyOutputLevels()
    {
        // Pending levels are keyed by target language, so each pass handles at most one entry per
        // target.
        foreach (string target in pendingOutputLevels.Keys)
        {
            if (!pendingOutputLevels.TryRemove(target, out var update)
                || !acceptsInputLevel || update.Generation != sessionGeneration)
                continue;
            // NaN and infinities become 0; other peaks are clamped to [0, 1].
            double peak = double.IsFinite(update.Peak)
                ? Math.Clamp(update.Peak, 0d, 1d)
                : 0d;
            // Only enabled routes for this language in an active status get a new envelope sample.
            foreach (var route in Routes.Where(r =>
                r.Enabled
                && ProviderLanguageCode(r.Language) == target
                && r.Status is "Connecting" or "Playing" or "Listening" or "Paused"))
                route.Envelope = AppendEnvelope(route.Envelope, peak);
        }
        // The flag is cleared before the emptiness check, so levels added during the pass get a
        // new dispatch.
        Interlocked.Exchange(ref outputLevelQueued, 0);
        if (!pendingOutputLevels.IsEmpty)
            QueueOutputLevels();
    }

    private void QueueInputLevel()
    {
        if (Interlocked.CompareExchange(ref inputLevelQueued, 1, 0) == 0)
            dispatchSession(ApplyInputLevel);
    }

    private void ApplyInputLevel()
    {
        // Takes the single pending slot and clears it atomically. An update written after this
        // point but before the flag resets is caught by the check at the end.
        var update = Interlocked.Exchange(ref pendingInputLevel, null);
        Interlocked.Exchange(ref inputLevelQueued, 0);
        if (acceptsInputLevel && update?.Generation == sessionGeneration)
        {
            // The meter is kept on a 0–100 scale; the envelope divides by 100 to store it as 0–1
            // again.
            MicrophoneLevel = double.IsFinite(update.Peak)
                ? Math.Clamp(update.Peak, 0d, 1d) * 100d
                : 0d;
            InputEnvelope = AppendEnvelope(InputEnvelope, MicrophoneLevel / 100d);
            SetSessionElapsed(update.Elapsed);
        }
        if (Volatile.Read(in pendingInputLevel) is not null)
            QueueInputLevel();
    }

    /// <summary>
    /// Returns a new array instead of changing the old one, so assigning it raises a property
    /// change. It holds at most 80 samples. Example: with 80 previous samples, copying starts at
    /// index 1, dropping the oldest; with 3, it copies all 3 and adds one.
    /// </summary>
    private static double[] AppendEnvelope(double[] previous, double peak)
    {
        int length = Math.Min(previous.Length + 1, 80);
        var next = new double[length];
        if (length > 1)
            Array.Copy(previous, previous.Length - length + 1, next, 0, length - 1);
        next[^1] = peak;
        return next;
    }

    private void SetSessionElapsed(TimeSpan elapsed)
    {
        // Hours come from TotalHours, so they do not wrap at 24 and negatives clamp to 0. Minutes
        // and seconds are components. Example: 25h 3m 4s gives "25:03:04".
        SessionElapsedLabel = $"{(long)Math.Max(0, elapsed.TotalHours):00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        // Raised by hand because SessionHeaderTimeLabel is built from SessionElapsedLabel.
        OnPropertyChanged(nameof(SessionHeaderTimeLabel));
    }

    /// <summary>
    /// Keeps only the last 8,000 characters. Example: a combined length of 8,005 starts at index 5.
    /// </summary>
    private static string AppendTranscript(string previous, string chunk)
    {
        string updated = previous + chunk;
        if (updated.Length <= 8_000)
            return updated;
        int start = updated.Length - 8_000;
        // start is at least 1 here, so start - 1 is a valid index. If the cut would begin on the
        // low half of a surrogate pair, it moves forward one so no orphan half is kept.
        if (char.IsLowSurrogate(updated[start]) && char.IsHighSurrogate(updated[start - 1]))
            start++;
        return updated[start..];
    }

    /// <summary>
    /// Any provider other than OpenAI maps to "gemini" in the StreamKey.
    /// </summary>
    private OutputRoute SessionRoute(OutputRouteViewModel route)
        => new(route.Id, route.Alias,
            new StreamKey(SelectedAiProvider == AiProvider.OpenAI ? "openai" : "gemini", "developer", ProviderModel, ProviderLanguageCode(route.Language), ""),
            route.EndpointId, route.Enabled, route.Volume, route.IsMuted);

    private void ApplySessionState(SessionUpdate update)
    {
        // Older generations are ignored. The same generation is let through, since one run reports
        // several state changes.
        if (update.Generation < sessionGeneration)
            return;
        // Saved before IsPaused is overwritten further down; it is needed to spot Connecting after
        // Paused.
        bool wasPaused = IsPaused;
        sessionGeneration = update.Generation;
        // Connecting starts a new run, so previews, latency, partial transcript assemblies and
        // queued transcript updates from the earlier run are cleared.
        if (update.State == SessionState.Connecting)
        {
            foreach (var route in Routes)
                route.ResetTranslationPreview(update.Generation);
            ClearAudioHealthPresentation();
            IsSessionMicrophoneMuted = false;
            ResetResponseLatencyLabels();
            lock (transcriptAssemblyGate)
                transcriptAssemblies.Clear();
            pendingTranscripts.Clear();
        }

        var transcriptSnapshot = transcriptStore.Snapshot;
        // Begins a transcript when running with none started or with one tracking another
        // generation. On resume, the existing start time is kept and provider metadata is not
        // captured again.
        if (update.State == SessionState.Running
            && (transcriptSnapshot.SessionId == Guid.Empty
                || transcriptSnapshot.ActiveGeneration != update.Generation))
        {
            bool resumedTranscript = resumeMarkerPending;
            if (!resumedTranscript)
                transcriptProviderMetadata = CurrentTranscriptProviderMetadata();
            if (!resumedTranscript)
                liveTranscriptMinimumGeneration = long.MinValue;
            transcriptStore.Begin(update.Generation,
                resumedTranscript
                    ? transcriptStore.Snapshot.StartedAtUtc ?? DateTimeOffset.UtcNow
                    : DateTimeOffset.UtcNow,
                resumedTranscript);
            if (!resumedTranscript)
                HasExportableTranscript = false;
            RefreshTranscriptPresentation(transcriptStore.Snapshot);
        }
        // SetState is skipped for Connecting when no transcript has begun yet.
        if (update.State != SessionState.Connecting
            || transcriptStore.Snapshot.SessionId != Guid.Empty)
            transcriptStore.SetState(update.State);
        // Connecting again after Paused marks a resume. The marker text is then appended once the
        // new run reaches Running.
        if (update.State == SessionState.Connecting && wasPaused)
            resumeMarkerPending = true;
        // Appends the resume marker as a final segment to the source and to each translation. Its
        // segment id includes the generation so each resume is distinct.
        if (update.State == SessionState.Running && resumeMarkerPending)
        {
            var committed = transcriptStore.Snapshot;
            // With no committed source stream, the marker goes onto the plain SourceTranscript
            // text instead.
            bool appendSource = committed.Source is null;
            if (committed.Source is { } source)
                transcriptStore.Apply(new SessionTranscriptEvent(update.Generation,
                    source.StreamId, "source", true,
                    "\n[Tiếp tục sau tạm dừng]\n", source.LanguageCode,
                    $"resume-{update.Generation}-source", 0,
                    TranscriptMutation.Append,
                    TranscriptSegmentState.Final));
            foreach (var route in committed.Translations)
                transcriptStore.Apply(new SessionTranscriptEvent(update.Generation,
                    route.StreamId, route.TargetLanguage, false,
                    "\n[Tiếp tục sau tạm dừng]\n", route.LanguageCode,
                    $"resume-{update.Generation}-{route.StreamId:N}", 0, TranscriptMutation.Append,
                    TranscriptSegmentState.Final, RouteIds: route.RouteIds));
            RefreshTranscriptPresentation(transcriptStore.Snapshot);
            if (appendSource)
                SourceTranscript = AppendTranscript(SourceTranscript, "\n[Tiếp tục sau tạm dừng]\n");
            resumeMarkerPending = false;
        }
        if (update.State is SessionState.Stopped or SessionState.Faulted)
        {
            resumeMarkerPending = false;
        }
        SetSessionElapsed(update.Elapsed);
        // Reconnecting counts as live only outside quick mode; in quick mode it is shown as
        // stopped.
        bool recognitionRecoveryState =
            TranslationMode != "quick" && update.State == SessionState.Reconnecting;
        bool outputRecoveryState = update.State == SessionState.PartiallyRunning
            && update.RecoveryInProgress;
        // Levels are accepted only in live states; otherwise the meters and route previews are
        // cleared.
        acceptsInputLevel = update.State is
            SessionState.Running or SessionState.PartiallyRunning
            || recognitionRecoveryState;
        if (!acceptsInputLevel)
        {
            MicrophoneLevel = 0;
            InputEnvelope = [];
            foreach (var route in Routes)
            {
                route.Envelope = [];
                route.ResetTranslationPreview(update.Generation);
            }
        }
        // IsRunning also covers the transition states, so the session UI stays up while
        // connecting, pausing or stopping.
        IsRunning = update.State is SessionState.Connecting or SessionState.Running or
            SessionState.PartiallyRunning or SessionState.Pausing or SessionState.Paused
            or SessionState.Stopping
            || recognitionRecoveryState;
        IsSessionConnecting = update.State == SessionState.Connecting;
        // Leaves the live page once nothing is running, unless an AI test is active.
        if (!IsRunning && !IsAiTestActive && CurrentPage == "Dịch trực tiếp")
            CurrentPage = "Cấu hình phiên";
        IsPaused = update.State == SessionState.Paused;
        if (update.State is SessionState.Paused or SessionState.Stopped)
            ClearAudioHealthPresentation();
        if (update.State == SessionState.Stopped)
            IsAudioDiagnosticsOpen = false;
        NotifyAudioHealthPresentation();
        PauseResumeCommand.NotifyCanExecuteChanged();
        ToggleSessionMicrophoneCommand.NotifyCanExecuteChanged();
        SessionStateLabel = update.State switch
        {
            SessionState.Connecting => "Đang kết nối",
            SessionState.Running => IsAiTestActive ? "Đang test thiết bị" : "Đang dịch",
            SessionState.PartiallyRunning => outputRecoveryState
                ? "Đang khôi phục bản dịch"
                : "Một phần đã dừng",
            SessionState.Stopping => "Đang dừng",
            SessionState.Reconnecting => recognitionRecoveryState
                ? "Đang phục hồi nhận dạng"
                : "Đã dừng",
            SessionState.Pausing => "Đang tạm dừng",
            SessionState.Paused => "Đã tạm dừng",
            SessionState.Faulted => "Phiên gặp lỗi",
            _ => "Đã dừng",
        };
        // Audio-input and cleanup failures carry messages used as they are; other messages go
        // through AiProviderLabels.Message.
        bool localizedStartFailure = update.State == SessionState.Faulted
            && update.FailureOrigin is SessionFailureOrigin.AudioInput
                or SessionFailureOrigin.Cleanup;
        string message = localizedStartFailure
            ? update.Message
            : AiProviderLabels.Message(update.Message);
        // A message that already names the provider does not get the provider prefix again.
        bool mentionsUnselectedProvider = message.Contains(
            AiProviderDisplayName, StringComparison.OrdinalIgnoreCase);
        if (update.State == SessionState.Faulted
            && update.FailureOrigin == SessionFailureOrigin.AudioInput)
            IsSessionMicrophoneDisconnected = true;
        string? presentationMessage;
        string failureTitle = localizedStartFailure
            ? update.FailureOrigin == SessionFailureOrigin.AudioInput
                ? AudioInputFailureTitle
                : "Chưa xác nhận đóng phiên"
            : AiProviderDisplayName + " gặp lỗi";
        // For a failed Chrome tab input, a closed-tab message replaces the generic one.
        if (update.State == SessionState.Faulted
            && update.FailureOrigin == SessionFailureOrigin.AudioInput
            && !IsAiTestActive)
        {
            var source = sessionInputReservation?.Selection.Source.Selection
                ?? SelectedAudioInputSource;
            presentationMessage = source is not null
                && source.Type == AudioInputSourceType.ChromeTab
                    ? chromeInput.ClosedTabMessage(source)
                    : null;
        }
        else presentationMessage = null;
        StatusMessage = presentationMessage ?? (update.State is SessionState.PartiallyRunning or SessionState.Faulted
            && !mentionsUnselectedProvider
            && !localizedStartFailure
                ? $"{AiProviderDisplayName}: {message}"
                : message);
        if (update.State is SessionState.PartiallyRunning or SessionState.Faulted
            && !outputRecoveryState)
        {
            // Skips the alert for AI-test faults, for startup failures already shown, and when the
            // same single-message alert is already open. This stops repeated updates from stacking
            // alerts.
            if (!(update.State == SessionState.Faulted
                && IsAiTestActive)
                && !(inputStartupFailurePresented
                    && update.FailureOrigin == SessionFailureOrigin.AudioInput)
                && !(inputStartupCleanupFailurePresented
                    && update.FailureOrigin == SessionFailureOrigin.Cleanup)
                && !(IsErrorAlertOpen
                && !IsInformationAlert
                && ErrorAlertTitle == failureTitle
                && ErrorAlertMessages.Count == 1
                && ErrorAlertMessages[0] == StatusMessage))
                ShowErrorAlert(failureTitle, [StatusMessage]);
        }
        // Marks the open alert as a Chrome source failure so RefreshChromeSourceFailureGuidance
        // can show tab guidance.
        if (update.State == SessionState.Faulted
            && update.FailureOrigin == SessionFailureOrigin.AudioInput
            && !inputStartupFailurePresented
            && PresentedSessionSourceType == AudioInputSourceType.ChromeTab
            && !IsAiTestActive
            && IsErrorAlertOpen
            && ErrorAlertTitle == failureTitle)
            IsChromeSourceFailureAlert = true;
        RefreshChromeSourceFailureGuidance();
        // A cleanup failure or a component needing restart means local teardown cannot be
        // confirmed.
        if (update.State == SessionState.Faulted && (update.FailureOrigin
            == SessionFailureOrigin.Cleanup
            || session.RequiresRestart || audioInputs.RequiresRestart))
        {
            localSessionCleanupUncertain = true;
            sessionCleanupUnconfirmed = true;
        }
        if (update.State == SessionState.Faulted && IsAiTestActive)
            HandleAiTestFaultAsync(update.FailureOrigin);
        // The paid backend session is ended with "error" only after a successful paid start and
        // outside a pause transition. The task is not awaited.
        if (update.State == SessionState.Faulted && !IsAiTestActive
            && paidSessionStartSucceeded
            && activeBackendSession?.Purpose == "paid"
            && !IsPauseTransition)
            _ = EndPaidBackendAsync("error");

        RecordingSessionChanged(update);

        // While paused, every enabled route shows "Paused".
        if (IsPaused)
            foreach (var route in Routes.Where(r => r.Enabled))
                route.Status = "Paused";
        // Once nothing is running, the pending resume request, open confirmations, swap target,
        // mute flag and active route statuses are all reset.
        if (!IsRunning)
            resumeRequest = null;
        if (!IsRunning)
        {
            IsPauseConfirmationOpen = false;
            IsStopConfirmationOpen = false;
            IsSwapConfirmationOpen = false;
            pendingSwapRoute = null;
        }
        if (!IsRunning)
            IsSessionMicrophoneMuted = false;
        if (!IsRunning)
            foreach (var route in Routes.Where(r =>
                r.Status is "Connecting" or "Playing" or "Listening" or "Paused" && r.Enabled))
                route.Status = "Stopped";
    }

    private bool CanConfirmStart() => IsPreflightReady;

    /// <summary>
    /// Domain mode loads only profiles at the requested quality and no scripts. Any other mode
    /// loads both quality tiers plus all scripts.
    /// </summary>
    private static ContextualProfileLibrary LoadContextualProfileLibrary(
        ITranslationWorkspaceRepository workspace,
        string uid,
        string mode,
        DomainTranslationQuality quality)
    {
        if (mode == "domain")
            return new ContextualProfileLibrary(
                [.. workspace.LoadDomainProfiles(uid, quality)],
                []);

        var scripts = workspace.LoadScripts(uid);
        return new ContextualProfileLibrary(
            [.. workspace.LoadDomainProfiles(uid, DomainTranslationQuality.Default),
             .. workspace.LoadDomainProfiles(uid, DomainTranslationQuality.HighAccuracy)],
            [.. scripts]);
    }
}

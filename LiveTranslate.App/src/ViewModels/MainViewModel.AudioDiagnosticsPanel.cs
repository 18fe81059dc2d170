/*
 * Drives the audio diagnostics panel of the main view model. Health updates from other threads are
 * merged into one pending slot, applied on the session dispatcher, and then announced to every
 * bound property. The file also opens, closes and resets the panel, builds a plain-text report
 * from the same bound collections and snapshot, copies that report to the clipboard, and prepares
 * a confirmation before an output route is reconnected. QueueAudioHealthUpdate and
 * ApplyPendingAudioHealth share the pendingAudioHealth slot and the audioHealthQueued flag, so
 * only those two methods should write them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;


namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Picks the panel title from the critical issues only. With no critical category it gives the
    /// generic text, with more than one distinct category it gives the multi-component text, and
    /// otherwise it gives a message for that one category.
    /// </summary>
    private string CriticalAudioHealthTitle(AudioHealthSnapshot health)
    {
        // Distinct counts categories, not issues. Two critical Input issues still produce the
        // single-category Input title rather than the multi-component one.
        var critical = health.Issues
            .Where(issue => issue.State == AudioHealthState.Critical)
            .Select(issue => issue.Category)
            .Distinct()
            .ToArray();
        if (critical.Length == 0)
        {
            return "Có vấn đề với âm thanh";
        }

        if (critical.Length > 1)
        {
            return "Nhiều thành phần âm thanh cần kiểm tra";
        }

        // The Input title names the source kind from the live selection, falling back to
        // PresentedSessionSourceType when health.Source is null.
        return critical[0] switch
        {
            AudioHealthCategory.Input => $"{SourceFailureKind(health.Source?.Selection.Type ?? PresentedSessionSourceType)} cần kiểm tra",
            AudioHealthCategory.Output => "Thiết bị phát cần kiểm tra",
            AudioHealthCategory.Transport => "Kết nối dịch cần kiểm tra",
            AudioHealthCategory.Echo => "Xử lý tiếng vọng cần kiểm tra",
            _ => "Có vấn đề với âm thanh"
        };
    }


    /// <summary>
    /// Merges updates without a lock. Only the newest update waits in pendingAudioHealth, and at
    /// most one dispatch to ApplyPendingAudioHealth is outstanding at a time.
    /// </summary>
    private void QueueAudioHealthUpdate(SessionAudioHealthUpdate update)
    {
        // Drops updates from an older session generation. The Interlocked read keeps the 64-bit
        // counter from tearing.
        if (update.Generation < Interlocked.Read(ref sessionGeneration))
        {
            return;
        }

        while (true)
        {
            var existing = Volatile.Read(ref pendingAudioHealth);
            // A higher generation always wins; within the same generation, the later
            // Health.Timestamp wins. Example: if generation 5 at timestamp 200 is pending,
            // generation 5 at 150 is discarded, while generation 6 at 10 replaces it. An equal
            // timestamp also replaces.
            if (existing is not null && (
                existing.Generation > update.Generation ||
                (existing.Generation == update.Generation && existing.Health.Timestamp > update.Health.Timestamp)))
            {
                return;
            }
            // If another thread changed the slot between the read and this swap, CompareExchange
            // fails and the loop compares again against the new value, so an older update never
            // overwrites a newer one.
            if (ReferenceEquals(
                Interlocked.CompareExchange(ref pendingAudioHealth, update, existing),
                existing))
            {
                break;
            }
        }
        // Only the caller that flips the flag from 0 to 1 schedules the dispatch. Later callers
        // just leave their update in the slot for that pending dispatch to pick up.
        if (Interlocked.CompareExchange(ref audioHealthQueued, 1, 0) == 0)
        {
            dispatchSession(ApplyPendingAudioHealth);
        }
    }

    /// <summary>
    /// Runs on the session dispatcher. It takes the pending update and clears the slot in one
    /// atomic step, so each update is applied at most once.
    /// </summary>
    private void ApplyPendingAudioHealth()
    {
        var update = Interlocked.Exchange(ref pendingAudioHealth, null);
        if (update is not null)
        {
            ApplyAudioHealthUpdate(update);
        }

        // The flag is cleared before the slot is checked again. An update stored after the take at
        // the start of this method, whose queue attempt still saw the flag set, would otherwise
        // never be applied. Re-queueing it passes the same object back through the ordering
        // checks, and it replaces itself.
        Interlocked.Exchange(ref audioHealthQueued, 0);
        var followup = Volatile.Read(ref pendingAudioHealth);
        if (followup is not null)
        {
            QueueAudioHealthUpdate(followup);
        }
    }

    /// <summary>
    /// Raises PropertyChanged for every computed health property the panel binds to. It then
    /// refreshes the layout and re-evaluates CanExecute on the start and recheck commands. Call it
    /// after any change to the snapshot or the row collections, or the bindings will show stale
    /// values.
    /// </summary>
    private void NotifyAudioHealthPresentation()
    {
        foreach (var name in new[] { nameof(IsQuickAudioHealthVisible), nameof(AudioHealthStateLabel), nameof(AudioHealthStateColor), nameof(AudioHealthStatusIcon), nameof(AudioHealthStatusTooltip), nameof(AudioHealthMicrophoneLabel), nameof(AudioHealthOutputLabel), nameof(HasAudioHealthWarnings), nameof(IsQuickAudioWarningVisible), nameof(AudioHealthWarningText), nameof(HasInternetConnectionWarning), nameof(AudioHealthWarningTitle), nameof(IsSourceMicrophonePulsing), nameof(LiveAudioHealthWarningTitle), nameof(LiveAudioHealthWarningText), nameof(AudioHealthTestReadiness), nameof(AudioHealthStartLabel), nameof(CanStartAfterAudioTest), nameof(CanRecheckAudioHealth), nameof(CanPlayAudioHealthTone), nameof(AudioHealthSummary), nameof(AudioInputStateLabel), nameof(AudioEchoStateLabel), nameof(AudioTransportStateLabel), nameof(AudioInputStateColor), nameof(AudioEchoStateColor), nameof(AudioTransportStateColor) })
        {
            OnPropertyChanged(name);
        }
        foreach (var name in new[] { nameof(AudioOverviewInputMetrics), nameof(AudioOverviewEchoMetrics), nameof(AudioOverviewTransportMetrics), nameof(AudioCaptureQualityMetrics), nameof(AudioQuickSend), nameof(AudioQuickOutput), nameof(AudioQuickDropped), nameof(AudioCurrentWarningsSummary), nameof(AudioFilteredEvents) })
        {
            OnPropertyChanged(name);
        }
        OnPropertyChanged(nameof(AudioInputBadgeBackground));
        OnPropertyChanged(nameof(AudioEchoBadgeBackground));
        OnPropertyChanged(nameof(AudioTransportBadgeBackground));
        OnPropertyChanged(nameof(AudioOutputBadgeBackground));
        OnPropertyChanged(nameof(AudioOutputStateColor));
        OnPropertyChanged(nameof(AudioInputTabColor));
        OnPropertyChanged(nameof(AudioOutputTabColor));
        NotifyAudioDiagnosticsLayout();
        StartAfterAudioTestCommand.NotifyCanExecuteChanged();
        RecheckAudioHealthCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns the panel to its no-data state. It stops the internet-warning hold timer and clears
    /// its hold, drops the snapshot, empties every row collection, and hides any recovery
    /// confirmation. It then notifies so the bound views go blank.
    /// </summary>
    private void ClearAudioHealthPresentation()
    {
        internetWarningHoldTimer?.Stop();
        internetWarningHeld = false;
        internetWarningHoldUntil = 0;
        audioHealthSnapshot = null;
        AudioHealthWarnings.Clear();
        AudioHealthRecommendations.Clear();
        AudioInputMetrics.Clear();
        AudioEchoMetrics.Clear();
        AudioHealthOutputs.Clear();
        AudioTransportMetrics.Clear();
        AudioAdvancedMetrics.Clear();
        AudioAdvancedGroups.Clear();
        AudioRecentEvents.Clear();
        IsAudioRecoveryConfirmationVisible = false;
        audioRecoveryRoute = null;
        NotifyAudioHealthPresentation();
    }

    [RelayCommand]
    private void OpenAudioDiagnostics()
    {
        // Opening is refused when the panel is already open, when none of quick mode, an active AI
        // test or a running session applies, or when any other modal or alert is showing.
        if (IsAudioDiagnosticsOpen) { return; }
        if (TranslationMode != "quick" && !IsAiTestActive && !IsRunning) { return; }
        if (IsExitConfirmationOpen || IsLogoutConfirmationOpen || IsHelpOpen
            || IsErrorAlertOpen || IsStartErrorAlertOpen
            || IsSettingsModalOpen || IsTranscriptModalOpen || IsRecordingsModalOpen) { return; }

        // With no snapshot yet, placeholder rows are filled in so the panel has something to show.
        // When PendingDiagnosticsWithoutAec is set, every AEC metric is marked as not applicable
        // instead of showing the two undetermined rows.
        if (audioHealthSnapshot is null)
        {
            ReplaceRows(AudioInputMetrics,
            [
                new("Mức âm thanh", "Chưa xác định", null),
                new("Clipping", "Chưa xác định", null)
            ]);
            ReplaceRows(AudioEchoMetrics, PendingDiagnosticsWithoutAec
                ? new[] { "AEC", "Tín hiệu tham chiếu", "Độ phủ tham chiếu", "Căn chỉnh tham chiếu", "Độ trễ hệ thống ước tính", "Độ trễ echo AEC ước tính", "Sai lệch tham chiếu", "Tiếng vọng còn lại", "Độ ổn định AEC" }.Select(name => new AudioHealthMetricRow(name, "Không áp dụng", null))
                : [new("AEC", "Chưa xác định", null), new("Tiếng vọng còn lại", "Chưa xác định", null)]);
            ReplaceRows(AudioTransportMetrics, [new("Kết nối", "Chưa có dữ liệu chẩn đoán", null)]);
            // Adds one placeholder output row per enabled route, keyed by route.Id, with a neutral
            // colour and undetermined measurements.
            ReplaceRows(AudioHealthOutputs, Routes.Where(route => route.Enabled).Select(route => new AudioHealthOutputRow(
                route.DeviceName,
                route.Language,
                "Chưa đo",
                "Chưa xác định",
                "Chưa xác định",
                "Chưa xác định",
                "Chưa xác định",
                route.Id,
                "Chưa xác định",
                "Chưa xác định",
                "Chưa xác định",
                "Chưa xác định",
                "Chưa xác định",
                "#576D8D",
                false,
                null)));
            NotifyAudioHealthPresentation();
        }
        // The advanced section is collapsed on every open, so it never reopens expanded from a
        // previous visit.
        IsAudioDiagnosticsAdvancedOpen = false;
        IsAudioDiagnosticsOpen = true;
    }


    [RelayCommand]
    private void CloseAudioDiagnostics()
    {
        // Closing also cancels a pending recovery confirmation and forgets its route, so reopening
        // cannot act on a stale choice.
        IsAudioDiagnosticsOpen = false;
        IsAudioRecoveryConfirmationVisible = false;
        audioRecoveryRoute = null;
    }

    [RelayCommand(CanExecute = nameof(CanRecheckAudioHealth))]
    private void RecheckAudioHealth()
    {
        // The status message changes only when the session accepts the reset. Otherwise the
        // previous status text stays.
        if (session.ResetAudioHealth())
        {
            AudioDiagnosticsActionStatus = "Đang đo lại trên phiên hiện tại; giữ nguyên âm thanh, kết nối và bộ đếm phiên.";
        }
    }

    /// <summary>
    /// Sorts an advanced metric name into a group by case-sensitive substring tests, and the first
    /// match wins. A name containing "Reference" lands in the AEC group even if it also says
    /// "buffer". A name with both "STT" and "gửi" lands in the STT group. Anything unmatched falls
    /// into the capture group.
    /// </summary>
    private static string AdvancedGroup(string name)
    {
        if (name.StartsWith("Chrome ·")) { return "Nguồn Chrome và bridge local"; }
        if (name.Contains("APM") || name.Contains("VAD") || name.Contains("Reference") || name.Contains("AEC")) { return "AEC và ước lượng native"; }
        if (name.Contains("WASAPI") || name.Contains("render") || name.Contains("Silence") || name.Contains("buffer") || name.Contains("đầu ra") || name.Contains("Output clock")) { return "Thiết bị và timing đầu ra"; }
        if (name.Contains("STT")) { return "Gửi âm thanh tới dịch vụ"; }
        if (name.Contains("gửi") || name.Contains("Gemini") || name.Contains("packet") || name.Contains("nhận")) { return "Gửi âm thanh và packet"; }
        return "Capture và xử lý";
    }
    /// <summary>
    /// Builds the copyable text report. It reads the same bound collections the panel shows, plus
    /// the snapshot, session, latency statistics and backend latency data. Sections that depend on
    /// contextual mode or on the provider are added only in those modes, and a missing snapshot
    /// yields empty fields rather than an error.
    /// </summary>
    internal string BuildAudioDiagnosticsText()
    {
        var text = new StringBuilder();
        void Section(string name, IEnumerable<AudioHealthMetricRow> rows)
        {
            text.AppendLine().AppendLine(name);
            foreach (var row in rows)
            {
                // Row names always go through ServerDiagnosticLabel. Values do too, except the
                // device row and the rows named in SourceDiagnosticMetricNames, which are kept
                // verbatim.
                var value = row.Name == "Thiết bị" || SourceDiagnosticMetricNames.Contains(row.Name) ? row.Value : ServerDiagnosticLabel(row.Value);
                text.AppendLine($"{ServerDiagnosticLabel(row.Name)}: {value}");
            }
        }
        text.AppendLine("GalrerelInterAI Audio Diagnostics V2");
        text.AppendLine($"Time: {DateTimeOffset.Now:O}");
        // With a null snapshot the session and timestamp fields come out empty, and the overall
        // state falls back to "Unknown".
        text.AppendLine($"App: {AppBuildIdentity.VersionLabel}; session: {audioHealthSnapshot?.Generation}; snapshot: {audioHealthSnapshot?.Health.Timestamp}");
        text.AppendLine($"Overall: {audioHealthSnapshot?.Health.State.ToString() ?? "Unknown"}");
        text.AppendLine(AudioHealthSummary);
        text.AppendLine($"Provider: {AiProviderDisplayName}; mode: {SelectedTranslationModel.Id}; backend session: {activeBackendSession?.SessionId ?? "unknown"}");
        if (SelectedAiProvider == AiProvider.OpenAI)
        {
            text.AppendLine(TranslationMode == "quick"
                ? $"Model: {AiProviderModelMapping.OpenAI.Quick}; endpoint: wss://api.openai.com/v1/realtime/translations"
                : $"Models: STT {AiProviderModelMapping.OpenAI.Transcription}; text {AiProviderModelMapping.OpenAI.Text}; speech {AiProviderModelMapping.OpenAI.Speech}; endpoints: wss://api.openai.com/v1/realtime, https://api.openai.com/v1/responses");
        }
        Section("Nguồn âm thanh", AudioInputMetrics);
        Section("AEC", AudioEchoMetrics);
        text.AppendLine().AppendLine("Outputs");
        text.AppendLine("Clock drift scope: estimated mean device/master clock rate offset in ppm; not measured playback instability or echo quality. Independent qualified output/reference faults determine warnings.");
        foreach (var row in AudioHealthOutputs)
        {
            text.AppendLine($"{row.Language} / {row.Device}: {row.Status}; queue {row.Queue}; P50/P95 {row.QueueWindow}; latency {row.Latency}; variation {row.LatencyVariation}; drift {row.Drift}; silence-fill {row.Underruns}; reconnect {row.Reconnects}; reference {row.Reference}; timing {row.TimingState}");
        }
        Section("Server Stream", AudioTransportMetrics);
        // One line per snapshot stream. Missing reconnect data prints "unknown" for each count,
        // and a null snapshot adds no lines.
        foreach (var stream in audioHealthSnapshot?.Streams ?? [])
        {
            text.AppendLine($"Provider reconnects / {stream.Provider ?? "unknown"} / {stream.Model ?? "unknown"} / {stream.TargetLanguage} / group {stream.GroupId}: attempts={stream.ProviderReconnects?.Attempts.ToString() ?? "unknown"}; established={stream.ProviderReconnects?.ConnectionsEstablished.ToString() ?? "unknown"}; failed={stream.ProviderReconnects?.ConnectionsFailed.ToString() ?? "unknown"}; scope=quick_graph_recovery_credential_and_handshake_not_sustained_recovery; initial connection excluded; new graph resets counts.");
        }
        // Contextual reconnects are reported only outside quick mode. An empty list prints an
        // explicit unknown line. When no transcription entry exists, STT reconnects are reported
        // as unknown even if other components were measured.
        if (TranslationMode != "quick")
        {
            var reconnects = session?.ContextualProviderReconnects ?? [];
            if (reconnects.Count == 0)
            {
                text.AppendLine("Contextual provider reconnects: unknown (no measured channel handshakes).");
            }
            foreach (var reconnect in reconnects)
            {
                // Transcription entries are labelled by source language because they share one
                // input, while the other components are labelled by target language.
                var scope = reconnect.Component == "transcription" ? $"source {reconnect.SourceLanguage ?? "unknown"} (shared input)" : reconnect.TargetLanguage;
                var reset = reconnect.Component == "transcription" ? "new transcription provider instance resets counts; explicit resume/retry handshakes included" : "closing the speech session resets counts";
                text.AppendLine($"Contextual provider reconnects / {reconnect.Provider} / {reconnect.Model} / {reconnect.Component} / {scope}: attempts={reconnect.Metrics.Attempts}; established={reconnect.Metrics.ConnectionsEstablished}; failed={reconnect.Metrics.ConnectionsFailed}; scope={reconnect.Scope}; initial connection excluded; {reset}.");
            }
            if (!reconnects.Any(item => item.Component == "transcription"))
            {
                text.AppendLine("Contextual STT reconnects: unknown (not measured).");
            }
        }
        text.AppendLine().AppendLine("Contextual latency: rolling 128 observations per metric/target/route; nearest-rank P50/P95; client monotonic stages, not acoustic latency. final_to_translation_first_text measures App final transcript to arrival of backend's first nonempty text-delta notification, including transport delay; translation_complete is a separate boundary. Speech-to-transcript includes utterance duration. Missing stages stay unknown.");
        // Quick mode skips the contextual latency distributions entirely. Missing statistics also
        // yield no lines, leaving only the explanatory header.
        foreach (var distribution in TranslationMode == "quick" ? [] : contextualLatencyStatistics?.Snapshot() ?? [])
        {
            text.AppendLine($"{distribution.Context?.SourceLanguage ?? "unknown"} → {distribution.TargetLanguage} / {distribution.Context?.Mode ?? "unknown"} / {distribution.Context?.Quality.ToString() ?? "unknown"} / {distribution.RouteId} / {distribution.Metric}: n={distribution.Observations}; P50={distribution.P50Ms:0.00} ms; P95={distribution.P95Ms:0.00} ms; MAX={distribution.MaximumMs:0.00} ms");
        }
        if (SelectedAiProvider == AiProvider.OpenAI && TranslationMode != "quick")
        {
            text.AppendLine().AppendLine("Backend first text: backend_request_to_first_nonempty_text_delta; rolling128 successful request observations, including retries/corrections; not App STT-final-to-first-token or acoustic latency.");
            // Backend first-text latency applies only to the OpenAI provider outside quick mode.
            // An empty result prints an explicit unknown line instead of nothing.
            var backendDistributions = contextualBackendLatencyDiagnostics?.SnapshotBackendTranslationLatency() ?? [];
            if (backendDistributions.Count == 0)
            {
                text.AppendLine("Backend first text timing: unknown (no validated streaming measurement).");
            }
            foreach (var measurement in backendDistributions)
            {
                var distribution = measurement.Distribution;
                text.AppendLine($"Backend session {measurement.SessionId} / {distribution.Context?.SourceLanguage ?? "unknown"} → {distribution.TargetLanguage} / {distribution.Context?.Mode ?? "unknown"} / {distribution.Context?.Quality.ToString() ?? "unknown"}: n={distribution.Observations}; P50={distribution.P50Ms:0.00} ms; P95={distribution.P95Ms:0.00} ms; MAX={distribution.MaximumMs:0.00} ms");
            }
        }
        text.AppendLine().AppendLine("Recent Events");
        foreach (var row in AudioRecentEvents)
        {
            text.AppendLine($"{row.Time} [{row.Category}/{row.Severity}] {row.Message}");
        }
        // Backend events follow the bound event rows. Technical details are labelled only when
        // present, and otherwise a null is interpolated as empty.
        foreach (var backendEvent in audioHealthSnapshot?.Health.RecentEvents ?? [])
        {
            text.AppendLine($"Event {backendEvent.Code}: QPC {backendEvent.Timestamp}; {backendEvent.Time:O}; {backendEvent.Severity}; {(backendEvent.TechnicalDetails is null ? null : ServerDiagnosticLabel(backendEvent.TechnicalDetails))}");
        }
        Section("Technical", AudioAdvancedMetrics);
        // Adds one block per contextual target queue, listing each playback route's byte and
        // duration backlog and its state.
        foreach (var queue in session?.ContextualQueueSnapshots ?? [])
        {
            text.AppendLine().AppendLine($"Contextual queue / {queue.TargetLanguage}");
            text.AppendLine($"Pending translation segments: {queue.PendingSegments}; approved TTS/cache delivery: {queue.PendingTtsSegments}");
            text.AppendLine($"Staged PCM bytes: {queue.StagedAudioBytes}; logical pending audio: {queue.PendingAudioDurationMs:0.0} ms; rejected segments: {queue.RejectedSegments}");
            foreach (var playback in queue.Playback ?? [])
            {
                text.AppendLine($"Route {playback.RouteId}: {playback.Bytes} bytes / {playback.DurationMs:0.0} ms; {playback.State}");
            }
        }
        text.AppendLine().AppendLine("Recommendations");
        foreach (var advice in AudioHealthRecommendations)
        {
            text.AppendLine($"{advice.Cause}: {ServerDiagnosticLabel(advice.Advice)}");
        }
        return text.ToString();
    }

    [RelayCommand]
    private async Task CopyAudioDiagnostics()
    {
        // Without a clipboard the command only reports that it is not ready.
        if (transcriptClipboard is null)
        {
            AudioDiagnosticsActionStatus = "Clipboard chưa sẵn sàng.";
            return;
        }
        try
        {
            await transcriptClipboard.SetTextAsync(BuildAudioDiagnosticsText());
            AudioDiagnosticsActionStatus = "Đã sao chép chẩn đoán; không kèm nội dung hội thoại hoặc thông tin đăng nhập.";
        }
        catch
        {
            AudioDiagnosticsActionStatus = "Chưa thể sao chép. Hãy thử lại.";
        }
    }
    [RelayCommand]
    private void RequestAudioOutputRecovery(AudioHealthOutputRow row)
    {
        // Prepares a confirmation only when the row allows recovery and a route with the same id
        // currently reports CanRetryRecovery. The route id is remembered while the confirmation is
        // visible, and closing the panel clears it.
        if (!row.CanRecover || !Routes.Any(route => route.Id == row.RouteId && route.CanRetryRecovery))
        {
            return;
        }
        audioRecoveryRoute = row.RouteId;
        IsAudioRecoveryConfirmationVisible = true;
        AudioDiagnosticsActionStatus = $"Thử kết nối lại {row.Device}? Nhóm bản dịch dùng loa này có thể kết nối lại; phần đang phát không được phát lại.";
    }
}

/*
 * Covers the steps between choosing a session and starting it, live context switching, an
 * emergency stop for system audio, and the transcript window. Script preparation starts in
 * BeginScriptPreparation, which sets approval flags and reruns CheckBeforeStartAsync. The cancel
 * commands stop in-flight work through the shared token sources sessionStartCancellation and
 * scriptPreparationCancellation. RefreshSelectedSessionProfiles checks the chosen domain profiles
 * or scripts against a freshly loaded library and rebuilds the resource collections.
 * StopForSystemExclusionLoss checks each audio health update against the current session
 * generation and input reservation before handing off to StopUnsafeSystemSourceAsync. The
 * transcript members read segments and streams and report results through StatusMessage, the
 * diagnostic log and error alerts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

/// <summary>Orchestrates the main interface without depending on concrete desktop views.</summary>
public sealed partial class MainViewModel :
    ViewModelBase
{
    [RelayCommand]
    private void CancelSessionPreparation()
    {
        // Cancelling the shared start token lets an in-flight start check see the cancellation.
        // The selections are then emptied, so the next preparation begins with no profiles or
        // scripts chosen.
        sessionStartCancellation?.Cancel();
        IsSessionPreparationOpen = false;
        sessionDomainProfiles = [];
        sessionScripts = [];
        ClearStartRequestBusy();
    }

    /// <summary>
    /// Rows are replaced wholesale, not merged. The header text is built from the first row only,
    /// using its script name and segment count.
    /// </summary>
    private void ApplyScriptPreparationRows(IReadOnlyList<ScriptPreparationTargetRow> rows)
    {
        ScriptPreparationTargets.Clear();
        foreach (ScriptPreparationTargetRow row in rows)
        {
            ScriptPreparationTargets.Add(row);
        }

        ScriptPreparationHeader = ScriptPreparationTargets.Count == 0 ?
            "Chưa có kịch bản cần chuẩn bị" :
            $"Kịch bản: {ScriptPreparationTargets[0].ScriptName} · {ScriptPreparationTargets[0].TotalSegments} đoạn";
        // Tri-state "select all" value built only from rows that can create audio. It is false
        // when there are no such rows or none is checked, true when all are checked, and null when
        // mixed. Example: three capable rows with two checked gives null.
        var audioTargets = ScriptPreparationTargets.Where(row => row.CanCreateAudio).ToArray();
        ScriptPreparationAudioAll = audioTargets.Length == 0
            ? false
            : audioTargets.All(row => row.CreateAudio)
                ? true
                : audioTargets.Any(row => row.CreateAudio)
                    ? null
                    : false;
        // Raised explicitly so bindings re-read the summary after the rows change.
        OnPropertyChanged(nameof(ScriptPreparationSummary));
    }

    [RelayCommand]
    private async Task EditPreparedScriptTranslation(ScriptPreparationTargetRow? row)
    {
        // Does nothing while preparation, script work or the translation editor is active, without
        // a workspace or signed-in user, when the dashboard is closed, or during a running
        // session.
        if (row is null || IsScriptPreparationBusy || IsScriptBusy || IsScriptTranslationsOpen ||
            translationWorkspace is null || currentAuthentication is null ||
            !IsScriptPreparationDashboardOpen || IsRunning) return;
        var workspace = translationWorkspace;
        var uid = currentAuthentication.UserId;
        // The view version and user are captured before awaiting. After the load,
        // IsScriptPreparationCurrent drops the result if the dashboard changed or the user switched
        // meanwhile.
        var version = scriptPreparationViewVersion;
        var scriptId = row.ScriptId;
        var target = row.TargetLanguage;
        IsScriptWorkspaceBusy = true;
        try
        {
            // The load runs on a pool thread, so the UI thread is not blocked by it.
            var profile = await Task.Run(() =>
                workspace.LoadScripts(uid).FirstOrDefault(item =>
                    item.Id == scriptId));
            if (!IsScriptPreparationCurrent(uid, version))
            {
                return;
            }

            // A null profile means no script with this Id was found in the library for this user.
            if (profile is null)
            {
                ShowErrorAlert("Không tìm thấy kịch bản", [
                    "Kịch bản này không còn trong thư viện. Hãy đóng màn chuẩn bị và chọn lại kịch bản."
                ]);
                return;
            }

            // Adds the row's target language to a copy of the profile so the editor can open on it
            // even if the stored script did not list it. Distinct keeps the first occurrence, so
            // ["en","FR"] plus "fr" stays ["en","FR"].
            profile = profile with
            {
                TargetLanguages = profile.TargetLanguages
                    .Append(target)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
            };

            // The dashboard remains the recovery point if navigation fails.
            // Only once the selected script is opened do we leave this modal.
            IsScriptWorkspaceBusy = false;
            OpenScriptTranslationsFor(profile, target, true);
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                "script.translation_editor_open_failed",
                exception: exception);
            // The alert is shown only if the dashboard version and user are unchanged. Otherwise
            // the failure is only logged.
            if (IsScriptPreparationCurrent(uid, version))
            {
                ShowErrorAlert("Không mở được bản dịch", [
                    "Hãy kiểm tra quyền đọc dữ liệu trên máy và thử lại."
                ]);
            }
        }
        finally
        {
            // Runs on every path, including the early returns and exceptions, so the workspace is
            // never left marked busy.
            IsScriptWorkspaceBusy = false;
        }
    }

    [RelayCommand]
    private async Task BeginScriptPreparation()
    {
        if (!CanBeginScriptPreparation)
        {
            return;
        }

        // The cancel flag is reset so that a cancel request from an earlier run cannot abort this
        // one. Approval marks that the user chose to prepare, and CheckBeforeStartAsync then
        // reruns the start checks.
        scriptPreparationCancelRequested = false;
        scriptPreparationApproved = true;
        IsScriptPreparationBusy = true;
        SetStartRequestBusy(false);
        await CheckBeforeStartAsync(true);
    }

    [RelayCommand]
    private void CancelScriptPreparationDashboard()
    {
        // While work is in flight, cancel only asks it to stop: it sets the flag and cancels both
        // tokens, and the dashboard stays open while the work unwinds. When idle, it closes the
        // dashboard and withdraws approval.
        if (IsScriptPreparationBusy || IsStartRequestBusy)
        {
            scriptPreparationCancelRequested = true;
            scriptPreparationCancellation?.Cancel();
            sessionStartCancellation?.Cancel();
        }
        else
        {
            IsScriptPreparationDashboardOpen = false;
            scriptPreparationApproved = false;
            ClearStartRequestBusy();
        }
    }

    private void HandleContextCandidate(ContextDetectionCandidate candidate)
    {
        // Ignored when the candidate is not in the live list, is already the active resource, or
        // no session is running.
        var option = LiveSessionResources.FirstOrDefault(item => item.Id == candidate.Id);
        if (option is null || (SelectedLiveResource?.Id == option.Id || !IsRunning))
        {
            return;
        }

        diagnosticLog.Write(
            DiagnosticLogLevel.Information,
            "session.context_candidate",
            new Dictionary<string, object?>
            {
                ["candidateId"] = option.Id,
                ["confidence"] = candidate.Confidence,
                ["activeId"] = SelectedLiveResource?.Id
            });
        // Auto-switch applies the candidate at once with no suggestion. Otherwise a suggestion
        // appears only when suggestions are enabled.
        if (SessionAutoSwitch)
        {
            SelectedLiveResource = option;
            return;
        }

        if (!SessionShowSuggestions)
        {
            return;
        }

        SuggestedLiveResource = option;
        // P0 formats the confidence as a whole percentage. For example, 0.873 shows as about 87
        // percent, with spacing set by the current culture.
        LiveContextSuggestionText = $"{option.Name} ({candidate.Confidence:P0})";
        LiveContextSuggestionDescription = TranslationMode == "script"
            ? $"Lời nói vừa nhận diện phù hợp với kịch bản {option.Name}."
            : $"Nội dung cuộc trò chuyện có dấu hiệu thuộc chủ đề {option.Name}.";
        IsLiveContextSuggestionVisible = true;
    }

    [RelayCommand]
    private void AcceptLiveContextSuggestion()
    {
        // Accepting with no stored suggestion only hides the banner.
        if (SuggestedLiveResource is not null)
        {
            SelectedLiveResource = SuggestedLiveResource;
        }

        IsLiveContextSuggestionVisible = false;
    }

    [RelayCommand]
    private void IgnoreLiveContextSuggestion()
    {
        diagnosticLog.Write(
            DiagnosticLogLevel.Information,
            "session.context_candidate_ignored",
            new Dictionary<string, object?> { ["candidateId"] = SuggestedLiveResource?.Id });
        IsLiveContextSuggestionVisible = false;
        // The suggestion is cleared after logging, so the log entry still records the ignored
        // candidate Id.
        SuggestedLiveResource = null;
    }

    /// <summary>
    /// Looks up each selected profile or script by Id in the given library. It throws
    /// InvalidOperationException if a selection was deleted, its source language no longer matches,
    /// or a script that is not live-only has no segments. Every throw comes before any field or
    /// collection is written, so a failure leaves the current selection and lists unchanged.
    /// </summary>
    private void RefreshSelectedSessionProfiles(
        ContextualProfileLibrary library)
    {
        // Converted to the provider's code form because stored profiles hold the source language
        // that way. The comparison ignores case.
        var sourceLanguage = ProviderLanguageCode(SourceLanguage);
        SessionResourceOption[] resources;
        if (TranslationMode == "domain")
        {
            var selectedProfiles = sessionDomainProfiles.Select(selected =>
                library.Domains.FirstOrDefault(item => item.Id == selected.Id)
                ?? throw new InvalidOperationException(
                    $"Hồ sơ Chuyên ngành \"{selected.Name}\" đã bị xóa hoặc không còn đọc được. Hãy chọn lại hồ sơ cho phiên dịch."))
                .ToArray();
            foreach (var profile in selectedProfiles)
            {
                if (!string.Equals(profile.SourceLanguage, sourceLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Ngôn ngữ nguồn của hồ sơ \"{profile.Name}\" đã thay đổi. Hãy chọn lại hồ sơ phù hợp với phiên dịch.");
                }
            }

            // Domain resources carry zero segments and position zero. Scripts carry their segment
            // count and a 1-based position, so the second script with 12 segments becomes (Id,
            // name, label, 12, 2).
            resources = selectedProfiles.Select(item =>
                new SessionResourceOption(item.Id, item.Name, item.Domain, 0, 0)).ToArray();
            sessionDomainProfiles = selectedProfiles;
        }
        else
        {
            var selectedScripts = sessionScripts.Select(selected =>
                library.Scripts.FirstOrDefault(item => item.Id == selected.Id)
                ?? throw new InvalidOperationException(
                    $"Kịch bản \"{selected.Name}\" đã bị xóa hoặc không còn đọc được. Hãy chọn lại kịch bản cho phiên dịch."))
                .ToArray();
            foreach (var script in selectedScripts)
            {
                if (!string.Equals(script.SourceLanguage, sourceLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Ngôn ngữ nguồn của kịch bản \"{script.Name}\" đã thay đổi. Hãy chọn lại kịch bản phù hợp với phiên dịch.");
                }

                if (script.Kind != "live-only" && script.Segments.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"Kịch bản \"{script.Name}\" không còn nội dung để đối chiếu hoặc chuẩn bị bản dịch.");
                }
            }

            // Any kind other than "fixed" or "live-only" falls into the outline/flexible label.
            resources = selectedScripts.Select((item, index) => new SessionResourceOption(
                item.Id, item.Name, item.Kind switch
                {
                    "fixed" => "Nguyên văn",
                    "live-only" => "Dịch trực tiếp",
                    _ => "Dàn ý / linh hoạt"
                }, item.Segments.Count, index + 1)).ToArray();
            sessionScripts = selectedScripts;
        }

        // An empty selection leaves every collection and the live selection exactly as they were.
        if (resources.Length == 0)
        {
            return;
        }

        var selectedId = SelectedSessionStartResource?.Id;
        var liveId = SelectedLiveResource?.Id;
        // The flag stays true for the whole rebuild and is reset in finally, so an exception
        // cannot leave it set.
        suppressLiveResourceSwitch = true;
        try
        {
            foreach (var resource in resources)
            {
                // Existing entries are replaced in place and keep their IsSelected state, and new
                // ones are appended. Entries no longer in the selection are not removed from
                // SessionResources.
                var existing = SessionResources.FirstOrDefault(item => item.Id == resource.Id);
                if (existing is not null)
                {
                    resource.IsSelected = existing.IsSelected;
                    SessionResources[SessionResources.IndexOf(existing)] = resource;
                }
                else
                {
                    SessionResources.Add(resource);
                }
            }

            // LiveSessionResources, unlike SessionResources, is rebuilt to hold exactly the
            // current selection.
            LiveSessionResources.Clear();
            foreach (var resource in resources)
            {
                LiveSessionResources.Add(resource);
            }

            // Both selections are restored by Id. If the previous live resource is gone,
            // SelectedLiveResource becomes null, and activeLiveResource follows it.
            SelectedSessionStartResource = SessionResources
                .FirstOrDefault(item => item.Id == selectedId);
            SelectedLiveResource = resources.FirstOrDefault(item =>
                item.Id == liveId);
            activeLiveResource = SelectedLiveResource;
        }
        finally
        {
            suppressLiveResourceSwitch = false;
        }
    }

    /// <summary>
    /// Exposes the pending system-exclusion stop so callers can await it. It is null until a stop
    /// has been started.
    /// </summary>
    internal Task? SystemExclusionStopCompletion => systemExclusionStopCompletion;

    internal void SetSystemExclusionAlertCaptureFixture(bool confirmed)
    {
        // Works only when the process was started with the exact "--capture-ui" argument;
        // otherwise it throws.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Synthetic capture only.");
        }

        ShowErrorAlert(
            SystemExclusionFailureTitle,
            [confirmed
                ? "Đã dừng nguồn âm thanh hệ thống vì không bảo đảm loại trừ âm thanh GalrerelInterAI. Hãy kiểm tra nguồn trước khi bắt đầu phiên mới."
                : SystemExclusionStoppingMessage]);
    }

    private void StopForSystemExclusionLoss(SessionAudioHealthUpdate update)
    {
        // Every condition must hold. The update must come from the current session generation and
        // a running session, and must not have been handled for this generation already. It must
        // report a mandatory device failure on a system loopback source that does not exclude its
        // own output. The reservation must match that source's selection and capture identity.
        // Finally, a critical self-output-not-excluded issue must be present. Updates from earlier
        // generations are therefore ignored.
        var unsafeInput = update.Generation == Interlocked.Read(ref sessionGeneration) &&
            IsRunning &&
            systemExclusionStopGeneration != update.Generation &&
            update.Health.HasMandatoryDeviceFailure &&
            update.Health.Source is {
                Selection.Type: AudioInputSourceType.SystemLoopback,
                Capabilities.SelfOutputExcluded: false
            } source &&
            sessionInputReservation is { } reservation &&
            reservation.Selection.Source is { } reservationSource &&
            reservationSource.Selection == source.Selection &&
            reservationSource.CaptureIdentity == source.CaptureIdentity &&
            update.Health.Issues.Any(issue =>
                issue.Cause == AudioHealthCause.SystemSelfOutputNotExcluded &&
                issue.State == AudioHealthState.Critical);
        if (!unsafeInput)
        {
            return;
        }

        // The generation is recorded before interrupting, so a repeat update for the same
        // generation is skipped even if the interrupt throws.
        systemExclusionStopGeneration = update.Generation;
        try
        {
            session.InterruptUnsafeSystemInput(sessionInputReservation);
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged. The interruption failure does not prevent
            // the stop below.
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "audio.system_exclusion_interrupt_failed",
                new Dictionary<string, object?>
                {
                    ["errorType"] = exception.GetType().Name
                });
        }

        // && binds tighter than ||, so the async stop is skipped during an unfinished application
        // shutdown or a pending account closure. The input has already been interrupted by this
        // point.
        if (applicationShutdownTask is not null && !applicationShutdownTask.IsCompleted ||
            HasPendingAccountClosure)
        {
            return;
        }

        // The task is stored for SystemExclusionStopCompletion rather than awaited, since this
        // handler is synchronous.
        systemExclusionStopCompletion = StopUnsafeSystemSourceAsync(update.Generation);
    }

    private async Task StopUnsafeSystemSourceAsync(long generation)
    {
        // The "stopping" alert is shown at once. It is replaced by the "stopped" message only once
        // the stop is confirmed below.
        ShowErrorAlert(SystemExclusionFailureTitle, [SystemExclusionStoppingMessage]);
        diagnosticLog.Write(
            DiagnosticLogLevel.Error,
            "audio.system_exclusion_stop_requested",
            new Dictionary<string, object?> { ["generation"] = generation });
        try
        {
            // Test sessions end through the AI test path, and all others through the normal stop.
            // Both pass "session_faulted" as the reason.
            if (IsAiTestActive || activeBackendSession?.Purpose == "test")
            {
                await EndAiTestInternalAsync("session_faulted");
            }
            else
            {
                await StopForReasonAsync("session_faulted");
            }

            // The stop is confirmed only if no new session has started, nothing is running, no
            // backend session remains, no cleanup is unconfirmed, and the audio inputs hold
            // neither a reservation nor a capture owner. Otherwise the "stopping" alert stays up.
            if (generation == Interlocked.Read(ref sessionGeneration) &&
                !IsRunning && activeBackendSession is null &&
                !HasUnconfirmedSessionCleanup &&
                !audioInputs.HasSelectionReservation &&
                !audioInputs.HasCaptureOwner)
            {
                StatusMessage = SystemExclusionStoppedMessage;
                ShowErrorAlert(
                    SystemExclusionFailureTitle,
                    [$"{StatusMessage} Hãy kiểm tra nguồn trước khi bắt đầu phiên mới."]);
            }
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "audio.system_exclusion_stop_failed",
                new Dictionary<string, object?> { ["generation"] = generation },
                exception);
            ShowErrorAlert(
                "Chưa đóng được nguồn hệ thống",
                ["Không còn bảo đảm loại trừ âm thanh GalrerelInterAI. Hãy dừng phiên; nếu chưa đóng được nguồn, thoát và mở lại ứng dụng."]);
        }
    }

    /// <summary>
    /// All three must hold: a destination exists, there is transcript content, and no export is in
    /// progress.
    /// </summary>
    private bool CanExportTranscript() =>
        transcriptExportDestination is not null &&
        HasExportableTranscript &&
        !IsTranscriptExportBusy;

    [RelayCommand(CanExecute = nameof(CanExportTranscript))]
    private Task ExportTranscriptText() =>
        ExportTranscriptAsync(TranscriptExportFormat.Text);

    [RelayCommand(CanExecute = nameof(CanExportTranscript))]
    private Task ExportTranscriptJson() =>
        ExportTranscriptAsync(TranscriptExportFormat.Json);

    private async Task ExportTranscriptAsync(TranscriptExportFormat format)
    {
        if (!CanExportTranscript())
        {
            return;
        }

        // The document is built before the busy flag is set, so it reflects the transcript as it
        // was when the command ran.
        var document = BuildTranscriptDocument();
        IsTranscriptExportBusy = true;
        try
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "transcript.export_started",
                new Dictionary<string, object?> { ["format"] = format.ToString() });
            // The destination was checked for null by CanExportTranscript just above. No
            // cancellation token is passed, and a false result is logged and reported as
            // cancelled.
            var saved = await transcriptExportDestination!.SaveAsync(
                document,
                format,
                CancellationToken.None);
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                saved ? "transcript.export_completed" : "transcript.export_cancelled",
                new Dictionary<string, object?> { ["format"] = format.ToString() });
            StatusMessage = saved
                ? "Đã xuất văn bản của phiên dịch hiện tại."
                : "Đã hủy xuất transcript; không lưu tệp.";
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "transcript.export_failed",
                new Dictionary<string, object?> { ["format"] = format.ToString() },
                exception);
            ShowErrorAlert(
                "Không lưu được transcript",
                ["Kiểm tra thư mục, quyền ghi và dung lượng đĩa. Phiên dịch vẫn giữ nguyên."]);
        }
        finally
        {
            // Cleared on every path so a failed or cancelled save does not leave exports blocked.
            IsTranscriptExportBusy = false;
        }
    }


    public ObservableCollection<TranscriptSegmentItem> TranscriptSourceSegments { get; }

    public ObservableCollection<TranscriptStreamItem> TranscriptStreams { get; }

    public ObservableCollection<TranscriptSegmentItem> LiveSourceSegments { get; }

    public ObservableCollection<TranscriptSegmentItem> LiveTargetSegments { get; }

    public bool HasLiveSourceSegments => LiveSourceSegments.Count > 0;

    public bool HasLiveTargetSegments => LiveTargetSegments.Count > 0;

    public bool IsContextualLiveTimelineVisible =>
        IsRunning && !IsAiTestActive && TranslationMode != "quick";

    public string LiveTargetLanguageLabel =>
        SelectedTranscriptStream?.DisplayName ?? "Bản dịch";

    public string LiveSourceHeading =>
        $"{(PresentedSessionIsMicrophone ? "Người nói" : "Âm thanh nguồn")} ({TranscriptSourceLanguage})";

    public string LiveTargetHeading =>
        $"Bản dịch{(SelectedTranscriptStream?.LanguageCode is { Length: > 0 } code ? $" ({code.ToUpperInvariant()})" : "")}";

    /// <summary>
    /// Precedence is disconnected, then paused, then muted, then active. The wording differs for a
    /// microphone and for other inputs.
    /// </summary>
    public string LiveSourceStatusLabel => IsSessionMicrophoneDisconnected
        ? SessionAudioInputDisconnectedLabel
        : IsPaused
        ? "Tạm dừng"
        : IsSessionMicrophoneMuted
            ? PresentedSessionIsMicrophone ? "Tắt mic" : "Đã tắt đầu vào"
            : PresentedSessionIsMicrophone ? "Đang nghe" : "Đang nhận âm thanh";

    public string LiveTargetStatusLabel => IsPaused ? "Tạm dừng" : "Đang dịch";

    public ObservableCollection<string> TranscriptSearchScopes { get; }

    public ObservableCollection<string> TranscriptExportScopes { get; }

    public bool HasTranscriptSource => TranscriptSourceSegments.Count > 0;

    public bool HasTranscriptTranslations => TranscriptStreams.Count > 0;

    /// <summary>
    /// More than four streams use a dropdown and one to four use tabs, so five streams give a
    /// dropdown. With zero streams, neither is used.
    /// </summary>
    public bool TranscriptUsesDropdown => TranscriptStreams.Count > 4;

    public bool TranscriptUsesTabs => TranscriptStreams.Count is > 0 and <= 4;

    /// <summary>
    /// An empty session Id in the snapshot means no session has been recorded yet.
    /// </summary>
    public string TranscriptEmptyMessage =>
        transcriptSnapshot.SessionId == Guid.Empty
            ? "Chưa có phiên dịch. Mở cửa sổ này không thu âm thanh hoặc kết nối AI."
            : "Chưa nhận được văn bản từ nhà cung cấp trong phiên này.";

    public string MicrophoneActionLabel =>
        PresentedSessionIsMicrophone
            ? IsSessionMicrophoneMuted ? "Bật mic" : "Tắt mic"
            : IsSessionMicrophoneMuted ? "Bật đầu vào" : "Tắt đầu vào";

    [RelayCommand]
    private void OpenTranscript(object? parameter)
    {
        // Opening is blocked while the audio diagnostics window is open.
        if (IsAudioDiagnosticsOpen)
        {
            return;
        }

        var alreadyOpen = IsTranscriptModalOpen;
        IsTranscriptModalOpen = true;
        // The presentation is rebuilt from the store snapshot on every open, not only the first.
        RefreshTranscriptPresentation(transcriptStore.Snapshot);
        if (parameter is OutputRouteViewModel route)
        {
            // Prefers the last stream tied to the route, then the last one with the same language
            // code, ignoring case. If neither matches, the ??= below falls back to the first
            // stream. A parameter that is not a route keeps the current selection.
            SelectedTranscriptStream = TranscriptStreams.LastOrDefault(stream =>
                IsRouteTranscriptStream(route, stream)) ??
                TranscriptStreams.LastOrDefault(stream =>
                    string.Equals(stream.LanguageCode, route.LanguageCode, StringComparison.OrdinalIgnoreCase));
        }
        SelectedTranscriptStream ??= TranscriptStreams.FirstOrDefault();
        // The focus event is raised only when the modal was already open, such as on a repeated
        // open request.
        if (alreadyOpen)
        {
            TranscriptFocusRequested?.Invoke();
        }
    }

    public event Action? TranscriptFocusRequested;

    [RelayCommand]
    private void CloseTranscript()
    {
        IsTranscriptModalOpen = false;
    }

    [RelayCommand]
    private async Task CopyTranscriptSource()
    {
        if (transcriptClipboard is null || TranscriptSourceSegments.Count == 0)
        {
            return;
        }

        // Segments are joined with the platform newline, one segment per line.
        var text = string.Join(Environment.NewLine, TranscriptSourceSegments.Select(segment => segment.Text));
        await CopyTranscriptText(text);
    }

    [RelayCommand]
    private async Task CopySelectedTranscript()
    {
        if (transcriptClipboard is null || SelectedTranscriptStream is null)
        {
            return;
        }

        var text = string.Join(Environment.NewLine, SelectedTranscriptStream.Segments.Select(segment => segment.Text));
        await CopyTranscriptText(text);
    }

    private async Task CopyTranscriptText(string text)
    {
        // Empty or whitespace-only text is skipped with no message.
        if (transcriptClipboard is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            await transcriptClipboard.SetTextAsync(text);
            diagnosticLog.Write(DiagnosticLogLevel.Information, "transcript.copy_completed");
            StatusMessage = "Đã sao chép văn bản vào clipboard.";
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "transcript.copy_failed", exception: exception);
            // A copy failure only raises an alert and does not touch the session.
            ShowErrorAlert("Không sao chép được văn bản", ["Phiên dịch vẫn tiếp tục."]);
        }
    }

    /// <summary>
    /// Muting is offered only while a session is running and not paused.
    /// </summary>
    private bool CanToggleSessionMicrophone() =>
        IsRunning && !IsPaused;

    [RelayCommand(CanExecute = nameof(CanToggleSessionMicrophone))]
    private void ToggleSessionMicrophone()
    {
        // Local state changes only if the session accepts the change. A false result leaves the
        // flag and status untouched, with no message.
        var muted = !IsSessionMicrophoneMuted;
        if (session.SetMicrophoneMuted(muted))
        {
            IsSessionMicrophoneMuted = muted;
            StatusMessage = muted
                ? "Microphone đã tắt; phiên và phần phát âm thanh vẫn mở."
                : "Microphone đã bật lại.";
        }
    }
}

/*
 * Supplies several MainViewModel features that share the view model's state and diagnostic log. A
 * screenshot fixture fills the transcript store with sample source and translation events, without
 * recording or network access, then shows the transcript. Correction options are rebuilt from
 * saved preferences and saved back. A cancellable wave-recovery command is gated by busy and
 * recording flags. Profile load failures become a single warning line. Workspace writes are
 * counted with completion tasks kept in a locked list, so callers can ask whether writes are
 * pending or await them all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using Microsoft.Win32;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Transcript-capture acceptance screenshot only: populate through the
    /// production store, presentation, theme and component path without recording,
    /// credentials or network access.
    /// </summary>
    internal void LoadTranscriptCaptureFixture(int translationCount, bool unavailable = false)
    {
        // The flag is raised for the whole batch of store calls, and the finally block lowers it
        // even if Begin or Apply throws.
        Interlocked.Exchange(ref applyingTranscriptBatch, 1);
        try
        {
            // The ledger id comes from the count, so three translations give ledger 903.
            var ledgerId = 900L + translationCount;
            var started = DateTimeOffset.Now.AddMinutes(-8);
            transcriptStore.Begin(ledgerId, started);
            transcriptProviderMetadata = CurrentTranscriptProviderMetadata();
            transcriptStore.SetState(SessionState.Connecting);

            // When unavailable, the store is begun and left Connecting with no segments, so the
            // empty-transcript state is what gets shown.
            if (!unavailable)
            {
                var sourceId = Guid.NewGuid();
                transcriptStore.Apply(new SessionTranscriptEvent(
                    ledgerId,
                    sourceId,
                    "source",
                    true,
                    "Chúng tôi sẽ bắt đầu cuộc họp sau vài phút nữa.",
                    "vi",
                    "source-1",
                    1,
                    TranscriptMutation.Replace,
                    TranscriptSegmentState.Final,
                    TimeSpan.FromSeconds(8)));
                // This reuses the first event's segment id with a new revision key and a
                // Provisional state, so a final sentence is followed by a still-changing one in
                // the same segment.
                transcriptStore.Apply(new SessionTranscriptEvent(
                    ledgerId,
                    sourceId,
                    "source",
                    true,
                    " Xin vui lòng ổn định chỗ ngồi.",
                    "vi",
                    "source-2",
                    1,
                    TranscriptMutation.Replace,
                    TranscriptSegmentState.Provisional,
                    TimeSpan.FromSeconds(23)));

                var languageFixture = new[] { "Tiếng Anh", "Tiếng Nhật", "Tiếng Hàn", "Tiếng Trung", "Tiếng Thái", "Tiếng Pháp", "Tiếng Việt", "Tiếng Anh", "Tiếng Nhật", "Tiếng Hàn", "Tiếng Trung", "Tiếng Thái" };
                for (var index = 0; index < translationCount; index++)
                {
                    var segmentId = Guid.NewGuid();
                    // Routes are cycled by index. Math.Max avoids a modulo by zero when Routes is
                    // empty, and in that case ElementAtOrDefault(0) returns null. With two routes,
                    // index 3 picks route 1.
                    var language = Routes.ElementAtOrDefault(index % Math.Max(1, Routes.Count));
                    // Without a route, the key falls back to a numbered placeholder such as lang-1
                    // for index 0.
                    var key = language is null ? $"lang-{index + 1}" : ProviderLanguageCode(language.Language);
                    // Without a route, the label cycles through the twelve fixed names, so index
                    // 13 uses entry 1.
                    var label = language?.Language ?? languageFixture[index % languageFixture.Length];
                    transcriptStore.Apply(new SessionTranscriptEvent(
                        ledgerId,
                        segmentId,
                        key,
                        false,
                        label + ": Nội dung bản dịch mô phỏng để kiểm tra bố cục, không phải kết quả cloud.",
                        key,
                        $"translation-{index}-1",
                        1,
                        TranscriptMutation.Replace,
                        TranscriptSegmentState.Final,
                        TimeSpan.FromSeconds(8),
                        RouteIds: language is null ? [] : [language.Id]));
                    // The provisional follow-up shares segmentId and key with the final event
                    // above, which mirrors the source pair.
                    transcriptStore.Apply(new SessionTranscriptEvent(
                        ledgerId,
                        segmentId,
                        key,
                        false,
                        " Đoạn mới đang được cập nhật.",
                        key,
                        $"translation-{index}-2",
                        1,
                        TranscriptMutation.Replace,
                        TranscriptSegmentState.Provisional,
                        TimeSpan.FromSeconds(23),
                        RouteIds: language is null ? [] : [language.Id]));
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref applyingTranscriptBatch, 0);
        }

        // The labels and refresh run after the batch flag is cleared. The presentation is
        // refreshed directly from the store snapshot.
        SessionStateLabel = unavailable ? "Dịch vụ chưa có văn bản" : "Mô phỏng giao diện";
        SessionElapsedLabel = "00:08:42";
        RefreshTranscriptPresentation(transcriptStore.Snapshot);
        OpenTranscriptCommand.Execute(null);
    }

    public ObservableCollection<TranslationCorrectionOption> DomainCorrectionOptions { get; }
    public ObservableCollection<TranslationCorrectionOption> ScriptCorrectionOptions { get; }

    private static ObservableCollection<TranslationCorrectionOption> CreateCorrectionOptions()
    {
        var options = new ObservableCollection<TranslationCorrectionOption>();
        // Null preferences mean the list holds only what TranslationCorrections.Resolve yields
        // when no preferences are saved.
        LoadCorrectionOptions(options, null);
        return options;
    }

    private static void LoadCorrectionOptions(
        ObservableCollection<TranslationCorrectionOption> options,
        IReadOnlyList<TranslationCorrectionPreference>? preferences)
    {
        // Clearing first makes a reload replace the options instead of appending duplicates.
        options.Clear();
        foreach (var resolved in TranslationCorrections.Resolve(preferences))
        {
            // An id not found in Defaults gets a synthesized definition. A missing title falls
            // back to the id, missing languages to vi and en, and a missing domain to the
            // wildcard.
            var definition = TranslationCorrections.Defaults.FirstOrDefault(d => d.Id == resolved.Id)
                ?? new TranslationCorrectionDefinition(
                    resolved.Id,
                    resolved.Title ?? resolved.Id,
                    "Hiệu chỉnh riêng · lưu trên máy khi lưu hồ sơ.",
                    resolved.Guidance ?? "",
                    resolved.SourceLanguage ?? "vi",
                    resolved.TargetLanguage ?? "en",
                    resolved.Domain ?? "*",
                    true);
            options.Add(new TranslationCorrectionOption(definition, resolved));
        }
    }

    private static IReadOnlyList<TranslationCorrectionPreference> SaveCorrectionOptions(
        ObservableCollection<TranslationCorrectionOption> options,
        IReadOnlyList<TranslationCorrectionPreference> previous)
    {
        // The options are projected into an array before the call, and the previous preferences
        // are handed to Save alongside them.
        return TranslationCorrections.Save(options.Select(o => o.ToPreference()).ToArray(), previous);
    }

    private bool CanRecoverWave()
    {
        // Recovery needs a recovery service and is refused while a session runs, recording work or
        // a recording operation is busy, or another recovery is in progress.
        return waveRecovery is not null && !IsRunning && !HasRecordingWork
            && !IsRecordingBusy && !IsWaveRecoveryBusy;
    }

    [RelayCommand(CanExecute = nameof(CanRecoverWave))]
    private Task RecoverWave()
    {
        // This check is repeated because the method can be invoked while CanExecute is stale.
        if (!CanRecoverWave())
        {
            return Task.CompletedTask;
        }
        // The running task is kept in waveRecoveryTask as well as returned to the command.
        return waveRecoveryTask = RecoverWaveCoreAsync();
    }

    private async Task RecoverWaveCoreAsync()
    {
        // The source is disposed when the method exits, after the finally block has already nulled
        // the field, so CancelWaveRecovery cannot reach a disposed source.
        using var cancellation = new CancellationTokenSource();
        waveRecoveryCancellation = cancellation;
        IsWaveRecoveryBusy = true;
        WaveRecoveryMessage = "Chọn tệp dang dở để tạo bản sao phục hồi. Tệp gốc được giữ nguyên.";
        try
        {
            diagnosticLog.Write(DiagnosticLogLevel.Information, "wave_recovery.started");
            // A null result means the file picker was dismissed, not a failure.
            var result = await waveRecovery!.RecoverAsync(cancellation.Token);
            diagnosticLog.Write(DiagnosticLogLevel.Information, result is null ? "wave_recovery.picker_cancelled" : "wave_recovery.completed", result is null ? null : new Dictionary<string, object?> { ["discardedTrailingBytes"] = result.DiscardedTrailingBytes });
            WaveRecoveryMessage = result is null
                ? "Đã hủy chọn tệp; không phục hồi."
                : $"Đã tạo bản sao: {result.RecoveredPath}. Phục hồi {result.PcmBytes:N0} byte PCM; bỏ {result.DiscardedTrailingBytes} byte cuối không đủ mẫu. Không khẳng định bản ghi đầy đủ.";
        }
        catch (OperationCanceledException error)
        {
            // This catch must come before the general one, or a cancellation would be reported as
            // an error alert.
            diagnosticLog.Write(DiagnosticLogLevel.Information, "wave_recovery.cancelled", null, error);
            WaveRecoveryMessage = "Đã hủy phục hồi. Tệp gốc được giữ nguyên.";
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "wave_recovery.failed", null, error);
            // On failure the inline message is cleared and the guidance is shown in an alert
            // instead.
            WaveRecoveryMessage = string.Empty;
            ShowErrorAlert("Không phục hồi được bản ghi", new[] { "Kiểm tra tệp .partial.wav hợp lệ, đã đóng, quyền ghi và dung lượng đĩa. Bản .recovered.wav cùng tên không được tồn tại." });
        }
        finally
        {
            waveRecoveryCancellation = null;
            IsWaveRecoveryBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsWaveRecoveryBusy))]
    private void CancelWaveRecovery()
    {
        // The null-conditional makes cancelling a no-op when no recovery is running.
        waveRecoveryCancellation?.Cancel();
    }
    public bool HasWorkspaceLoadWarning => WorkspaceLoadWarning.Length > 0;

    private void ReportWorkspaceLoadIssues()
    {
        // Clearing first means the early returns below leave no stale warning behind.
        WorkspaceLoadWarning = "";
        if (translationWorkspace is null || currentAuthentication is null)
        {
            return;
        }
        var issues = translationWorkspace.TakeLoadIssues(currentAuthentication.UserId);
        if (issues.Count == 0)
        {
            return;
        }
        foreach (var issue in issues)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "workspace.profile_load_failed", new Dictionary<string, object?>
            {
                ["path"] = issue.Path,
                ["reason"] = issue.Message
            });
        }
        // At most three file names are listed. With five issues, three names are shown followed by
        // a suffix counting the other two.
        var names = string.Join(", ", issues.Take(3).Select(issue => Path.GetFileName(issue.Path)));
        var remaining = issues.Count > 3 ? $" và {issues.Count - 3} file khác" : "";
        WorkspaceLoadWarning =
            $"Không đọc được {issues.Count} file hồ sơ: {names}{remaining}. " +
            "Các hồ sơ khác vẫn sử dụng được. File lỗi được giữ nguyên; xem chi tiết trong nhật ký chẩn đoán.";
    }

    private bool HasPendingWorkspaceWrites
    {
        // The count is read under the same gate that guards adds and removes.
        get { lock (workspaceWriteGate) { return workspaceWrites.Count > 0; } }
    }

    private Task WorkspaceWriteCompletion
    {
        // Task.WhenAll copies the list while the lock is held. With no writes pending, it returns
        // an already-completed task.
        get { lock (workspaceWriteGate) { return Task.WhenAll(workspaceWrites); } }
    }

    private IDisposable OwnWorkspaceWrite()
    {
        // Continuations run asynchronously, so awaiters of WorkspaceWriteCompletion do not resume
        // inline inside TrySetResult while the gate is held.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (workspaceWriteGate) { workspaceWrites.Add(completion.Task); }
        // Disposing the owner completes the write's task and removes it from the list in one
        // locked step. TrySetResult tolerates a repeat, and a second Remove finds nothing.
        return new WorkspaceWriteOwner(() =>
        {
            lock (workspaceWriteGate)
            {
                completion.TrySetResult();
                workspaceWrites.Remove(completion.Task);
            }
        });
    }
}

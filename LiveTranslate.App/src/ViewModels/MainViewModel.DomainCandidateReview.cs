/*
 * Part of the main view model covering several separate concerns. It fills UI properties with
 * fixed values for a named capture state. It keeps a rolling average of contextual response
 * latency per route. It has static predicates that pick pacing behaviour for Vietnamese-to-English
 * sessions by provider. It loads, saves and deletes the API key through an optional secret store
 * guarded by IsSecretStoreBusy. It reports diagnostic log health, and it drives the domain
 * candidate review table with its filters, counts and context viewer. Most derived properties are
 * computed on each read, so the Refresh helpers raise PropertyChanged for them after their inputs
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Maps one state string onto flags, labels and sample data. Account fields are set the same
    /// way for every state. Any unrecognised string leaves every state flag false, selects the
    /// configuration page and uses the not-started label.
    /// </summary>
    public void SetCommercialUiCaptureState(string state)
    {
        IsLoginVisible = state is "login" or "login-busy";
        IsLoginBusy = state == "login-busy";
        IsErrorAlertOpen = state == "error";
        // The list is cleared for every state, so leaving "error" does not keep old messages; the
        // title is only assigned in the error case.
        ErrorAlertMessages.Clear();
        if (state == "error")
        {
            ErrorAlertTitle = "Không thể hoàn tất thao tác";
            ErrorAlertMessages.Add("Hãy kiểm tra cấu hình và thử lại.");
        }
        AccountDisplayName = "Nguyễn Văn A";
        AccountUsername = "user@example.com";
        DeviceCode = "A1B2C3";
        SetAccountConnectionState("Đã kết nối", "#078A42");
        IsUsageDetailsOpen = state is "usage" or "usage-history";
        IsUsageHistorySelected = state == "usage-history";
        IsAiTestActive = state == "ai-active";
        IsAiTestCooldown = state == "ai-cooldown";
        IsAiTestResultOpen = state == "ai-cooldown";
        CurrentPage = state is "paid" or "ai-active" or "ai-cooldown" ? "Dịch trực tiếp" : "Cấu hình phiên";
        SessionStateLabel = state switch
        {
            "ai-active" => "Đang test thiết bị",
            "paid" => "Đang dịch",
            _ => "Chưa bắt đầu"
        };
        SessionElapsedLabel = state == "paid" ? "00:08:42" : "00:00:00";
        AiTestRemainingLabel = state == "ai-active" ? "05:00" : "";

        // History is reset before it may be refilled, so every state other than "usage-history"
        // shows an empty list on page 1 with no cursor.
        UsageHistory.Clear();
        UsageHistoryPageNumber = 1;
        UsageHistoryNextCursor = null;
        if (state == "usage-history")
        {
            var newestStarted = new DateTimeOffset(2026, 9, 18, 8, 30, 0, TimeSpan.FromHours(7));
            // Builds ten rows three hours apart going backwards. Indices 0, 3, 6 and 9 are "test"
            // and the rest are "paid". Each row lasts 35 + index minutes; for example, index 4
            // starts 12 hours before the newest row and ends 39 minutes later.
            for (var index = 0; index < 10; index++)
            {
                var started = newestStarted.AddHours(-index * 3);
                UsageHistory.Add(new UsageHistoryItemViewModel(new UsageSessionHistoryItem(
                    $"capture-{index + 1}",
                    index % 3 == 0 ? "test" : "paid",
                    "completed",
                    started,
                    started.AddMinutes(35 + index),
                    started.AddHours(10),
                    "vi-VN",
                    new[] { "en-US" },
                    1,
                    1,
                    "completed")));
            }
            UsageHistoryNextCursor = "capture-next-page";
            UsageHistoryMessage = "Phiên 1–10";
        }

        // Entitlement fields are only written for these states and for "expired"; any other state
        // keeps whatever values were set before. The expired branch does not touch the activation
        // and expiry labels, so earlier values remain.
        if (state is "usage" or "usage-history" or "paid")
        {
            EntitlementStatusLabel = "Đang hoạt động";
            EntitlementStatusColor = "#08A44A";
            EntitlementRemainingLabel = "06:37:15";
            EntitlementUsedLabel = "03:22:45";
            EntitlementProgress = 66;
            EntitlementProgressColor = "#168CFF";
            EntitlementActivatedAtLabel = "18/09/2026 08:30";
            EntitlementExpiresAtLabel = "18/09/2026 18:30";
        }
        else if (state == "expired")
        {
            EntitlementStatusLabel = "Đã hết hạn";
            EntitlementStatusColor = "#D92344";
            EntitlementRemainingLabel = "00:00:00";
            EntitlementUsedLabel = "10:00:00";
            EntitlementProgress = 0;
            EntitlementProgressColor = "#D92344";
        }
    }

    /// <summary>
    /// Quick mode describes per-utterance latency. Other modes describe final-to-buffer-read
    /// timing, which is the only sample ApplyContextualResponseLatency accepts.
    /// </summary>
    public string LiveResponseLatencyDescription =>
        TranslationMode == "quick"
            ? "Độ trễ phản hồi trung bình của tối đa 5 lượt nói gần nhất, từ lúc bắt đầu nói đến khi App nhận âm thanh dịch đầu tiên"
            : "Trung bình tối đa 5 câu gần nhất, từ lúc App chốt câu nguồn đến khi bộ đệm đầu ra bắt đầu được đọc để phát bản dịch. Không đo độ trễ âm học.";

    /// <summary>
    /// Folds one timing sample into a window keyed by route and target language, then sets that
    /// route's label to the mean of the window's newest five values and logs it.
    /// </summary>
    internal void ApplyContextualResponseLatency(
        long generation,
        ContextualLatencySample sample)
    {
        // Drops the sample in several cases: input levels not accepted, a generation from another
        // session, quick mode, a missing route id or timing, a NaN, infinite or negative time, or
        // an empty segment id, which would collide in the duplicate set.
        if (!acceptsInputLevel ||
            generation != sessionGeneration ||
            TranslationMode == "quick" ||
            sample.RouteId is not { } routeId ||
            sample.FinalToPlaybackReadMs is not { } elapsed ||
            !double.IsFinite(elapsed) ||
            elapsed < 0 ||
            sample.SegmentId == Guid.Empty)
        {
            return;
        }

        // The route must exist, be enabled, and have a provider language code that matches the
        // sample's target case-insensitively; otherwise no window is created for it.
        var route = Routes.FirstOrDefault(value =>
            value.Id == routeId &&
            value.Enabled &&
            string.Equals(ProviderLanguageCode(value.Language), sample.TargetLanguage, StringComparison.OrdinalIgnoreCase));
        if (route is null)
        {
            return;
        }

        double average;
        int sampleCount;
        // The gate serialises window updates. The label and log use the copied average and count
        // outside the lock.
        lock (contextualResponseLatencyGate)
        {
            // The language is lowercased, so "en-US" and "EN-us" share one window, matching the
            // case-insensitive route check above.
            var key = (routeId, sample.TargetLanguage.ToLowerInvariant());
            if (!contextualResponseLatencyByRoute.TryGetValue(
                key,
                out var window))
            {
                contextualResponseLatencyByRoute[key] = window =
                    new ContextualResponseLatencyWindow();
            }
            // HashSet.Add returns false for a segment id already seen, so a repeated report is
            // ignored and cannot weigh the average twice.
            if (!window.Seen.Add(sample.SegmentId))
            {
                return;
            }
            window.Identities.Enqueue(sample.SegmentId);
            // Duplicate memory is capped at 512 ids, and the oldest id leaves both the queue and
            // the set. A segment reported again after 512 newer ones would therefore be counted
            // again.
            while (window.Identities.Count > 512)
            {
                window.Seen.Remove(window.Identities.Dequeue());
            }
            window.Recent.Enqueue(elapsed);
            // Keeps only the five newest values. For example, after 100, 200, 300, 400 and 500,
            // adding 600 drops 100 and the average becomes 400.
            while (window.Recent.Count > 5)
            {
                window.Recent.Dequeue();
            }
            // The window cannot be empty here because a value was just enqueued, so Average does
            // not throw.
            average = window.Recent.Average();
            sampleCount = window.Recent.Count;
        }
        route.ResponseLatencyLabel = FormatResponseLatency(average);
        diagnosticLog.Write(
            DiagnosticLogLevel.Debug,
            "contextual.response_latency_displayed",
            new Dictionary<string, object?>
            {
                ["generation"] = generation,
                ["routeId"] = routeId,
                ["segmentId"] = sample.SegmentId,
                ["targetLanguage"] = sample.TargetLanguage,
                ["averageMs"] = average,
                ["sampleCount"] = sampleCount,
                ["label"] = route.ResponseLatencyLabel,
                ["timingScope"] = "authoritative_final_to_first_route_buffer_read_not_acoustic"
            });
    }

    /// <summary>
    /// True only for Google with a script, a source whose first subtag is "vi", and at least one
    /// target where every target's first subtag is "en". For example, "vi-VN" with ["en-US",
    /// "en-GB"] passes, while ["en-US", "fr-FR"] fails.
    /// </summary>
    internal static bool ShouldUseGoogleVietnameseEnglishScriptCatchup(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        bool hasScript)
    {
        // The targets are materialised once so Length and All do not enumerate the sequence twice;
        // the Length check matters because All is true for an empty array.
        var target = targets.ToArray();
        return provider == AiProvider.Google &&
               hasScript &&
               source.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) &&
               target.Length > 0 &&
               target.All(value => value.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same language test as the script catch-up check, but a HighAccuracy quality rating
    /// can take the place of a script.
    /// </summary>
    internal static bool ShouldUseGoogleVietnameseEnglishClausePauses(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        var target = targets.ToArray();
        // Document context here means either a script or a HighAccuracy domain-quality rating; a
        // null or lower rating without a script does not count.
        var hasDocumentContext = hasScript ||
                                 quality is DomainTranslationQuality.HighAccuracy;
        return provider == AiProvider.Google &&
               hasDocumentContext &&
               source.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) &&
               target.Length > 0 &&
               target.All(value => value.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both OpenAI predicates delegate to the same test with the same arguments, so they always
    /// return the same value.
    /// </summary>
    internal static bool ShouldUseOpenAiVietnameseEnglishShortPauses(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript) =>
        IsOpenAiVietnameseEnglishContextual(provider, source, targets, quality, hasScript);

    internal static bool ShouldUseOpenAiVietnameseEnglishActivePacing(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript) =>
        IsOpenAiVietnameseEnglishContextual(provider, source, targets, quality, hasScript);

    /// <summary>
    /// Same condition as the Google clause-pause check, applied to the OpenAI provider; a bare "vi"
    /// source passes because Split keeps the whole string as the first part.
    /// </summary>
    private static bool IsOpenAiVietnameseEnglishContextual(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        var target = targets.ToArray();
        var hasDocumentContext = hasScript ||
                                 quality is DomainTranslationQuality.HighAccuracy;
        return provider == AiProvider.OpenAI &&
               hasDocumentContext &&
               source.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) &&
               target.Length > 0 &&
               target.All(value => value.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase));
    }

    public bool SecretStoreAvailable => secretStore is not null;
    /// <summary>
    /// Unlike saving, this does not depend on a provider test running or on the key input.
    /// </summary>
    public bool CanChangeCredentialPreference => SecretStoreAvailable && !IsSecretStoreBusy && !IsRunning;
    /// <summary>
    /// Turning remembering off needs no key because that path deletes; turning it on needs a
    /// non-blank key to save.
    /// </summary>
    private bool CanSaveCredentialPreference() =>
        secretStore is not null &&
        !IsRunning &&
        !IsSecretStoreBusy &&
        !IsProviderTestRunning &&
        (!RememberApiKey || !string.IsNullOrWhiteSpace(ApiKeyInput));
    private bool CanDeleteStoredApiKey() =>
        secretStore is not null &&
        !IsRunning &&
        !IsSecretStoreBusy &&
        !IsProviderTestRunning;

    /// <summary>
    /// Runs at most once per view model because the attempted flag is set before awaiting, even
    /// when the read then fails.
    /// </summary>
    public async Task LoadStoredApiKeyAsync()
    {
        if (secretStore is null || IsSecretStoreBusy || IsRunning || storedCredentialLoadAttempted)
        {
            return;
        }

        storedCredentialLoadAttempted = true;
        IsSecretStoreBusy = true;
        // The revision is captured so edits made while the read is pending can be detected
        // afterwards.
        var revision = providerRevision;
        try
        {
            var token = await secretStore.ReadAsync();
            // The stored flag is updated even when the loaded value is then discarded below.
            HasStoredApiKey = token is not null;
            // Never overwrites a key the user typed, a provider change made during the read, or a
            // session that started meanwhile.
            if (revision != providerRevision || !string.IsNullOrWhiteSpace(ApiKeyInput) || IsRunning)
            {
                return;
            }

            if (token is null)
            {
                RememberApiKey = false;
                return;
            }

            ApiKeyInput = token;
            RememberApiKey = true;
            SecretStoreMessage = "Đã nạp key được Windows bảo vệ. Hãy kiểm tra kết nối trước khi bắt đầu; chưa gọi API hoặc thu âm.";
        }
        catch (Exception)
        {
            // The status line is cleared and the failure is shown only through the alert.
            SecretStoreMessage = "";
            ShowErrorAlert("Không đọc được key đã lưu", ["Hãy nhập lại hoặc xóa bản đã lưu. Ứng dụng không chuyển sang lưu trữ văn bản thường."]);
        }
        finally
        {
            // Releases the busy flag after success, early returns and failure alike.
            IsSecretStoreBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveCredentialPreference))]
    private async Task SaveCredentialPreference()
    {
        // The guard is repeated in the body, so a direct call honours the same conditions as the
        // command's CanExecute.
        if (!CanSaveCredentialPreference())
        {
            return;
        }

        IsSecretStoreBusy = true;
        // The checkbox, the trimmed key and the revision are snapshotted before awaiting, so later
        // edits do not change what is saved or deleted.
        var remember = RememberApiKey;
        var token = ApiKeyInput.Trim();
        var revision = providerRevision;
        try
        {
            if (remember)
            {
                await secretStore!.SaveAsync(token);
            }
            else
            {
                await secretStore!.DeleteAsync();
            }
            // The stored flag follows the snapshot, not the current checkbox.
            HasStoredApiKey = remember;
            // If the revision moved during the save, the message states that the saved key is the
            // one present at click time.
            SecretStoreMessage = remember
                ? revision == providerRevision
                    ? "Đã lưu key bằng DPAPI cho tài khoản Windows hiện tại. Không có key trong settings.json."
                    : "Đã lưu key tại thời điểm bấm Lưu; ô nhập hiện tại đã thay đổi."
                : "Chỉ giữ key trong bộ nhớ. Đã xóa bản lưu trên máy.";
        }
        catch (Exception ex)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "credential.preference_save_failed",
                exception: ex);
            SecretStoreMessage = "";
            ShowErrorAlert("Không lưu được lựa chọn", ["Hãy kiểm tra quyền truy cập. Ứng dụng không lưu key dưới dạng văn bản thường."]);
        }
        finally
        {
            IsSecretStoreBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteStoredApiKey))]
    private async Task DeleteStoredApiKey()
    {
        if (!CanDeleteStoredApiKey())
        {
            return;
        }
        IsSecretStoreBusy = true;
        try
        {
            // Only the stored copy and the remember flag are cleared; ApiKeyInput keeps its value
            // for the current session.
            await secretStore!.DeleteAsync();
            HasStoredApiKey = false;
            RememberApiKey = false;
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "credential.stored_key_deleted");
            SecretStoreMessage = "Đã xóa key đã lưu. Key trong ô nhập vẫn dùng cho phiên hiện tại cho đến khi bạn xóa khỏi phiên hoặc đóng ứng dụng.";
        }
        catch (Exception ex)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "credential.stored_key_delete_failed",
                exception: ex);
            SecretStoreMessage = "";
            ShowErrorAlert("Không xóa được key đã lưu", ["Hãy kiểm tra quyền truy cập thư mục ứng dụng."]);
        }
        finally
        {
            IsSecretStoreBusy = false;
        }
    }

    public bool HasDiagnosticLogProblem => diagnosticHealth.HasProblem;

    /// <summary>
    /// Checks causes in order: writer failure first, then dropped entries, otherwise the
    /// compression or cleanup message. The text is only meaningful while HasDiagnosticLogProblem is
    /// true.
    /// </summary>
    public string DiagnosticLogProblemMessage =>
        diagnosticHealth.WriterFailed
            ? "Không lưu được nhật ký chẩn đoán. Phiên dịch vẫn tiếp tục; hãy kiểm tra dung lượng trống, quyền ghi thư mục nhật ký và khởi động lại ứng dụng sau khi khắc phục."
            : diagnosticHealth.DroppedEntries > 0
                ? "Một số bản ghi chẩn đoán đã bị bỏ vì hàng đợi đầy. Phiên dịch vẫn tiếp tục; nhật ký có thể thiếu dữ liệu."
                : "Không thể nén hoặc dọn nhật ký cũ. Hãy kiểm tra dung lượng trống và quyền truy cập thư mục nhật ký.";

    /// <summary>
    /// Only logs implementing IDiagnosticLogHealth are observed. Every update goes through
    /// dispatch, and the current health is pushed through the same path at once so the initial
    /// state is shown.
    /// </summary>
    private void InitializeDiagnosticLogHealth(Action<Action> dispatch)
    {
        if (diagnosticLog is not IDiagnosticLogHealth health)
        {
            return;
        }

        Action<DiagnosticLogHealth> onHealthChanged = updated => dispatch(() => ApplyDiagnosticLogHealth(updated));
        health.HealthChanged += onHealthChanged;
        onHealthChanged(health.Health);
    }

    /// <summary>
    /// Both properties read diagnosticHealth, so they are re-raised together whenever it is
    /// replaced.
    /// </summary>
    private void ApplyDiagnosticLogHealth(DiagnosticLogHealth health)
    {
        diagnosticHealth = health;
        OnPropertyChanged(nameof(HasDiagnosticLogProblem));
        OnPropertyChanged(nameof(DiagnosticLogProblemMessage));
    }

    /// <summary>
    /// Throws unless the process was started with the exact argument "--capture-ui" (ordinal
    /// comparison).
    /// </summary>
    internal void SetDiagnosticLogCaptureFixture(DiagnosticLogHealth health)
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui", StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                "Log health fixtures require capture-ui mode.");
        }
        ApplyDiagnosticLogHealth(health);
    }

    public ObservableCollection<DomainCandidateReviewRow> DomainReviewRows { get; } = [];
    public IReadOnlyList<string> DomainReviewFilters { get; } = ["Tất cả", "Thuật ngữ", "Tên riêng", "Không dịch", "Ưu tiên nhận dạng"];
    /// <summary>
    /// The page count is appended only when it is known; otherwise the file name is shown alone.
    /// </summary>
    public string DomainAnalysisFileCaption =>
        DomainAnalysisPageCount is { } pageCount
            ? $"{DomainAnalysisFileName} · {pageCount} trang"
            : DomainAnalysisFileName;
    /// <summary>
    /// Recomputed on each read. Filtering uses SuggestedType unless the all filter is active. The
    /// trimmed search is matched case-insensitively against source, context preview and edit text
    /// joined by spaces.
    /// </summary>
    public IEnumerable<DomainCandidateReviewRow> VisibleDomainReviewRows =>
        DomainReviewRows.Where(row =>
            (DomainReviewFilter == "Tất cả" || row.SuggestedType == DomainReviewFilter) &&
            (string.IsNullOrWhiteSpace(DomainReviewSearch) ||
             $"{row.Source} {row.ContextPreview} {row.EditText}".Contains(DomainReviewSearch.Trim(), StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Re-evaluates the filter each time it is read.
    /// </summary>
    public bool IsDomainReviewFilterEmpty => !VisibleDomainReviewRows.Any();
    public bool IsDomainReviewTableVisible => HasDomainAnalysisCandidates && !IsDomainReviewCompact;
    public bool IsDomainReviewCardsVisible => HasDomainAnalysisCandidates && IsDomainReviewCompact;
    public int DomainReviewSelectedCount => DomainReviewRows.Count(row => row.IsSelected);
    public bool CanAddDomainReview => DomainReviewSelectedCount > 0 && !IsDomainAnalysisBusy;
    public string DomainReviewSelectedLabel => $"Đã chọn {DomainReviewSelectedCount} mục";
    public string DomainReviewAddLabel => $"Thêm {DomainReviewSelectedCount} mục vào bản nháp";
    public int DomainReviewAllCount => DomainReviewRows.Count;
    public int DomainReviewTermCount => CountReview("Thuật ngữ");
    public int DomainReviewNameCount => CountReview("Tên riêng");
    public int DomainReviewDoNotTranslateCount => CountReview("Không dịch");
    public int DomainReviewVocabularyCount => CountReview("Ưu tiên nhận dạng");
    public string DomainReviewAllFilterLabel => $"Tất cả ({DomainReviewAllCount})";
    public string DomainReviewTermFilterLabel => $"Thuật ngữ ({DomainReviewTermCount})";
    public string DomainReviewNameFilterLabel => $"Tên riêng ({DomainReviewNameCount})";
    public string DomainReviewDoNotTranslateFilterLabel => $"Không dịch ({DomainReviewDoNotTranslateCount})";
    public string DomainReviewVocabularyFilterLabel => $"Ưu tiên nhận dạng ({DomainReviewVocabularyCount})";
    public bool IsDomainReviewAllFilter => DomainReviewFilter == "Tất cả";
    public bool IsDomainReviewTermFilter => DomainReviewFilter == "Thuật ngữ";
    public bool IsDomainReviewNameFilter => DomainReviewFilter == "Tên riêng";
    public bool IsDomainReviewDoNotTranslateFilter => DomainReviewFilter == "Không dịch";
    public bool IsDomainReviewVocabularyFilter => DomainReviewFilter == "Ưu tiên nhận dạng";
    /// <summary>
    /// ElementAtOrDefault yields null for an index outside the samples, so a stale index gives no
    /// context instead of throwing.
    /// </summary>
    public TerminologyContextSample? DomainCurrentContext =>
        DomainContextRow?.Candidate.ContextSamples.ElementAtOrDefault(DomainContextIndex);
    /// <summary>
    /// One-based display: index 0 of three samples shows "1/3".
    /// </summary>
    public string DomainContextPosition =>
        DomainContextRow is null ? "" : $"{DomainContextIndex + 1}/{DomainContextRow.Candidate.ContextSamples.Count}";
    public string DomainCurrentContextLocation =>
        DomainCurrentContext?.PageNumber is { } pageNumber ? $"Trang {pageNumber}" : "Đoạn trong tài liệu";
    public bool CanShowPreviousDomainContext => DomainContextIndex > 0;
    /// <summary>
    /// With three samples, "next" is enabled at indices 0 and 1 only.
    /// </summary>
    public bool CanShowNextDomainContext =>
        DomainContextRow is not null && DomainContextIndex + 1 < DomainContextRow.Candidate.ContextSamples.Count;
    private int CountReview(string suggestedType) => DomainReviewRows.Count(row => row.SuggestedType == suggestedType);

    /// <summary>
    /// Both visibility flags combine the same two inputs, so they are raised as a pair.
    /// </summary>
    private void RefreshDomainReviewLayout()
    {
        OnPropertyChanged(nameof(IsDomainReviewTableVisible));
        OnPropertyChanged(nameof(IsDomainReviewCardsVisible));
    }

    /// <summary>
    /// Every property here reads DomainContextRow and DomainContextIndex, so they are refreshed as
    /// a group.
    /// </summary>
    private void RefreshDomainContext()
    {
        OnPropertyChanged(nameof(DomainCurrentContext));
        OnPropertyChanged(nameof(DomainContextPosition));
        OnPropertyChanged(nameof(DomainCurrentContextLocation));
        OnPropertyChanged(nameof(CanShowPreviousDomainContext));
        OnPropertyChanged(nameof(CanShowNextDomainContext));
    }
    /// <summary>
    /// Counts and filter labels cover all rows regardless of the active filter or search; only the
    /// visible rows and the empty flag depend on them.
    /// </summary>
    private void RefreshDomainReview()
    {
        OnPropertyChanged(nameof(VisibleDomainReviewRows));
        OnPropertyChanged(nameof(IsDomainReviewFilterEmpty));
        RefreshDomainReviewSelection();
        OnPropertyChanged(nameof(DomainReviewAllCount));
        OnPropertyChanged(nameof(DomainReviewTermCount));
        OnPropertyChanged(nameof(DomainReviewNameCount));
        OnPropertyChanged(nameof(DomainReviewDoNotTranslateCount));
        OnPropertyChanged(nameof(DomainReviewVocabularyCount));
        OnPropertyChanged(nameof(DomainReviewAllFilterLabel));
        OnPropertyChanged(nameof(DomainReviewTermFilterLabel));
        OnPropertyChanged(nameof(DomainReviewNameFilterLabel));
        OnPropertyChanged(nameof(DomainReviewDoNotTranslateFilterLabel));
        OnPropertyChanged(nameof(DomainReviewVocabularyFilterLabel));
    }
    private void RefreshDomainReviewSelection()
    {
        OnPropertyChanged(nameof(DomainReviewSelectedCount));
        OnPropertyChanged(nameof(CanAddDomainReview));
        OnPropertyChanged(nameof(DomainReviewSelectedLabel));
        OnPropertyChanged(nameof(DomainReviewAddLabel));
    }
    [RelayCommand]
    private void SetDomainReviewFilter(string filter)
    {
        // A null or unknown filter is ignored and the current filter stays.
        if (filter is not null && DomainReviewFilters.Contains(filter))
        {
            DomainReviewFilter = filter;
        }
    }
    private void PopulateDomainReview(IReadOnlyList<TerminologyCandidate> candidates)
    {
        // The old rows are unsubscribed before clearing, so replaced rows no longer trigger
        // refreshes on this view model.
        foreach (var row in DomainReviewRows) row.PropertyChanged -= DomainReviewRowChanged;
        DomainReviewRows.Clear();
        foreach (var candidate in candidates)
        {
            var row = new DomainCandidateReviewRow(candidate);
            // Status is computed before subscribing, so setting the initial status does not run
            // the change handler.
            UpdateDomainReviewStatus(row);
            row.PropertyChanged += DomainReviewRowChanged;
            DomainReviewRows.Add(row);
        }
        // Filter and search are reset for each new candidate list, then every derived count and
        // label is raised once.
        DomainReviewFilter = "Tất cả";
        DomainReviewSearch = "";
        RefreshDomainReview();
    }
    private void DomainReviewRowChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is not DomainCandidateReviewRow row) return;
        // A selection change only affects counts and labels, so it returns before the status and
        // search checks.
        if (args.PropertyName == nameof(DomainCandidateReviewRow.IsSelected))
        {
            RefreshDomainReviewSelection();
            return;
        }
        // Status depends on the destination, the edit text and the conflict action, so it is
        // recomputed only when one of these changes.
        if (args.PropertyName is nameof(DomainCandidateReviewRow.Destination) or nameof(DomainCandidateReviewRow.EditText) or nameof(DomainCandidateReviewRow.ConflictAction))
            UpdateDomainReviewStatus(row);
        // Edit text only affects visibility through the search, so visible rows are re-raised only
        // while a search is active.
        if (args.PropertyName == nameof(DomainCandidateReviewRow.EditText) && !string.IsNullOrWhiteSpace(DomainReviewSearch))
        {
            OnPropertyChanged(nameof(VisibleDomainReviewRows)); OnPropertyChanged(nameof(IsDomainReviewFilterEmpty));
        }
    }
    /// <summary>
    /// Clears the flags, then looks in the collection that matches the destination; an unknown
    /// destination leaves the row cleared. Terms match on source and DomainNewTargetLanguage.
    /// Vocabulary matches the trimmed edit text, not the source. Suppose an entry's Target is "giao
    /// diện": an edit of "Giao Diện" is present with no conflict, and a blank edit is also not a
    /// term conflict.
    /// </summary>
    private void UpdateDomainReviewStatus(DomainCandidateReviewRow row)
    {
        var source = row.Source;
        var trimmed = row.EditText.Trim();
        row.IsAlreadyPresent = false;
        row.IsConflict = false;
        row.Status = "";
        if (row.Destination == "Thuật ngữ")
        {
            var entry = DomainGlossaryEntries.FirstOrDefault(item =>
                item.Source.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                item.TargetLanguage.Equals(DomainNewTargetLanguage, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return;
            row.IsAlreadyPresent = true;
            row.IsConflict = trimmed.Length > 0 && !entry.Target.Equals(trimmed, StringComparison.OrdinalIgnoreCase);
            row.Status = row.IsConflict ? "Đã có bản dịch khác: " + entry.Target : "Đã có trong hồ sơ";
        }
        else if (row.Destination == "Tên riêng")
        {
            var entry = DomainProperNames.FirstOrDefault(item => item.Name.Equals(source, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return;
            row.IsAlreadyPresent = true;
            // Unlike terms, a blank edit text counts as a proper-name conflict whenever a standard
            // form exists.
            row.IsConflict = !entry.StandardForm.Equals(trimmed, StringComparison.OrdinalIgnoreCase);
            row.Status = row.IsConflict ? "Đã có cách viết khác: " + entry.StandardForm : "Đã có trong hồ sơ";
        }
        else if (row.Destination == "Không dịch")
        {
            row.IsAlreadyPresent = DomainDoNotTranslate.Contains(source, StringComparer.OrdinalIgnoreCase);
            if (row.IsAlreadyPresent) row.Status = "Đã có trong hồ sơ";
        }
        else if (row.Destination == "Ưu tiên nhận dạng")
        {
            row.IsAlreadyPresent = DomainVocabulary.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
            if (row.IsAlreadyPresent) row.Status = "Đã có trong hồ sơ";
        }
    }
    [RelayCommand]
    private void ShowDomainReviewContext(DomainCandidateReviewRow row)
    {
        // A null row or a row without context is ignored; each opened row starts at its first
        // sample.
        if (row is null || !row.HasContext) return;
        DomainContextRow = row;
        DomainContextIndex = 0;
        IsDomainContextOpen = true;
    }
    [RelayCommand]
    private void CloseDomainReviewContext() => IsDomainContextOpen = false;
}

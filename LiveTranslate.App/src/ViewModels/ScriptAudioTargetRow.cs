/*
 * View model for one target language's script audio row: it tracks translation coverage, how many
 * segments already have cached audio for the selected voice, and whether generation or
 * regeneration is requested. Changing the voice recomputes the cached count, either at once from
 * cacheLookup or the constructor's count, or in the background through StartCacheCheck when
 * asyncCacheLookup is set. Each background check captures a version number and a cancellation
 * token, and CancelCacheCheck advances both, so a stale result publishes nothing. Results are
 * applied through cacheDispatcher, or inline when it is null, and every change is announced
 * together through NotifyCacheState.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LiveTranslate.App.ViewModels;

public partial class ScriptAudioTargetRow : ObservableObject
{
    private CancellationTokenSource? cacheCheckCancellation;
    /// <summary>
    /// Bumped by every cancel; a check publishes only if the value it captured at start still
    /// matches.
    /// </summary>
    private long cacheCheckVersion;
    private readonly object cacheChecksGate = new();
    /// <summary>
    /// Guarded by cacheChecksGate because SettleCacheCheckAsync removes entries after
    /// ConfigureAwait(false), possibly on another thread.
    /// </summary>
    private readonly HashSet<Task> activeCacheChecks = [];
    private readonly int segmentCount;
    private readonly int translatedSegmentCount;
    private readonly string? voiceId;
    private readonly Func<string, int>? cacheLookup;
    private readonly Func<string, CancellationToken, Task<int>>? asyncCacheLookup;
    private readonly Action<Action>? cacheDispatcher;
    private readonly IReadOnlyList<ScriptVoiceOption>? voiceOptions;

    public IReadOnlyList<ScriptVoiceOption> VoiceOptions { get; }
    [ObservableProperty] private ScriptVoiceOption selectedVoice;
    public bool IsCheckingCache { get; private set; }
    public bool CacheCheckFailed { get; private set; }
    public Task CacheCheckTask { get; private set; } = Task.CompletedTask;

    public void StartCacheCheck()
    {
        // Cancelling first advances cacheCheckVersion, so the version captured below belongs to
        // this check alone; on early return IsCheckingCache stays false.
        CancelCacheCheck();
        if (asyncCacheLookup is null || !CanSelectVoice) return;
        cacheCheckCancellation = new CancellationTokenSource();
        var token = cacheCheckCancellation.Token;
        IsCheckingCache = true;
        CacheCheckFailed = false;
        NotifyCacheState();
        CacheCheckTask = CheckCacheAsync(SelectedVoice.Id, cacheCheckVersion, token);
        lock (cacheChecksGate) activeCacheChecks.Add(CacheCheckTask);
        // Deliberately not awaited: it only removes the task from activeCacheChecks once the task
        // finishes, whatever the outcome.
        SettleCacheCheckAsync(CacheCheckTask);
    }

    private async Task SettleCacheCheckAsync(Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch
        {
            // The owning transition observes escaped Task failures.
        }
        finally
        {
            lock (cacheChecksGate) activeCacheChecks.Remove(operation);
        }
    }

    public Task CancelAndDrainCacheChecksAsync()
    {
        CancelCacheCheck();
        // WhenAll takes a snapshot of the set under the lock; with no running checks it returns an
        // already completed task.
        lock (cacheChecksGate) return Task.WhenAll(activeCacheChecks);
    }

    public void CancelCacheCheck()
    {
        cacheCheckVersion++;
        cacheCheckCancellation?.Cancel();
        // Disposal follows Cancel so that tokens already handed to running checks observe
        // cancellation first.
        cacheCheckCancellation?.Dispose();
        cacheCheckCancellation = null;
        IsCheckingCache = false;
        NotifyCacheState();
    }

    private async Task CheckCacheAsync(string voice, long version, CancellationToken token)
    {
        int count = 0;
        var failed = false;
        try
        {
            count = await asyncCacheLookup!(voice, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A newer voice/settings version owns the row.
            return;
        }
        catch (Exception)
        {
            // A failed lookup leaves count at 0 and is later shown as CacheCheckFailed with the
            // retry label.
            failed = true;
        }
        if (token.IsCancellationRequested) return;
        // RunContinuationsAsynchronously keeps the awaiting code below from resuming inline inside
        // the dispatcher callback when TrySetResult runs.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        (cacheDispatcher ?? (action => action())).Invoke(() =>
        {
            // Re-checked on the dispatcher, because a cancel can land between the lookup finishing
            // and this callback running.
            if (version == cacheCheckVersion && !token.IsCancellationRequested)
            {
                cachedCount = count;
                IsCheckingCache = false;
                CacheCheckFailed = failed;
                NotifyCacheState();
            }
            completed.TrySetResult();
        });
        try
        {
            // WaitAsync(token) ends the wait on cancellation even if the dispatcher never runs the
            // callback.
            await completed.Task.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Settlement raced the newer cancellation; publish nothing.
        }
    }

    private void NotifyCacheState()
    {
        // One list covers every property that depends on the cache state, so the bindings refresh
        // together.
        foreach (var name in new[] { nameof(IsCheckingCache), nameof(CacheCheckFailed), nameof(CanRequest), nameof(StatusLabel), nameof(StatusBackground), nameof(StatusForeground), nameof(HasCachedAudio), nameof(ActionLabel), nameof(ActionIcon) })
            OnPropertyChanged(name);
    }

    public ScriptAudioTargetRow(
        string language,
        int segments,
        int translated,
        int cached,
        bool requested,
        bool regenerate = false,
        string? voiceId = null,
        Func<string, int>? cacheLookup = null,
        Func<string, CancellationToken, Task<int>>? asyncCacheLookup = null,
        Action<Action>? cacheDispatcher = null,
        IReadOnlyList<ScriptVoiceOption>? voiceOptions = null)
    {
        segmentCount = segments;
        translatedSegmentCount = translated;
        this.voiceId = voiceId;
        this.cacheLookup = cacheLookup;
        this.asyncCacheLookup = asyncCacheLookup;
        this.cacheDispatcher = cacheDispatcher;
        this.voiceOptions = voiceOptions;
        VoiceOptions = this.voiceOptions ?? ScriptVoiceCatalog.ForLanguage(language);
        // Falls back to an option built from voiceId, labelled with voiceId or, when it is null,
        // with the catalog default label.
        selectedVoice = (this.voiceOptions ?? ScriptVoiceCatalog.ForLanguage(language))
                .FirstOrDefault(option => option.Id == this.voiceId)
            ?? new ScriptVoiceOption(this.voiceId!, this.voiceId ?? ScriptVoiceCatalog.Default.Label);
        // Kept so that reselecting the constructor's voice in synchronous mode restores the
        // original count.
        initialCachedCount = cached;
        cachedCount = cached;
        Language = language;
        isRequested = requested;
        regenerateRequested = regenerate;
    }

    private readonly int initialCachedCount;
    private int cachedCount;
    private int CachedCount => cachedCount;

    public string Language { get; }
    public string LanguageDisplay => SupportedLanguageCatalog.ByCode(Language)?.DisplayName ?? Language;
    /// <summary>
    /// For example, "zh-Hant" becomes "ZH" and "en" becomes "EN".
    /// </summary>
    public string LanguageFlagCode => Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
        ? "ZH"
        : Language.ToUpperInvariant();
    public string SegmentCountLabel => $"{segmentCount} đoạn";
    public int SegmentCount => segmentCount;
    /// <summary>
    /// Requires at least one segment, so 0 of 0 still reads as not fully translated.
    /// </summary>
    public string TranslationStatusLabel => translatedSegmentCount == segmentCount && segmentCount > 0 ? "Đã dịch" : "Chưa đủ bản dịch";
    public string TranslationStatusBackground => translatedSegmentCount == segmentCount && segmentCount > 0 ? "#DDF6E9" : "#EDF2F7";
    public string TranslationStatusForeground => translatedSegmentCount == segmentCount && segmentCount > 0 ? "#087A45" : "#62718A";
    public string ActionIcon => HasCachedAudio ? "refresh" : "play";
    /// <summary>
    /// True only when explicit options were passed and the selected voice, not empty or "default",
    /// is missing from them, such as a saved voice no longer offered.
    /// </summary>
    private bool NeedsVoiceSelection =>
        voiceOptions is not null &&
        !string.IsNullOrEmpty(SelectedVoice.Id) &&
        SelectedVoice.Id != "default" &&
        !VoiceOptions.Any(option => option.Id == SelectedVoice.Id);
    /// <summary>
    /// The first matching case wins. For example, with 10 segments all translated and 4 cached, the
    /// result is "Đã tạo 4/10", while 0 cached gives "Chưa tạo".
    /// </summary>
    public string StatusLabel =>
        IsCheckingCache ? "Đang kiểm tra audio…" :
        CacheCheckFailed ? "Không kiểm tra được audio" :
        translatedSegmentCount < segmentCount ? $"Chưa có đủ bản dịch ({translatedSegmentCount}/{segmentCount})" :
        NeedsVoiceSelection && (CachedCount < segmentCount || RegenerateRequested) ? "Chọn lại giọng đọc để tạo audio" :
        CachedCount == segmentCount && segmentCount > 0 ? "Đã tạo" :
        CachedCount <= 0 ? "Chưa tạo" : $"Đã tạo {CachedCount}/{segmentCount}";
    public string StatusBackground => translatedSegmentCount < segmentCount ? "#ECEEF3" : CachedCount == segmentCount && segmentCount > 0 ? "#DDF6E9" : "#EDF2F7";
    public string StatusForeground => translatedSegmentCount < segmentCount ? "#62718A" : CachedCount == segmentCount && segmentCount > 0 ? "#087A45" : "#62718A";
    public bool CanSelectVoice => segmentCount > 0 && translatedSegmentCount == segmentCount;
    /// <summary>
    /// Generation is blocked while a cache check runs, because the cached count is not yet known.
    /// </summary>
    public bool CanRequest => CanSelectVoice && !IsCheckingCache;

    partial void OnSelectedVoiceChanged(ScriptVoiceOption value)
    {
        // In async mode the count is reset to 0 until StartCacheCheck publishes; otherwise the
        // sync lookup is used, then the constructor count, but only for the original voice.
        cachedCount = asyncCacheLookup is not null ? 0 : cacheLookup?.Invoke(value.Id) ??
            (value.Id == voiceId ? initialCachedCount : 0);
        // A new voice clears any pending regenerate choice and, when the row is fully translated,
        // marks it as requested.
        RegenerateRequested = false;
        if (CanSelectVoice) IsRequested = true;
        if (asyncCacheLookup is not null) StartCacheCheck();
        foreach (var name in new[] { nameof(StatusLabel), nameof(StatusBackground), nameof(StatusForeground), nameof(HasCachedAudio), nameof(ActionLabel), nameof(ActionIcon) })
            OnPropertyChanged(name);
    }
    public bool HasCachedAudio => CachedCount > 0;
    /// <summary>
    /// A failed check takes priority, so the button offers a recheck before any generate choice.
    /// </summary>
    public string ActionLabel => CacheCheckFailed ? "Kiểm tra lại" : RegenerateRequested ? "Đã chọn tạo lại" : !HasCachedAudio ? (IsRequested ? "Đã chọn tạo audio" : "Tạo audio") : "Tạo lại";
    /// <summary>
    /// The generated property setter also raises change notifications for ActionLabel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActionLabel))]
    private bool isRequested;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActionLabel), nameof(StatusLabel))]
    private bool regenerateRequested;
}

/*
 * Turns live transcript updates and stored snapshots into the view model's bindable transcript
 * state and export documents. Translation previews go straight to the matching output routes,
 * while every other update becomes an event in transcriptStore. RefreshTranscriptPresentation
 * rebuilds all transcript collections from a snapshot and saves that snapshot in
 * transcriptSnapshot, which RefreshLiveTimeline and RefreshSearchCount then read.
 * BuildTranscriptDocument reads transcriptStore.Snapshot directly and also reuses the selected
 * stream, the scope settings and the provider metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Routes an update either to route previews or to the store. A preview never reaches the
    /// store, so it leaves no trace in snapshots or exports.
    /// </summary>
    private void ApplyTranscriptUpdate(SessionTranscriptUpdate update)
    {
        // Explicit RouteIds win; when absent, the update targets every enabled route whose
        // language maps to the update's provider language code.
        IReadOnlyList<Guid> routeIds = update.RouteIds
                                       ?? Routes.Where(route => route.Enabled && ProviderLanguageCode(route.Language) == update.TargetLanguage)
                                                .Select(route => route.Id)
                                                .ToArray();
        if (update.IsTranslationPreview)
        {
            // Previews are dropped in "quick" mode, for source text, and outside the Running,
            // Reconnecting or Stopping states; the method still returns, so a dropped preview is
            // simply lost.
            if (TranslationMode != "quick" && !update.Transcript.IsSource &&
                session.State is SessionState.Running or SessionState.Reconnecting or SessionState.Stopping)
                foreach (OutputRouteViewModel route in Routes.Where(route => route.Enabled && routeIds.Contains(route.Id)))
                    route.ApplyTranslationPreview(update.Generation, update.Revision, update.Transcript.Text, update.SegmentId);
            return;
        }
        // A missing receive time is filled with the current UTC time, so every stored event
        // carries a timestamp.
        transcriptStore.Apply(new SessionTranscriptEvent(
            update.Generation,
            update.StreamId,
            update.TargetLanguage,
            update.Transcript.IsSource,
            update.Transcript.Text,
            update.Transcript.LanguageCode,
            update.SegmentId,
            update.Revision,
            update.Mutation,
            update.SegmentState,
            ReceivedAtUtc: update.ReceivedAtUtc ?? DateTimeOffset.UtcNow,
            RouteIds: routeIds,
            TextStartOffset: update.TextStartOffset,
            AudioHealth: update.AudioHealth,
            AudioHealthReceipts: update.AudioHealthReceipts,
            AudioHealthReceiptsLimited: update.AudioHealthReceiptsLimited));
    }
    /// <summary>
    /// Rebuilds the bindable collections from scratch on each call rather than patching them, so
    /// any item object from an earlier snapshot is discarded.
    /// </summary>
    private void RefreshTranscriptPresentation(SessionTranscriptSnapshot snapshot)
    {
        // Saved first because RefreshSearchCount and RefreshLiveTimeline below read this field,
        // not the parameter.
        transcriptSnapshot = snapshot;
        // Captured before TranscriptStreams is cleared so the same stream can be reselected after
        // the rebuild.
        Guid? selectedId = SelectedTranscriptStream?.StreamId;
        string query = TranscriptSearch.Trim();
        // Both flags are false for an empty or whitespace query, so no item highlights; the scope
        // decides which side may highlight.
        bool matchSource = query.Length > 0 && (TranscriptSearchScope == "Cả hai" || TranscriptSearchScope == "Văn bản gốc");
        bool matchTranslation = query.Length > 0 && (TranscriptSearchScope == "Cả hai" || TranscriptSearchScope == "Bản dịch đang chọn");
        TranscriptSourceSegments.Clear();
        // Source segments are left out only when the scope is the selected translation alone.
        if (TranscriptSearchScope != "Bản dịch đang chọn" && snapshot.Source is not null)
            foreach (TranscriptSegmentSnapshot segment in snapshot.Source.Segments)
                TranscriptSourceSegments.Add(new TranscriptSegmentItem(segment, CopyTranscriptText, query, matchSource));
        TranscriptStreams.Clear();
        foreach (TranscriptTimelineSnapshot timeline in snapshot.Translations)
        {
            // Routes linked by id come first; if a timeline names none that exist, routes are
            // matched by language code instead, for example a timeline with empty RouteIds still
            // lists every route mapped to its target code.
            OutputRouteViewModel[] routes = Routes.Where(route => timeline.RouteIds.Contains(route.Id)).ToArray();
            if (routes.Length == 0)
                routes = Routes.Where(route => ProviderLanguageCode(route.Language) == timeline.TargetLanguage).ToArray();
            // Falls back to the raw provider code when no TargetLanguages entry maps to it.
            string displayName = TargetLanguages.FirstOrDefault(language => ProviderLanguageCode(language) == timeline.TargetLanguage)
                                 ?? timeline.TargetLanguage;
            TranscriptStreamItem item = new()
            {
                StreamId = timeline.StreamId,
                TargetLanguage = timeline.TargetLanguage,
                LanguageCode = timeline.LanguageCode,
                DisplayName = displayName,
                DevicesLabel = routes.Length == 0 ? "Chưa có thiết bị phát" : $"Phát trên: {string.Join(", ", routes.Select(route => route.DeviceName).Distinct())}",
                SegmentCount = timeline.Segments.Count,
                RetentionLimited = timeline.RetentionLimited
            };
            // For a source-only scope the stream item is still added, just without segments, so
            // the stream list and selection survive.
            if (TranscriptSearchScope != "Văn bản gốc")
                foreach (TranscriptSegmentSnapshot segment in timeline.Segments)
                    item.Segments.Add(new TranscriptSegmentItem(segment, CopyTranscriptText, query, matchTranslation));
            TranscriptStreams.Add(item);
        }
        // Restores the previous selection by id, else picks the first stream, else null when there
        // are no streams.
        SelectedTranscriptStream = TranscriptStreams.FirstOrDefault(item => item.StreamId == selectedId) ?? TranscriptStreams.FirstOrDefault();
        string? sourceCode = snapshot.Source?.LanguageCode;
        // An empty or missing source code falls back to the configured SourceLanguage.
        TranscriptSourceLanguage = sourceCode is { Length: > 0 } ? sourceCode.ToUpperInvariant() : SourceLanguage;
        TranscriptSourceSegmentCount = snapshot.Source?.Segments.Count ?? 0;
        TranscriptStartedAtLabel = snapshot.StartedAtUtc is { } started
            ? started.ToLocalTime().ToString("HH:mm:ss, dd/MM/yyyy")
            : "Chưa bắt đầu";
        OnPropertyChanged(nameof(HasTranscriptSource));
        OnPropertyChanged(nameof(HasTranscriptTranslations));
        OnPropertyChanged(nameof(TranscriptUsesDropdown));
        OnPropertyChanged(nameof(TranscriptUsesTabs));
        OnPropertyChanged(nameof(TranscriptEmptyMessage));
        // Must follow the selection restore above, since both refreshes look up the selected
        // stream.
        RefreshSearchCount();
        RefreshLiveTimeline();
        // With no source timeline the lifted comparison is false, so only translation segments
        // decide.
        HasExportableTranscript = snapshot.Source?.Segments.Count > 0 ||
                                  snapshot.Translations.Any(item => item.Segments.Count > 0);
        // Shows the newest source segment from the live generation range that was not interrupted,
        // or an empty string.
        SourceTranscript = snapshot.Source?.Segments
                               .LastOrDefault(segment => segment.Generation >= liveTranscriptMinimumGeneration &&
                                                         segment.State is not TranscriptSegmentState.Interrupted)?.Text
                           ?? "";
        // For each route, candidate timelines share its language code and either list the route or
        // list no routes; each gives its newest eligible segment, and the highest generation, then
        // latest session timestamp, wins.
        foreach (OutputRouteViewModel route in Routes)
        {
            string target = ProviderLanguageCode(route.Language);
            route.Transcript = snapshot.Translations
                                  .Where(item => item.TargetLanguage == target &&
                                                 (item.RouteIds.Contains(route.Id) || item.RouteIds.Count == 0))
                                  .Select(item => item.Segments.LastOrDefault(segment => segment.Generation >= liveTranscriptMinimumGeneration &&
                                                                                         segment.State is not TranscriptSegmentState.Interrupted))
                                  .Where(segment => segment is not null)
                                  .OrderByDescending(segment => segment!.Generation)
                                  .ThenByDescending(segment => segment!.SessionTimestamp)
                                  .FirstOrDefault()?.Text ?? "";
        }
    }
    /// <summary>
    /// Shows the last four source segments and the last four of the selected translation, without
    /// search highlighting.
    /// </summary>
    private void RefreshLiveTimeline()
    {
        LiveSourceSegments.Clear();
        if (transcriptSnapshot.Source is not null)
            foreach (TranscriptSegmentSnapshot segment in transcriptSnapshot.Source.Segments.TakeLast(4))
                LiveSourceSegments.Add(new TranscriptSegmentItem(segment, CopyTranscriptText, "", false));
        LiveTargetSegments.Clear();
        // With no selected stream the lookup compares against null, finds nothing, and the target
        // list stays empty.
        TranscriptTimelineSnapshot? target = transcriptSnapshot.Translations
                                                               .FirstOrDefault(item => item.StreamId == SelectedTranscriptStream?.StreamId);
        if (target is not null)
            foreach (TranscriptSegmentSnapshot segment in target.Segments.TakeLast(4))
                LiveTargetSegments.Add(new TranscriptSegmentItem(segment, CopyTranscriptText, "", false));
        OnPropertyChanged(nameof(HasLiveSourceSegments));
        OnPropertyChanged(nameof(HasLiveTargetSegments));
        OnPropertyChanged(nameof(LiveTargetLanguageLabel));
    }
    /// <summary>
    /// Applies a given snapshot to the presentation without touching transcriptStore.
    /// </summary>
    internal void SetTranscriptPresentationForCapture(SessionTranscriptSnapshot snapshot) => RefreshTranscriptPresentation(snapshot);
    /// <summary>
    /// Counts hits in the source and/or the selected translation as the scope allows; an empty
    /// query gives zero.
    /// </summary>
    private void RefreshSearchCount()
    {
        string query = TranscriptSearch.Trim();
        if (query.Length == 0)
        {
            TranscriptSearchResultCount = 0;
            return;
        }
        int sourceMatches = TranscriptSearchScope is "Cả hai" or "Văn bản gốc"
            ? CountMatches(transcriptSnapshot.Source?.Segments.Select(item => item.Text), query) : 0;
        TranscriptTimelineSnapshot? selected = transcriptSnapshot.Translations
                                                                  .FirstOrDefault(item => item.StreamId == SelectedTranscriptStream?.StreamId);
        int translationMatches = TranscriptSearchScope is "Cả hai" or "Bản dịch đang chọn"
            ? CountMatches(selected?.Segments.Select(item => item.Text), query) : 0;
        TranscriptSearchResultCount = sourceMatches + translationMatches;
    }
    /// <summary>
    /// Counts non-overlapping, case-insensitive, culture-aware matches across all values; a null
    /// sequence counts as zero.
    /// </summary>
    private static int CountMatches(IEnumerable<string>? values, string query)
    {
        int total = 0;
        foreach (string value in values ?? [])
        {
            for (int index = 0;;)
            {
                // The result is relative to the sliced span, which is why the next step adds found
                // to index. Example: "aaaa" with "aa" matches at 0, moves to 2, matches again,
                // moves to 4, then the empty span finds nothing, giving 2.
                int found = CultureInfo.CurrentCulture.CompareInfo.IndexOf(value.AsSpan(index), query, CompareOptions.IgnoreCase, out int matchLength);
                if (found < 0)
                    break;
                total++;
                // Skipping past the whole match, whose length may differ from the query's, keeps
                // overlapping hits from being counted and guarantees the scan moves forward.
                index += found + Math.Max(matchLength, 1);
            }
        }
        return total;
    }
    /// <summary>
    /// Reports the provider and model labels for the current settings: OpenAI gives its quick
    /// model, or its three models joined by " / "; otherwise quick mode, script mode and the
    /// high-accuracy flag choose the label.
    /// </summary>
    private (string Provider, string Model) CurrentTranscriptProviderMetadata()
    {
        if (SelectedAiProvider == AiProvider.OpenAI)
            return ("openai", TranslationMode == "quick"
                ? AiProviderModelMapping.OpenAI.Quick
                : $"{AiProviderModelMapping.OpenAI.Transcription} / {AiProviderModelMapping.OpenAI.Text} / {AiProviderModelMapping.OpenAI.Speech}");
        return (TranslationMode == "quick" ? "gemini.developer" : "google", TranslationMode == "quick"
            ? "gemini-3.5-live-translate-preview" : TranslationMode == "script"
            ? "gemini-3.5-flash"
            : IsHighAccuracyDomain
                ? "general/translation-llm-adaptive"
            : "general/translation-llm");
    }
    /// <summary>
    /// Builds the export from the store's current snapshot, not from the cached presentation
    /// snapshot, filtered by TranscriptExportScope.
    /// </summary>
    private TranscriptExportDocument BuildTranscriptDocument()
    {
        SessionTranscriptSnapshot snapshot = transcriptStore.Snapshot;
        List<(TranscriptTimelineSnapshot Timeline, bool IsSource)> timelines = [];
        // "Tất cả" includes the source and all translations; the translation-only scope keeps just
        // the selected stream, and none if nothing is selected.
        if (TranscriptExportScope is "Tất cả" or "Văn bản gốc")
            if (snapshot.Source is not null)
                timelines.Add((snapshot.Source, true));
        if (TranscriptExportScope is "Tất cả" or "Bản dịch đang chọn")
            timelines.AddRange(
                (TranscriptExportScope == "Bản dịch đang chọn"
                    ? snapshot.Translations.Where(item => item.StreamId == SelectedTranscriptStream?.StreamId)
                    : snapshot.Translations)
                .Select(item => (item, false)));
        List<TranscriptExportEntry> entries = [];
        List<TranscriptExportSegment> segments = [];
        foreach ((TranscriptTimelineSnapshot timeline, bool sourceTimeline) in timelines)
        {
            TranscriptSegmentSnapshot[] timelineSegments = timeline.Segments.ToArray();
            if (timelineSegments.Length == 0)
                continue;
            // Segments are grouped by generation and stream, with a negative generation read as
            // the active one and an empty stream id read as the timeline's own. Example: with
            // ActiveGeneration 3, segments of generation -1 and 3 join one entry, their texts
            // concatenated with no separator.
            foreach (IGrouping<(long Generation, Guid StreamId), TranscriptSegmentSnapshot> segmentGroup in timelineSegments.GroupBy(
                         segment => (Generation: segment.Generation < 0 ? snapshot.ActiveGeneration : segment.Generation,
                             StreamId: segment.StreamId == Guid.Empty ? timeline.StreamId : segment.StreamId)))
                entries.Add(new TranscriptExportEntry(
                    segmentGroup.Key.Generation,
                    segmentGroup.Key.StreamId,
                    sourceTimeline ? "source" : timeline.TargetLanguage,
                    sourceTimeline,
                    timeline.LanguageCode,
                    string.Concat(segmentGroup.Select(segment => segment.Text))));
            // Also lists every segment individually, with revision, state, and whether its
            // timestamp came from the provider or the client session.
            segments.AddRange(timelineSegments.Select(segment => new TranscriptExportSegment(
                segment.StreamId == Guid.Empty ? timeline.StreamId : segment.StreamId,
                sourceTimeline ? "source" : timeline.TargetLanguage, sourceTimeline,
                timeline.LanguageCode, segment.Id, segment.Revision, segment.State.ToString(),
                segment.UsesProviderTimestamp ? "provider" : "client-session",
                segment.SessionTimestamp.TotalSeconds, segment.Text,
                segment.Generation < 0 ? snapshot.ActiveGeneration : segment.Generation)));
        }
        string warning = snapshot.RetentionLimited
            ? "Một phần nội dung cũ đã bị lược bỏ do giới hạn RAM."
            : "Nội dung của phiên hiện còn trong RAM.";
        (string Provider, string Model) metadata = transcriptProviderMetadata ?? CurrentTranscriptProviderMetadata();
        return new TranscriptExportDocument(
            2,
            DateTimeOffset.UtcNow,
            metadata.Provider,
            metadata.Model,
            warning,
            snapshot.RetentionLimited,
            entries.AsReadOnly(),
            snapshot.SessionId, TranscriptExportScope, segments.AsReadOnly());
    }
}

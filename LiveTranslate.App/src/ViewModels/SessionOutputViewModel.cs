/*
 * Tracks which translated segment each audio route has most recently played and trims translation
 * timelines so a presentation shows only what has been heard. It also defines small display
 * records for preflight issues, translation models and noise-gate modes. The cursor expects
 * Observe to be fed playback stages and Select to be called with the current snapshot. Both rebind
 * on every call, so they share one route table per session and generation.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace LiveTranslate.App.ViewModels;

public sealed record PreflightIssueViewModel(string Code, string Message);
internal sealed class PresentationPlaybackCursor {
    private readonly Dictionary<Guid, (string Cue, long Timestamp)> routes = new();
    private Guid sessionId;
    /// <summary>
    /// -1 makes the first Observe, whose session id is never empty, always rebind.
    /// </summary>
    private long generation = -1;
    private void Bind(SessionTranscriptSnapshot snapshot) {
        // A new session or generation drops all routes, so cues from older generations never trim
        // a newer timeline.
        if (sessionId == snapshot.SessionId && generation == snapshot.ActiveGeneration) return;
        routes.Clear(); sessionId = snapshot.SessionId; generation = snapshot.ActiveGeneration;
    }
    internal bool Observe(SessionTranscriptSnapshot snapshot, ContextualStageTimestamp stage) {
        if (snapshot.SessionId == Guid.Empty || stage.Generation != snapshot.ActiveGeneration || stage.Stage != "playback_read" || stage.RouteId is not { } routeId) return false;
        Bind(snapshot);
        // Duplicate or older timestamps for a route are ignored and report false, meaning nothing
        // changed.
        if (routes.TryGetValue(routeId, out var current) && stage.MonotonicTimestamp <= current.Timestamp) return false;
        // The "N" format (32 hex digits, no hyphens) is what segment ids are compared against in
        // Select.
        routes[routeId] = (stage.SegmentId.ToString("N"), stage.MonotonicTimestamp);
        return true;
    }
    internal SessionTranscriptSnapshot Select(SessionTranscriptSnapshot snapshot, Guid? routeId) {
        Bind(snapshot);
        return snapshot with { Translations = snapshot.Translations.Select(timeline => {
            // Example: active-generation segments a, b, c with cue b give index 1, keeping a and
            // b. A missing route, route or cue yields an empty list.
            string? cue = routeId is { } id && timeline.RouteIds.Contains(id) && routes.TryGetValue(id, out var observed) ? observed.Cue : null;
            var segments = timeline.Segments.Where(s => s.Generation == snapshot.ActiveGeneration).ToArray();
            var index = Array.FindIndex(segments, s => s.Id == cue);
            return timeline with { Segments = index < 0 ? [] : segments.Take(index + 1).ToArray() };
        }).ToArray() };
    }
}
public sealed record TranslationModelOption(string Id, string DisplayName) {
    public override string ToString() => DisplayName;
    /// <summary>
    /// Any unrecognised id falls to the default case.
    /// </summary>
    public string IconKind => Id switch { "domain" => "book", "domain-high-accuracy" => "target", "script" => "file", _ => "wave" };
    public string IconColor => Id switch { "domain" => "#00A99B", "domain-high-accuracy" => "#7354C8", "script" => "#D15469", _ => "#0785FF" };
    public string Description => Id switch {
        "domain" => "Ưu tiên thuật ngữ từ hồ sơ chuyên ngành.",
        "domain-high-accuracy" => "Kết hợp thuật ngữ, ngữ cảnh và câu dịch mẫu.",
        "script" => "Kết hợp kịch bản chuẩn bị với lời nói trực tiếp.",
        _ => "Dịch trực tiếp, phù hợp với hội thoại thông thường.",
    };
}
public sealed record NoiseGateModeOption(NoiseGateMode Id, string DisplayName, string Description) {
    public override string ToString() => DisplayName;
}

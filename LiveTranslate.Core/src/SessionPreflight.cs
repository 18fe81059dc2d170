/*
 * Pre-start checks for a translation session, each failure reported as a RouteIssue with a code
 * and a Vietnamese user message. CheckMode checks the chosen mode, provider and source against the
 * mode's capabilities. Check covers the source microphone, provider readiness, an active audio
 * test, an unsaved draft and output routes. CheckSource reuses Check for non-microphone sources.
 */
namespace LiveTranslate.Core;

public sealed record ProviderReadiness(bool ConnectionValidated, IReadOnlySet<string> SupportedTargets);
public sealed record PreflightResult(IReadOnlyList<RouteIssue> Issues, int EnabledOutputs, int UniqueTranslations)
{
    /// <summary>
    /// A session may start only when no check produced an issue.
    /// </summary>
    public bool CanStart => Issues.Count == 0;
}

public static class SessionPreflight
{
    public static IReadOnlyList<RouteIssue> CheckMode(string? mode, AiProvider provider, AudioInputSourceType? sourceType)
    {
        List<RouteIssue> issues = new();
        var modeCapabilities = TranslationModeCapabilities.ForMode(mode);
        if (modeCapabilities is null)
            issues.Add(new RouteIssue(null, "ModeUnsupported", "Chế độ dịch đã chọn không được hỗ trợ. Hãy chọn lại trong Cài đặt."));
        // When the mode is unknown, the provider is checked only for being a defined enum value,
        // so an unknown mode does not also cause a capability mismatch.
        if (!Enum.IsDefined(provider) || modeCapabilities is not null && !modeCapabilities.SupportsProvider(provider))
            issues.Add(new RouteIssue(null, "ProviderUnsupported", "Nhà cung cấp AI đã chọn không được hỗ trợ. Hãy chọn lại trong Cài đặt."));
        // A null source type skips this check entirely.
        if (sourceType is { } selectedSourceType && (!Enum.IsDefined(selectedSourceType) || modeCapabilities is not null && !modeCapabilities.SupportsSource(selectedSourceType)))
            issues.Add(new RouteIssue(null, "SourceModeUnsupported", "Nguồn âm thanh đã chọn không được chế độ dịch này hỗ trợ."));
        return issues;
    }

    public static PreflightResult CheckSource(
        AudioInputSourceDescriptor source,
        IReadOnlyList<AudioEndpoint> endpoints,
        IReadOnlyList<OutputRoute> routes,
        ProviderReadiness? provider,
        bool localTestActive,
        bool hasUnappliedDraft)
    {
        source.Validate();
        var result = Check(null, endpoints, routes, provider, localTestActive, hasUnappliedDraft);
        // Check always adds SourceUnconfigured here because it got a null endpoint id, so that
        // issue is dropped and source readiness is judged from the descriptor instead.
        var issues = result.Issues.Where(issue => issue.Code != "SourceUnconfigured").ToList();
        // Inserted at index 0 so a missing source is listed first.
        if (!source.Capabilities.CanStart(source.Selection.Type))
            issues.Insert(0, new RouteIssue(null, "SourceMissing", source.Capabilities.UnavailableReason ?? "Nguồn âm thanh chưa sẵn sàng."));
        return result with { Issues = issues };
    }

    public static PreflightResult Check(
        string? sourceEndpointId,
        IReadOnlyList<AudioEndpoint> endpoints,
        IReadOnlyList<OutputRoute> routes,
        ProviderReadiness? provider,
        bool localTestActive,
        bool hasUnappliedDraft)
    {
        var issues = new List<RouteIssue>();
        if (string.IsNullOrWhiteSpace(sourceEndpointId))
            issues.Add(new RouteIssue(null, "SourceUnconfigured", "Chưa chọn microphone nguồn."));
        else if (!endpoints.Any(e => e.IsCapture && e.IsActive && e.Id == sourceEndpointId))
            issues.Add(new RouteIssue(null, "SourceMissing", "Mất kết nối thiết bị microphone."));

        // Covers both a null provider and one whose connection has not been validated.
        if (provider is not { ConnectionValidated: true })
            issues.Add(new RouteIssue(null, "ProviderNotReady", "Dịch vụ AI chưa được cấu hình và kiểm tra kết nối."));
        // Checked only for a non-null provider, so a null provider yields ProviderNotReady alone.
        if (provider is not null && provider.SupportedTargets is null)
            issues.Add(new RouteIssue(null, "CapabilitiesUnknown", "Chưa xác minh các ngôn ngữ được dịch vụ hỗ trợ."));
        if (localTestActive)
            issues.Add(new RouteIssue(null, "AudioTestActive", "Hãy dừng kiểm tra âm thanh trước khi bắt đầu phiên dịch."));
        if (hasUnappliedDraft)
            issues.Add(new RouteIssue(null, "UnsavedDraft", "Hãy lưu hoặc hủy bản nháp ngôn ngữ trước khi bắt đầu."));
        // Only active render endpoints count as valid route targets, matched by exact ordinal id.
        issues.AddRange(RoutingPolicy.Validate(routes,
            endpoints.Where(e => !e.IsCapture && e.IsActive).Select(e => e.Id).ToHashSet(StringComparer.Ordinal),
            provider?.SupportedTargets));

        // Routes that share a translation are grouped, so three enabled routes with two distinct
        // groups report 3 outputs and 2 unique translations.
        return new(issues, routes.Count(r => r.Enabled), RoutingPolicy.GroupStreams(routes).Count);
    }
}

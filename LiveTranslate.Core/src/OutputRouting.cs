/*
 * Validates output routes, each sending a translated stream to a playback endpoint, and groups the
 * enabled ones by stream. Validate collects every problem as a RouteIssue instead of stopping at
 * the first one, and GroupStreams puts routes sharing a StreamKey in one group.
 */
namespace LiveTranslate.Core;

public sealed record OutputRoute(
    Guid Id,
    string Alias,
    StreamKey Stream,
    string? EndpointId,
    bool Enabled = true,
    int Volume = 80,
    bool Muted = false)
{
    /// <summary>
    /// The copy gets a fresh Id, so it does not trip the DuplicateId check, and a null EndpointId,
    /// so it starts Unconfigured instead of conflicting with the original's device.
    /// </summary>
    public OutputRoute Duplicate() => this with { Id = Guid.NewGuid(), Alias = Alias + " (bản sao)", EndpointId = null };
}

public sealed record RouteIssue(Guid? RouteId, string Code, string Message);
public sealed record TranslationGroup(StreamKey Key, IReadOnlyList<OutputRoute> Routes);

public static class RoutingPolicy
{
    public static IReadOnlyList<RouteIssue> Validate(
        IReadOnlyList<OutputRoute> routes,
        IReadOnlySet<string> availableEndpoints,
        IReadOnlySet<string>? supportedTargets)
    {
        var issues = new List<RouteIssue>();
        var enabled = routes.Where(r => r.Enabled).ToArray();
        if (enabled.Length == 0) issues.Add(new(null, "NoRoutes", "Cần ít nhất một đầu ra được bật."));
        // Duplicate IDs are checked across all routes, disabled ones included, and each repeated
        // ID yields one issue however often it repeats.
        foreach (var duplicate in routes.GroupBy(r => r.Id).Where(g => g.Count() > 1))
            issues.Add(new(duplicate.Key, "DuplicateId", "ID đầu ra bị trùng."));
        foreach (var route in enabled)
        {
            if (string.IsNullOrWhiteSpace(route.Alias) || route.Alias.Trim().Length > 80)
                issues.Add(new(route.Id, "Alias", "Tên đầu ra phải có từ 1 đến 80 ký tự."));
            if (route.Volume is < 0 or > 100)
                issues.Add(new(route.Id, "Volume", "Âm lượng phải trong khoảng 0–100."));
            // A blank endpoint reports Unconfigured, and only a non-blank one is looked up in
            // availableEndpoints.
            if (string.IsNullOrWhiteSpace(route.EndpointId))
                issues.Add(new(route.Id, "Unconfigured", "Chưa chọn thiết bị phát."));
            else if (!availableEndpoints.Contains(route.EndpointId))
                issues.Add(new(route.Id, "DeviceMissing", "Mất kết nối thiết bị phát."));
            // A null supportedTargets skips the language check.
            if (supportedTargets is not null && !supportedTargets.Contains(route.Stream.TargetLanguage))
                issues.Add(new(route.Id, "UnsupportedLanguage", "Dịch vụ không hỗ trợ ngôn ngữ đích này."));
        }
        // Each pair of enabled routes is compared once, and the set reports a route found in
        // several conflicting pairs only once.
        HashSet<Guid> conflicting = [];
        for (var i = 0; i < enabled.Length; i++)
            for (var j = i + 1; j < enabled.Length; j++)
                if (AsioChannelEndpoint.Conflicts(enabled[i].EndpointId, enabled[j].EndpointId))
                {
                    conflicting.Add(enabled[i].Id);
                    conflicting.Add(enabled[j].Id);
                }
        foreach (var route in enabled.Where(route => conflicting.Contains(route.Id)))
            issues.Add(new(route.Id, "EndpointConflict", AsioChannelEndpoint.TryParse(route.EndpointId, out _)
                ? "Kênh ASIO bị chồng lấn với đầu ra khác."
                : "Thiết bị đã được dùng bởi đầu ra khác."));
        return issues;
    }

    public static IReadOnlyList<TranslationGroup> GroupStreams(IEnumerable<OutputRoute> routes) =>
        routes.Where(route => route.Enabled).GroupBy(route => route.Stream)
            .Select(group => new TranslationGroup(group.Key, [.. group]))
            .ToArray();
}

using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>One row of the usage history list, formatted in local time.</summary>
public sealed class UsageHistoryItemViewModel(UsageSessionHistoryItem item)
{
    public UsageSessionHistoryItem Item { get; } = item;

    public string TitleText => Item.Purpose == "test" ? "Test thiết bị" : "Phiên dịch";

    public string DateText => Item.StartedAt.ToLocalTime().ToString("dd/MM/yyyy");

    public string StartTimeText => Item.StartedAt.ToLocalTime().ToString("HH:mm");

    public string EndTimeText => Item.EndedAt?.ToLocalTime().ToString("HH:mm") ?? "—";

    /// <summary>Whole minutes from start to end; a session without an end shows "—".</summary>
    public string DurationText => Item.EndedAt is { } ended
        ? $"{(int)Math.Max(0, (ended - Item.StartedAt).TotalMinutes)} phút"
        : "—";

    /// <summary>The backend reports active, ended or expired; anything else counts as ended.</summary>
    public string StatusText => Item.Status switch
    {
        "active" => "Đang chạy",
        "expired" => "Hết hạn",
        _ => "Đã kết thúc"
    };

    public string StatusBackground => Item.Status switch
    {
        "active" => "#E7F8EE",
        "expired" => "#FFF0F2",
        _ => "#EEF2F7"
    };

    public string StatusForeground => Item.Status switch
    {
        "active" => "#087A45",
        "expired" => "#D92344",
        _ => "#62718A"
    };

    /// <summary>Source and target languages by their Vietnamese names, and the output count.</summary>
    public string DetailText =>
        $"{Language(Item.SourceLanguage)} → {string.Join(", ", Item.TargetLanguages.Select(Language))} · {Item.OutputCount} đầu ra";

    /// <summary>Time used from start to end as hh:mm:ss; "—" while the session has no end.</summary>
    public string ConsumedText => Item.EndedAt is { } ended
        ? TimeSpan.FromSeconds(Math.Max(0, (int)(ended - Item.StartedAt).TotalSeconds)).ToString(@"hh\:mm\:ss")
        : "—";

    private static string Language(string? code) => string.IsNullOrWhiteSpace(code)
        ? "—"
        : SupportedLanguageCatalog.ByCode(code)?.DisplayName ?? code;
}

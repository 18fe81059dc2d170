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
}

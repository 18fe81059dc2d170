namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Default output alias. Outputs added later are numbered where they are added ("Đầu ra 2", ...),
/// so only the first output's name is listed here.
/// </summary>
internal static class DefaultAliases
{
    public static IReadOnlyList<string> DisplayNames { get; } = ["Đầu ra 1"];
}

/// <summary>
/// Text shown for an entitlement amount before the account's quota has been read.
/// </summary>
internal static class QuotaDisplay
{
    public const string UnavailableMinutes = "Chưa xác định";
}

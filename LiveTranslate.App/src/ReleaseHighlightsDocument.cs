/*
 * Describes the release-notes payload for one build and the checks that decide whether a
 * deserialized payload is fit to display.
 */
namespace LiveTranslate.App;

public sealed record ReleaseHighlightsDocument(
    int SchemaVersion,
    string Channel,
    string Version,
    long BuildNumber,
    string BaselineTag,
    string BaselineCommit,
    string SourceCommit,
    ReleaseHighlight[] Highlights)
{
    public static bool IsValid(ReleaseHighlightsDocument? value)
        => value is not null
        && value.SchemaVersion == 1
        && value.Channel is "prod" or "dev"
        && System.Version.TryParse(value.Version, out var version)
        && version.Build >= 0
        && version.ToString(3) == value.Version
        && value.BuildNumber > 0
        && value.Highlights is { Length: > 0 and <= 8 }
        && value.Highlights.All(item => item is not null
            && item.Icon is "captions" or "alignLeft" or "download" or "checkCircle" or "file" or "pulse"
            && !string.IsNullOrWhiteSpace(item.Title)
            && item.Title.Length <= 100
            && !string.IsNullOrWhiteSpace(item.Description)
            && item.Description.Length <= 600);
}

/// <summary>One entry of the release notes; Icon is one of the names IsValid accepts.</summary>
public sealed record ReleaseHighlight(string Icon, string Title, string Description);

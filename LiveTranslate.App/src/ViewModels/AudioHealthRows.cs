using Avalonia.Media;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>One named value of the audio diagnostics; Detail is the longer explanation shown as a tooltip.</summary>
public sealed record AudioHealthMetricRow(string Name, string Value, string? Detail = null);

/// <summary>A titled group of advanced metrics.</summary>
public sealed record AudioMetricGroup(string Name, IEnumerable<AudioHealthMetricRow> Rows);

/// <summary>An active audio problem with what to do about it; Cause is known when built from an issue.</summary>
public sealed record AudioHealthAdviceRow(string Message, string Advice, AudioHealthCause? Cause = null)
{
    /// <summary>Uses the issue's own message and cause, with the advice for that cause.</summary>
    public AudioHealthAdviceRow(AudioHealthIssue issue) : this(issue.Message, MainViewModel.AdviceForAudioHealthCause(issue.Cause), issue.Cause)
    {
    }
}

/// <summary>
/// One entry of the recent-events list. Accent is a colour string ("#576D8D"); Severity and
/// Category carry the displayed Vietnamese labels the event filter matches.
/// </summary>
public sealed record AudioDiagnosticEventRow(
    string Time,
    string IconKind,
    string Message,
    string Accent,
    string BadgeText,
    string Severity = "",
    string Category = "")
{
    public IBrush AccentBrush => Brush.Parse(Accent);

    /// <summary>The accent at about 12% opacity behind the badge text.</summary>
    public IBrush BadgeBackground
    {
        get
        {
            var color = Color.Parse(Accent);
            return new SolidColorBrush(Color.FromArgb(0x1F, color.R, color.G, color.B));
        }
    }
}

/*
 * Wraps a transcript segment for display. It provides a copy command that passes the text to a
 * supplied delegate. It also splits the text around the first case-insensitive match of a query
 * for highlighting.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed class TranscriptSegmentItem : ObservableObject
{
    public string Id { get; }
    public string Text { get; }
    public string BeforeMatch { get; }
    public string MatchText { get; }
    public string AfterMatch { get; }
    public string TimeLabel { get; }
    public IAsyncRelayCommand CopyCommand { get; }

    public TranscriptSegmentItem(TranscriptSegmentSnapshot segment, Func<string, Task> copy, string query = "", bool highlight = false)
    {
        Id = segment.Id;
        Text = segment.Text;
        CopyCommand = new AsyncRelayCommand(() => copy(Text));
        // Minutes are total minutes and do not wrap at the hour: 3725 seconds shows as 62:05.
        TimeLabel = $"{(int)segment.SessionTimestamp.TotalMinutes:00}:{segment.SessionTimestamp.Seconds:00}";
        var matchLength = 0;
        // Culture-aware matching can match a span whose length differs from the query, so the
        // length comes from the search. No search runs unless highlight is set and the query is
        // non-empty.
        var index = highlight && query.Length > 0 ? CultureInfo.CurrentCulture.CompareInfo.IndexOf(Text, query, CompareOptions.IgnoreCase, out matchLength) : -1;
        if (index < 0)
        {
            BeforeMatch = Text;
            MatchText = AfterMatch = "";
        }
        else
        {
            BeforeMatch = Text[..index];
            MatchText = Text.Substring(index, matchLength);
            AfterMatch = Text[(index + matchLength)..];
        }
    }
}

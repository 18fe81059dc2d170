/*
 * Describes one target-language transcript stream, with metadata fixed at creation and an
 * observable Segments list. SegmentCount is set separately and is not computed from that list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public sealed class TranscriptStreamItem : ObservableObject
{
    public Guid StreamId { get; init; }
    public string TargetLanguage { get; init; } = "";
    public string LanguageCode { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string DevicesLabel { get; init; } = "Chưa có thiết bị phát";
    public int SegmentCount { get; init; }
    public bool RetentionLimited { get; init; }
    public ObservableCollection<TranscriptSegmentItem> Segments { get; } = [];
}

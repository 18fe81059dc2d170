/*
 * Represents one editable translated segment. The constructor keeps the loaded translation as
 * OriginalText and seeds the editable Text with it. StatusLabel compares the two to report an
 * unsaved edit, or otherwise where the saved translation came from.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public partial class ScriptTranslationRow : ObservableObject
{
    public ScriptTranslationRow(
        Guid segmentId,
        int sequence,
        string targetLanguage,
        string sourceText,
        string translationText,
        string translationSource,
        string dynamicValues)
    {
        SegmentId = segmentId;
        Sequence = sequence;
        TargetLanguage = targetLanguage;
        SourceText = sourceText;
        OriginalText = translationText;
        TranslationSource = translationSource;
        DynamicValues = dynamicValues;
        text = translationText;
    }

    public Guid SegmentId { get; }
    public int Sequence { get; }
    public string TargetLanguage { get; }
    public string SourceText { get; }
    public string OriginalText { get; }
    public string TranslationSource { get; }
    public string DynamicValues { get; }
    public bool HasDynamicValues => DynamicValues.Length > 0;

    [ObservableProperty]
    private string text;

    /// <summary>
    /// Text is trimmed before comparing, so added outer spaces alone do not count as an edit. The
    /// source values manual and ai pick their own labels, and anything else gets the no-translation
    /// label.
    /// </summary>
    public string StatusLabel => ((Text?.Trim() ?? "") != OriginalText ? "Sửa tay · chưa lưu" :
        (TranslationSource == "manual" ? "Sửa tay" :
        (TranslationSource == "ai" ? "Dịch tự động" : "Chưa có bản dịch")));

    /// <summary>
    /// StatusLabel is computed, so its change notification has to be raised on every Text edit.
    /// </summary>
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(StatusLabel));
}

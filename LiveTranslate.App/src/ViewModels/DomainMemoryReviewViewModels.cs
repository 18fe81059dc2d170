/*
 * View-model rows for reviewing domain-memory items: a terminology candidate the user can route to
 * one of four destinations and edit, a page-picker entry for the glossary list, and a CSV import
 * conflict awaiting a choice. Observable properties from the MVVM toolkit raise change
 * notifications, and derived flags are re-announced through NotifyPropertyChangedFor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public partial class DomainCandidateReviewRow : ObservableObject
{
    /// <summary>
    /// Keeps the text typed for each destination label, so switching destination and back restores
    /// the user's edit instead of the default.
    /// </summary>
    private readonly Dictionary<string, string> editsByDestination = new(StringComparer.Ordinal);

    public DomainCandidateReviewRow(TerminologyCandidate candidate)
    {
        Candidate = candidate;
        // Sets the backing field directly, so OnDestinationChanged does not run during
        // construction; the dictionary is seeded by hand below instead.
        destination = SuggestedType;
        // For the terminology label the field holds a translation, empty if none is suggested;
        // other destinations start from the canonical form, falling back to the surface text.
        editText = Destination == "Thuật ngữ"
            ? candidate.SuggestedTranslation ?? ""
            : candidate.SuggestedCanonicalForm ?? candidate.SurfaceText;
        editsByDestination[destination] = editText;
    }

    public static IReadOnlyList<string> Destinations { get; } = ["Thuật ngữ", "Tên riêng", "Không dịch", "Ưu tiên nhận dạng"];
    public static IReadOnlyList<string> ConflictChoices { get; } = ["Bỏ qua", "Giữ bản hiện tại", "Cập nhật"];
    public IReadOnlyList<string> DestinationOptions => Destinations;
    public IReadOnlyList<string> ConflictOptions => ConflictChoices;
    public TerminologyCandidate Candidate { get; }
    public string Source => Candidate.SurfaceText;
    public string SuggestedType => MapType(Candidate.SuggestedType);
    public bool IsTermSuggestion => Candidate.SuggestedType == TerminologyCandidateType.Terminology;
    public bool IsNameSuggestion => Candidate.SuggestedType == TerminologyCandidateType.ProperName;
    public bool IsDoNotTranslateSuggestion => Candidate.SuggestedType == TerminologyCandidateType.DoNotTranslate;
    public bool IsVocabularySuggestion => Candidate.SuggestedType == TerminologyCandidateType.RecognitionVocabulary;
    public int Occurrences => Candidate.OccurrenceCount;
    public string OccurrencesLabel => $"{Occurrences} lần";
    public string ContextPreview => Candidate.ContextSamples.FirstOrDefault()?.Text ?? "";
    public bool HasContext => Candidate.ContextSamples.Count > 0;
    /// <summary>
    /// Only the first three pages are listed, e.g. pages 4, 7, 9 and 12 give "Trang 4, 7, 9".
    /// </summary>
    public string PageLabel => Candidate.PageReferences.Count == 0 ? "" : "Trang " + string.Join(", ", Candidate.PageReferences.Take(3));
    public bool HasError => Error.Length > 0;
    public bool HasStatus => Status.Length > 0;
    public bool NeedsText => Destination != "Không dịch";
    public bool IsDoNotTranslate => Destination == "Không dịch";
    public string FieldLabel => Destination switch { "Thuật ngữ" => "Bản dịch", "Không dịch" => "Giữ nguyên", _ => "Cách viết chuẩn" };

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FieldLabel)), NotifyPropertyChangedFor(nameof(NeedsText)), NotifyPropertyChangedFor(nameof(IsDoNotTranslate))]
    private string destination;

    [ObservableProperty]
    private string editText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string error = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    private string status = "";

    [ObservableProperty]
    private bool isConflict;

    [ObservableProperty]
    private bool isAlreadyPresent;

    [ObservableProperty]
    private string conflictAction = "Bỏ qua";

    partial void OnDestinationChanged(string value)
    {
        // Runs after the field has changed, so setting EditText here makes OnEditTextChanged store
        // the value under the new destination. For example, moving from terminology to a proper
        // name the first time loads the surface text, and an edit is then kept under that name.
        EditText = editsByDestination.TryGetValue(value, out var saved)
            ? saved
            : value == "Thuật ngữ" ? Candidate.SuggestedTranslation ?? "" : Candidate.SurfaceText;
        Error = "";
        ConflictAction = "Bỏ qua";
    }

    partial void OnEditTextChanged(string value)
    {
        editsByDestination[Destination] = value;
        Error = "";
    }

    /// <summary>
    /// Terminology and any unlisted type fall through to the terminology label.
    /// </summary>
    public static string MapType(TerminologyCandidateType type) => type switch
    {
        TerminologyCandidateType.ProperName => "Tên riêng",
        TerminologyCandidateType.DoNotTranslate => "Không dịch",
        TerminologyCandidateType.RecognitionVocabulary => "Ưu tiên nhận dạng",
        _ => "Thuật ngữ"
    };
}

public sealed record DomainGlossaryPageOption(int? Number, string Label, bool IsCurrent)
{
    /// <summary>
    /// An entry without a page number stands for a gap in the page list.
    /// </summary>
    public bool IsEllipsis => Number is null;
}

public partial class DomainMemoryImportConflict(GlossaryCsvRow row, Guid existingId, string existingTarget) : ObservableObject
{
    public GlossaryCsvRow Row { get; } = row;
    public Guid ExistingId { get; } = existingId;
    /// <summary>
    /// Shows the source, the stored target, the incoming target and the target language, e.g. "a: b
    /// → c (vi)".
    /// </summary>
    public string Description => $"{Row.Source}: {existingTarget} → {Row.Target} ({Row.TargetLanguage})";
    public IReadOnlyList<string> Actions { get; } = ["Giữ bản hiện tại", "Cập nhật", "Bỏ qua"];
    [ObservableProperty] private string action = "Giữ bản hiện tại";
}

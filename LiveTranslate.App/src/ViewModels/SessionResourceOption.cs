/*
 * Selectable resource entry for a session that starts selected. Its badge colours are chosen from
 * the Detail text, and its labels depend on the sequence.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public partial class SessionResourceOption : ObservableObject
{
    private readonly int segmentCount;
    private readonly int sequence;

    public SessionResourceOption(Guid id, string name, string detail, int segmentCount, int sequence = 0)
    {
        this.segmentCount = segmentCount;
        this.sequence = sequence;
        Id = id;
        Name = name;
        Detail = detail;
        isSelected = true;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Detail { get; }
    public string SequenceLabel => sequence <= 0 ? "" : sequence.ToString();
    /// <summary>
    /// Detail values that share an arm here share the matching arm in DetailForeground;
    /// unrecognised values get the final fallback pair.
    /// </summary>
    public string DetailBackground => Detail switch
    {
        "Nguyên văn" or "Logistics" => "#E7F2FF",
        "Dàn ý / linh hoạt" or "Sản xuất" => "#DFF5EA",
        "Dịch trực tiếp" or "Tài chính" => "#EFE9FF",
        _ => "#FFF2D8"
    };

    public string DetailForeground => Detail switch
    {
        "Nguyên văn" or "Logistics" => "#0866D1",
        "Dàn ý / linh hoạt" or "Sản xuất" => "#087A45",
        "Dịch trực tiếp" or "Tài chính" => "#6742C3",
        _ => "#9A6211"
    };

    /// <summary>
    /// A sequence of zero or less blanks both this label and SequenceLabel, as for an option
    /// created without a sequence.
    /// </summary>
    public string SegmentCountLabel => sequence <= 0 ? "" : $"{segmentCount} đoạn";

    [ObservableProperty]
    private bool isSelected;
}

/*
 * Defines the records that hold saved settings: presentation preferences, the saved audio input
 * source, and the top-level settings with its schema version. FromSelection turns a live
 * AudioInputSelection into its saved form. Validate checks a saved instance, then rebuilds a
 * selection from it so the saved form also passes that type's own checks.
 */
namespace LiveTranslate.Core;

public sealed record SavedPresentationPreferences(
    string? Name = null,
    int RecentSentenceCount = 3,
    double FontScale = 1d,
    bool ShowSource = true,
    int Theme = 0,
    string BackgroundColor = "#08182D",
    string TextColor = "#F1F7FF",
    bool VerticalLayout = false,
    int LanguageCount = 1,
    IReadOnlyDictionary<int, PresentationArrangement>? Arrangements = null,
    IReadOnlyList<string>? LanguageOrder = null,
    IReadOnlyList<string>? SelectedLanguages = null,
    int ScreenIndex = 0,
    bool ShowHistory = true,
    bool HistoryFirst = false,
    bool ShowFullSubtitles = false);

public sealed record SavedAudioInputSource(
    AudioInputSourceType Type,
    string? StableSourceId,
    AudioSourceProcessingProfile Profile)
{
    /// <summary>
    /// The selection is validated first, so an invalid one throws before any record is built.
    /// ApplicationLoopback and ChromeTab always store a null id, while other types keep SourceId.
    /// </summary>
    public static SavedAudioInputSource FromSelection(AudioInputSelection selection)
    {
        selection.Validate();
        return new SavedAudioInputSource(
            selection.Type,
            selection.Type is AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.ChromeTab
                ? null
                : selection.SourceId,
            selection.Profile);
    }

    /// <summary>
    /// Rejects undefined enum values, a non-null id on ApplicationLoopback or ChromeTab, and a null
    /// or blank id on Microphone or SystemLoopback.
    /// </summary>
    public void Validate()
    {
        // Records are structural, so malformed JSON can still construct impossible values.
        if (!Enum.IsDefined(Type)
            || !Enum.IsDefined(Profile)
            || (Type is AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.ChromeTab)
                && StableSourceId is not null
            || (Type is AudioInputSourceType.Microphone or AudioInputSourceType.SystemLoopback)
                && string.IsNullOrWhiteSpace(StableSourceId))
        {
            throw new InvalidDataException("Cấu hình nguồn âm thanh không hợp lệ.");
        }

        // A null id is replaced by a placeholder only to build the selection. Any
        // ArgumentException is rethrown as InvalidDataException, so callers handle one exception
        // type for bad saved data.
        try { new AudioInputSelection(Type, StableSourceId ?? "unselected", Profile).Validate(); }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "Cấu hình nguồn âm thanh không hợp lệ.",
                exception);
        }
    }
}

public sealed record ApplicationSettings(
    int SchemaVersion,
    string? SourceLanguage,
    string? SourceEndpointId,
    IReadOnlyList<SavedOutput> Outputs,
    IReadOnlyList<SavedMicrophoneNoiseGate>? MicrophoneNoiseGates = null,
    string? RecordingReviewOutputEndpointId = null,
    SavedPresentationPreferences? Presentation = null,
    AiProvider SelectedAiProvider = AiProvider.Google,
    SavedAudioInputSource? AudioInputSource = null,
    bool ContinueChromeOriginalAudio = true,
    bool ChromeAutomaticConnectionEnabled = true)
{
    public const int CurrentSchemaVersion = 1;
}

/*
 * Builds and checks one source choice: Microphone pairs an endpoint id with the Microphone
 * profile, and Validate throws ArgumentException for malformed fields or a type/profile mismatch.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Describes one immutable microphone/digital-source selection.
/// </summary>
public sealed record AudioInputSelection(
    AudioInputSourceType Type,
    string SourceId,
    AudioSourceProcessingProfile Profile)
{
    public static AudioInputSelection Microphone(string endpointId) =>
        new(AudioInputSourceType.Microphone, endpointId, AudioSourceProcessingProfile.Microphone);

    public void Validate()
    {
        // Rejects values outside the declared enums, a blank id, an id longer than 1024 characters
        // (1024 passes, 1025 fails) or any control character.
        if (!Enum.IsDefined(Type) || !Enum.IsDefined(Profile) ||
            string.IsNullOrWhiteSpace(SourceId) || SourceId.Length > 1024 ||
            SourceId.Any(char.IsControl))
            throw new ArgumentException("Lựa chọn nguồn âm thanh không hợp lệ.");
        if (Type == AudioInputSourceType.Microphone &&
            Profile != AudioSourceProcessingProfile.Microphone)
            throw new ArgumentException("Nguồn microphone phải dùng profile Microphone.");
        // The pattern groups the three digital types before &&, so each of them needs the Digital
        // profile.
        if (Type is AudioInputSourceType.SystemLoopback
            or AudioInputSourceType.ApplicationLoopback
            or AudioInputSourceType.ChromeTab &&
            Profile != AudioSourceProcessingProfile.Digital)
            throw new ArgumentException("Nguồn âm thanh số phải dùng profile Digital.");
    }
}

/*
 * Holds a microphone endpoint's noise-gate sensitivity: a mode plus a custom decibel threshold
 * limited to -60..-20 (default -38), and a saved per-endpoint form.
 */
namespace LiveTranslate.Core;

/// <summary>Persistent sensitivity setting for one microphone endpoint.</summary>
public sealed record NoiseGateSettings(NoiseGateMode Mode = NoiseGateMode.Disabled,
    double CustomThresholdDb = NoiseGateSettings.DefaultThresholdDb)
{
    public const double MinimumThresholdDb = -60, MaximumThresholdDb = -20, DefaultThresholdDb = -38;

    public void Validate()
    {
        // Validation rejects an undefined mode or a NaN, infinite or out-of-range threshold.
        if (!Enum.IsDefined(Mode) || !double.IsFinite(CustomThresholdDb) || CustomThresholdDb <
            MinimumThresholdDb || CustomThresholdDb > MaximumThresholdDb)
            throw new InvalidDataException("Cấu hình độ nhạy microphone không hợp lệ.");
    }
}

public sealed record SavedMicrophoneNoiseGate(string EndpointId, NoiseGateMode Mode,
    double CustomThresholdDb, bool Enabled = false);

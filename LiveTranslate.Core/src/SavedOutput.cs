/*
 * Saved translation output bound to one audio endpoint, with volume.
 */
namespace LiveTranslate.Core;
public sealed record SavedOutput(Guid Id, string Alias, string Language,
    string LanguageCode, string EndpointId, string DeviceLabel, bool Enabled, int Volume, bool Muted);

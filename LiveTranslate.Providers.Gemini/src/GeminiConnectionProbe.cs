using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// Checks a Gemini key for one target language: opens a Live session, waits until the service
/// confirms its setup and closes it again. No audio is captured or sent.
/// </summary>
public sealed class GeminiConnectionProbe(Func<IGeminiSocket>? socketFactory = null) : IProviderConnectionProbe
{
    public async Task ValidateAsync(string apiKey, string targetLanguage, CancellationToken cancellationToken)
    {
        await using var connection = await GeminiLiveConnection.ConnectAsync(apiKey, targetLanguage,
            Guid.NewGuid(), new AudioGeneration(0, 0), cancellationToken, socketFactory).ConfigureAwait(false);
    }
}

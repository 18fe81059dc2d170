/*
 * Produces converters from one PCM format to another that work in chunks of the given
 * milliseconds.
 */
namespace LiveTranslate.Core;

public interface IAudioFrameConverterFactory
{
    IAudioFrameConverter Create(PcmFormat input, PcmFormat output, int chunkMilliseconds);

    /// <summary>
    /// By default this forwards to Create unchanged, so both calls match unless an implementer
    /// overrides it.
    /// </summary>
    IAudioFrameConverter CreateDigital(
        PcmFormat input,
        PcmFormat output,
        int chunkMilliseconds) =>
        Create(input, output, chunkMilliseconds);
}

namespace LiveTranslate.Providers.OpenAI;

internal sealed partial class OpenAiProviderException
{
    /// <summary>
    /// httpStatus is the handshake response status as read from the socket; 0 means none was read.
    /// </summary>
    public OpenAiProviderException(string message, int? httpStatus) : base(message) => HttpStatus = httpStatus;
}

/*
 * Sealed exception that carries only a message, with no inner exception.
 */
namespace LiveTranslate.Core;

public sealed class SecretStoreException(string message) : Exception(message);

/*
 * Declares the contract for starting and ending paid or test translation sessions, reading usage
 * history as a flat list or in pages, and renewing provider credentials. Every operation takes an
 * ID token.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Returns the credential expiry together with the server's current time, so remaining validity can
/// be measured on the server's clock.
/// </summary>
public sealed record ProviderCredentialRefresh(
    string SessionId,
    string AiProvider,
    IReadOnlyDictionary<string, string> ProviderCredentials,
    DateTimeOffset ProviderCredentialExpiresAt,
    DateTimeOffset ServerNow);

public interface ITranslationAuthorizationService
{
    Task<TranslationAuthorizationSession> StartPaidAsync(
        string idToken,
        TranslationAuthorizationRequest request,
        CancellationToken cancellationToken = default);

    Task<TranslationAuthorizationSession> StartTestAsync(
        string idToken,
        TranslationAuthorizationRequest request,
        CancellationToken cancellationToken = default);

    Task<TranslationAuthorizationSession> EndPaidAsync(
        string idToken,
        string sessionId,
        string reason,
        CancellationToken cancellationToken = default);

    Task<TranslationAuthorizationSession> EndTestAsync(
        string idToken,
        string sessionId,
        string reason,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UsageSessionHistoryItem>> GetHistoryAsync(
        string idToken,
        int limit = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike GetHistoryAsync's default limit of 50, this one defaults to 10, and after defaults to
    /// null.
    /// </summary>
    Task<UsageSessionHistoryPage> GetHistoryPageAsync(
        string idToken,
        string? after = null,
        int limit = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default interface body: any implementation that does not override this throws
    /// NotSupportedException, so callers must handle it.
    /// </summary>
    Task<ProviderCredentialRefresh> RefreshProviderCredentialsAsync(
        string idToken,
        string sessionId,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Máy chủ chưa hỗ trợ gia hạn credential.");
}

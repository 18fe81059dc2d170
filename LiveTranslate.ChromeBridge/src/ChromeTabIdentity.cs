/*
 * Identifies one Chrome tab. SourceId is built without WindowId, so two identities that differ
 * only in window give the same id.
 */
namespace LiveTranslate.ChromeBridge;

public sealed record ChromeTabIdentity(Guid BrowserInstanceId, int WindowId, int TabId, Guid TabNonce)
{
    public string SourceId => $"chrome:{BrowserInstanceId:N}:{TabId}:{TabNonce:N}";
}

// Stand-in bookkeeping of the provider credentials the backend stand-in issued for translation
// sessions, shared with the realtime stand-in so it accepts exactly those credentials.
using System.Collections.Concurrent;

namespace LiveTranslate.StandIn;

public sealed class BackendIssuedCredentials
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> issued = new(StringComparer.Ordinal);

    /// <summary>True for a credential value that was issued, has not expired and whose session has not ended.</summary>
    public bool Contains(string credential) =>
        issued.TryGetValue(credential, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;

    /// <summary>The credential values currently valid.</summary>
    public IReadOnlyCollection<string> Current =>
        issued.Where(pair => pair.Value > DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray();

    internal void Add(string credential, DateTimeOffset expiresAt) => issued[credential] = expiresAt;

    internal void Remove(string credential) => issued.TryRemove(credential, out _);
}

namespace LiveTranslate.Core;

/// <summary>One current audio capture or render endpoint.</summary>
public sealed record AudioEndpoint(string Id, string Name, bool IsCapture, bool IsActive)
{
    public override string ToString() => Name;
}

/// <summary>
/// DisconnectedEndpointId stays null when the change was not caused by an endpoint going away.
/// </summary>
public sealed record AudioDevicesChangedEventArgs(IReadOnlyList<AudioEndpoint> Endpoints, string? DisconnectedEndpointId = null);

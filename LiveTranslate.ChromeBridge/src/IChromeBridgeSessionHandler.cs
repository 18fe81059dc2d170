using LiveTranslate.Core;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;

namespace LiveTranslate.ChromeBridge;

/// <summary>
/// Incremental bridge contract implemented by the standalone channel service. The WebSocket
/// transport remains only a network adapter; loopback pipe clients may use this same contract.
/// </summary>
public interface IChromeBridgeSessionHandler
{
    Task ConnectedAsync(ChromeBridgeConnection connection,CancellationToken token);
    Task ControlAsync(ChromeBridgeConnection connection,JsonElement control,CancellationToken token);
    /// <summary>
    /// receivedTimestamp is supplied by the caller at receipt, separate from the packet, so
    /// handlers can measure arrival timing.
    /// </summary>
    Task AudioAsync(ChromeBridgeConnection connection,ChromeBridgeAudioPacket packet,long receivedTimestamp,CancellationToken token);
    /// <summary>
    /// Takes no cancellation token, so disconnect handling runs even after the session's token is
    /// cancelled.
    /// </summary>
    Task DisconnectedAsync(ChromeBridgeConnection connection);
}

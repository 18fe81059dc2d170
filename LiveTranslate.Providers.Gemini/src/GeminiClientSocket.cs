/*
 * Wraps a ClientWebSocket behind IGeminiSocket and reduces each receive result to a small
 * GeminiSocketRead value. ConnectAsync must run before sending or receiving. It builds the
 * endpoint from the credential and the target language captured at construction. Every send is one
 * complete text frame, and Abort and Dispose pass straight through to the socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
namespace LiveTranslate.Providers.Gemini;public readonly record struct GeminiSocketRead(int Count,WebSocketMessageType Type,bool EndOfMessage);
/// <summary>
/// The default TransportConnected returns null, meaning the transport state is unknown for
/// implementations that do not override it.
/// </summary>
public interface IGeminiSocket:IDisposable{Task ConnectAsync(string apiKey,CancellationToken cancellationToken);ValueTask SendAsync(ReadOnlyMemory<byte>message,CancellationToken cancellationToken);ValueTask<GeminiSocketRead>ReceiveAsync(Memory<byte>buffer,CancellationToken cancellationToken);void Abort();bool?TransportConnected=>null;}
public sealed class GeminiClientSocket(string targetLanguage):IGeminiSocket{private readonly ClientWebSocket socket=new();public bool?TransportConnected=>socket.State==WebSocketState.Open;
/// <summary>
/// Ephemeral tokens go to the constrained endpoint as access_token, and any other credential goes
/// to the regular endpoint as key. The value is escaped so characters such as '+' or '&amp;' cannot
/// break the query.
/// </summary>
public static Uri BuildEndpoint(string credential,string targetLanguage){var resolved=GeminiClientCredential.Resolve(credential,targetLanguage);return new Uri((resolved.Kind is GeminiCredentialKind.EphemeralToken?GeminiTranslationProtocol.ConstrainedEndpoint+"?access_token=":GeminiTranslationProtocol.Endpoint+"?key=")+Uri.EscapeDataString(resolved.Value));}
/// <summary>
/// Endpoint building sits outside the try, so its exceptions propagate unchanged. Cancellation is
/// rethrown against the caller's token. Any other failure becomes an IOException with a fixed
/// message, and the inner exception is not kept.
/// </summary>
public async Task ConnectAsync(string credential,CancellationToken cancellationToken){var endpoint=BuildEndpoint(credential,targetLanguage);try{await socket.ConnectAsync(endpoint,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException){throw new OperationCanceledException(cancellationToken);}catch{throw new IOException("Không kết nối được Gemini Live API. Kiểm tra quyền truy cập và mạng.");}}
public ValueTask SendAsync(ReadOnlyMemory<byte>message,CancellationToken cancellationToken)=>socket.SendAsync(message,WebSocketMessageType.Text,endOfMessage:true,cancellationToken);
/// <summary>
/// One server message can span several reads, so callers keep reading until EndOfMessage is true.
/// </summary>
public async ValueTask<GeminiSocketRead>ReceiveAsync(Memory<byte>buffer,CancellationToken cancellationToken){var result=await socket.ReceiveAsync(buffer,cancellationToken).ConfigureAwait(false);return new GeminiSocketRead(result.Count,result.MessageType,result.EndOfMessage);}public void Abort()=>socket.Abort();public void Dispose()=>socket.Dispose();}

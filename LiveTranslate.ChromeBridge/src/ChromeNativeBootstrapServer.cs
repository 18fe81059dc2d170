/*
 * Accepts one bootstrap request at a time over a per-user named pipe and answers with a port and
 * token, or with UNAVAILABLE. Start creates the first pipe instance and launches RunAsync.
 * RunAsync loops: it waits for a client, reads one length-prefixed message under a five-second
 * deadline, and hands the parsed request to the connect delegate. It then writes the reply,
 * disposes that pipe instance and creates a fresh one. StopAsync cancels the shared lifetime
 * token, which ends the wait and the loop, then awaits the worker.
 */
using System.IO.Pipes;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

internal sealed class ChromeNativeBootstrapServer
{
    /// <summary>
    /// Supplied by the owner; a null result is answered with UNAVAILABLE instead of a port and
    /// token.
    /// </summary>
    private readonly Func<ChromeNativeRequest, CancellationToken, Task<ChromeNativeConnection?>> connect;
    private readonly CancellationTokenSource lifetime = new();
    private Task? worker;

    public ChromeNativeBootstrapServer(
        Func<ChromeNativeRequest, CancellationToken, Task<ChromeNativeConnection?>> connect)
    {
        this.connect = connect;
    }

    public void Start()
    {
        // If creating the pipe throws, no worker exists to stop, so the token source is disposed
        // here before rethrowing.
        try { worker = RunAsync(CreatePipe()); }
        catch { lifetime.Dispose(); throw; }
    }

    private static NamedPipeServerStream CreatePipe() => new(
        ChromeNativeMessaging.PipeName, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    public async Task StopAsync()
    {
        await lifetime.CancelAsync().ConfigureAwait(false);
        // Awaiting the worker lets any exception outside the swallowed types reach the caller, and
        // the token source is disposed either way.
        try { if (worker is not null) await worker.ConfigureAwait(false); }
        finally { lifetime.Dispose(); }
    }

    private async Task RunAsync(NamedPipeServerStream first)
    {
        while (true)
        {
            await using var pipe = first;
            try
            {
                await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                // One deadline covers the read, the connect delegate and the write together, and
                // it is linked so that stopping the server also cancels an exchange in progress.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                var payload = await ChromeNativeMessaging.ReadMessageAsync(pipe, deadline.Token).ConfigureAwait(false);
                if (payload is not null)
                {
                    var request = ChromeNativeMessaging.ParseRequest(payload);
                    var connection = await connect(request, deadline.Token).ConfigureAwait(false);
                    var response = connection is null
                        ? JsonSerializer.SerializeToUtf8Bytes(new { type = "UNAVAILABLE" })
                        : JsonSerializer.SerializeToUtf8Bytes(new
                        {
                            type = "CONNECTED", port = connection.Port, token = connection.Token
                        });
                    await ChromeNativeMessaging.WriteMessageAsync(pipe, response, deadline.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or
                                                OperationCanceledException or InvalidOperationException or
                                                SecretStoreException)
            {
                // Never log secret-bearing responses or cancel the host process for one bad peer.
            }
            // The pipe allows at most one server instance, so this one has to be disposed before
            // the next listener can be created; errors from a single client were swallowed above,
            // so the loop keeps going.
            await pipe.DisposeAsync().ConfigureAwait(false);
            // A stop during WaitForConnectionAsync throws OperationCanceledException, which the
            // catch swallows, so the loop is left here instead.
            if (lifetime.IsCancellationRequested) break;
            first = CreatePipe();
        }
    }
}

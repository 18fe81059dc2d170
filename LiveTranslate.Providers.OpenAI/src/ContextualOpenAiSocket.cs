/*
 * Wraps another socket so that, after a successful connect, a background loop keeps reading frames
 * from it into a bounded queue, and callers receive from that queue rather than from the wrapped
 * socket. Sends pass straight through. When the loop ends, the queue is completed: a normal end or
 * a cancellation lets readers get null, and a failure is rethrown to them. Abort cancels the loop
 * once, and disposal waits for the loop before disposing the wrapped socket.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LiveTranslate.Providers.OpenAI;

internal sealed class ContextualOpenAiSocket : IOpenAiSocket, IDisposable, IAsyncDisposable
{
    private const int ChannelCapacity = 8;
    private const int MaximumEventSize = 2 * 1024 * 1024;

    private IOpenAiSocket inner;
    private readonly Channel<ReadOnlyMemory<byte>> incoming;
    private readonly CancellationTokenSource stop;
    private readonly object gate;
    private Task pump;
    private Task disposal;
    private int ended;
    private int disposed;
    private int aborted;

    public ContextualOpenAiSocket(IOpenAiSocket inner)
    {
        this.inner = inner;
        incoming = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(ChannelCapacity)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        stop = new CancellationTokenSource();
        gate = new object();
        pump = Task.CompletedTask;
    }

    public static ContextualOpenAiSocket Wrap(IOpenAiSocket socket) =>
        socket as ContextualOpenAiSocket ?? new ContextualOpenAiSocket(socket);

    /// <summary>
    /// Reports false once the read loop has ended or disposal has begun, whatever the wrapped
    /// socket says.
    /// </summary>
    public bool? TransportConnected =>
        Volatile.Read(ref ended) == 0 && Volatile.Read(ref disposed) == 0 ? inner.TransportConnected : false;

    public async Task ConnectAsync(Uri endpoint, string secret, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
        await inner.ConnectAsync(endpoint, secret, linked.Token).ConfigureAwait(false);
        // Stops here if Abort or disposal cancelled during the connect, even if the wrapped socket
        // returned normally, so no loop starts.
        linked.Token.ThrowIfCancellationRequested();
        lock (gate)
        {
            // Checked under the same lock that DisposeAsync uses, so disposal either sees this new
            // loop and awaits it, or the loop is never started.
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            pump = ReadContinuouslyAsync();
        }
    }

    private async Task ReadContinuouslyAsync()
    {
        Exception failure = null;
        try
        {
            while (true)
            {
                var received = await inner.ReceiveAsync(stop.Token).ConfigureAwait(false);
                if (received is null) break;
                var value = received.Value;
                if (value.Length > MaximumEventSize)
                    throw new InvalidDataException("Oversized contextual OpenAI frame.");
                // Waits while 8 frames are queued, so the wrapped socket is not read until the
                // consumer catches up; ToArray gives the queue its own copy.
                await incoming.Writer.WriteAsync(value.ToArray(), stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            Interlocked.Exchange(ref ended, 1);
            // A null failure completes normally, so ReceiveAsync returns null; otherwise it
            // rethrows the stored exception.
            incoming.Writer.TryComplete(failure);
        }
    }

    public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken token) =>
        inner.SendAsync(message, token);

    public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken token)
    {
        try
        {
            var value = await incoming.Reader.ReadAsync(token).ConfigureAwait(false);
            return value;
        }
        catch (ChannelClosedException exception)
        {
            if (exception.InnerException is { } failure)
                ExceptionDispatchInfo.Capture(failure).Throw();
            return null;
        }
    }

    public void Abort()
    {
        // Only the first call cancels and aborts; later calls return at once.
        if (Interlocked.Exchange(ref aborted, 1) != 0) return;
        try { stop.Cancel(); }
        finally { inner.Abort(); }
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            disposed = 1;
            // Every call gets the same disposal task, so the cleanup runs once.
            return new ValueTask(disposal ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        Abort();
        // Waits for the loop so the wrapped socket is not disposed while it is still being read.
        await pump.ConfigureAwait(false);
        inner.Dispose();
        stop.Dispose();
    }
}

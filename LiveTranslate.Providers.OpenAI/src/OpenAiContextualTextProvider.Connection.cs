using System.Diagnostics;
using LiveTranslate.Core;

namespace LiveTranslate.Providers.OpenAI;

public sealed partial class OpenAiContextualTextProvider
{
    /// <summary>
    /// Runs one request on the target language's text channel, connecting it first when needed.
    /// The channel gate is held for the whole request, so a channel carries one race at a time. A
    /// failed or cancelled request, or a race that reports its socket as not reusable, drops the
    /// connection, so the next request starts on a fresh session.
    /// </summary>
    async Task<string> TranslateCoreAsync(
        ContextualTranslationRequest request,
        Action<long>? firstTextReceived,
        Action<long>? connectionReady,
        CancellationToken token)
    {
        var target = request.TargetLanguage;
        if (string.IsNullOrWhiteSpace(target) || target.Length > 32)
            throw new ArgumentException("Ngôn ngữ đích không hợp lệ.");
        CancellationTokenSource linked;
        TextChannel slot;
        // Same lock and checks as warmup, so no channel is added after close takes its snapshot.
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (closing)
                throw new InvalidOperationException("Phiên dịch văn bản đang đóng.");
            linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            if (!channels.TryGetValue(target, out slot!))
                channels[target] = slot = new();
        }
        try
        {
            await slot.Gate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                await EnsureConnectedAsync(slot, target, linked.Token).ConfigureAwait(false);
                connectionReady?.Invoke(Stopwatch.GetTimestamp());
                var (text, reusable) = await TranslateWithResponseRaceAsync(
                        slot, slot.Connection!, request, SerializeModelInput(request),
                        firstTextReceived, linked.Token)
                    .ConfigureAwait(false);
                if (!reusable) await DropConnectionAsync(slot).ConfigureAwait(false);
                return text;
            }
            catch
            {
                await DropConnectionAsync(slot).ConfigureAwait(false);
                throw;
            }
            finally { slot.Gate.Release(); }
        }
        finally { linked.Dispose(); }
    }

    static async Task DropConnectionAsync(TextChannel slot)
    {
        var connection = slot.Connection;
        slot.Connection = null;
        if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the channel's text session unless a usable one is already open; a transport known to
    /// be closed is replaced, and a null TransportConnected counts as usable. The first opening
    /// uses refreshCredential, later ones reconnectCredential when given; without either the
    /// static credential is read, and claimCredential overrides them all. The caller holds the
    /// channel gate and disposes the connection if this throws.
    /// </summary>
    async Task EnsureConnectedAsync(TextChannel slot, string target, CancellationToken token)
    {
        if (slot.Connection?.TransportConnected == false)
            await DropConnectionAsync(slot).ConfigureAwait(false);
        if (slot.Connection is not null) return;
        var key = "text:" + target;
        var refresh = slot.OpenAttempted
            ? reconnectCredential ?? refreshCredential
            : refreshCredential;
        slot.OpenAttempted = true;
        var material = ProviderCredentialBundle.Resolve(
            claimCredential is not null
                ? await claimCredential(key, token).ConfigureAwait(false)
                : refresh is not null
                    ? await refresh(token).ConfigureAwait(false)
                    : credential(),
            key);
        // Every text channel filters the errors for its own response.cancel events, since any race
        // may cancel its losing attempt.
        slot.CancellationSocket = new TextCancellationSocket(
            ContextualOpenAiSocket.Wrap(socketFactory?.Invoke() ?? new OpenAiSocket()));
        slot.Connection = new OpenAiConnection(
            slot.CancellationSocket,
            diagnostics ?? NullDiagnosticLog.Instance,
            AiProviderModelMapping.OpenAiContextualRealtimeText,
            diagnosticContext?.Invoke(),
            target,
            classifyTextAuthorizationErrors: true,
            textChannelPurpose: isDisplayPreview ? "preview" : "final");
        // The session only carries out-of-band text responses; each response.create brings its own
        // instructions and input.
        await slot.Connection.OpenAsync(
                new Uri(ServiceEndpoints.OpenAiRealtime + "/v1/realtime?model="
                    + AiProviderModelMapping.OpenAiContextualRealtimeText),
                material,
                new
                {
                    type = "session.update",
                    session = new
                    {
                        type = "realtime",
                        output_modalities = new[] { "text" },
                        tools = Array.Empty<object>(),
                    },
                },
                token)
            .ConfigureAwait(false);
    }
}

/*
 * Produces debounced, cancellable translation previews of an utterance whose transcript keeps
 * growing. Submit and Retire update shared state under gate and drop a signal into a one-slot
 * channel. A single background worker drains that signal, waits the debounce, snapshots the latest
 * text and calls the translate delegate under a timeout. It raises Changed only if the utterance
 * and epoch are unchanged and the current text still extends what was translated. Epoch rises on a
 * new utterance, a rewrite or a retirement, which invalidates any request in flight.
 */
using System.Threading.Channels;

namespace LiveTranslate.Core;

public sealed record ContextualPreviewTranslation(string TargetLanguage, string Text);

public sealed record ContextualPreviewUpdate(
    Guid UtteranceId,
    long Revision,
    string TargetLanguage,
    string Text);

public sealed class ContextualTranslationPreview : IAsyncDisposable
{
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<ContextualPreviewTranslation>>> translate;
    private readonly TimeSpan debounce;
    private readonly TimeSpan requestTimeout;
    /// <summary>
    /// One-slot channel with DropOldest: any number of submissions collapse into one wake-up, and
    /// the bool value carries no data.
    /// </summary>
    private readonly Channel<bool> pending = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private readonly Task worker;
    private Guid utterance;
    private long epoch;
    private string source = "";
    private string attemptedSource = "";
    private long revision;
    /// <summary>
    /// Requests started for the current utterance; capped at two, so a long utterance gets at most
    /// two previews.
    /// </summary>
    private int attempts;
    /// <summary>
    /// Whether a non-empty preview went out since the last reset, so Clear knows to emit a blank
    /// update.
    /// </summary>
    private bool published;
    private CancellationTokenSource? active;
    /// <summary>
    /// Set by Retire with cancelActive false, so a following Submit leaves the running request
    /// alone; its results are still dropped because epoch has moved.
    /// </summary>
    private bool preserveActive;
    private Task? disposal;

    public ContextualTranslationPreview(
        Func<string, CancellationToken, Task<IReadOnlyList<ContextualPreviewTranslation>>> translate,
        TimeSpan? debounce = null,
        TimeSpan? requestTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(translate);
        this.translate = translate;
        this.debounce = debounce ?? TimeSpan.FromMilliseconds(400);
        this.requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(4);
        if (this.debounce < TimeSpan.Zero || this.requestTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(debounce));
        worker = Task.Run(RunAsync);
    }

    public event Action<ContextualPreviewUpdate>? Changed;

    public void Submit(Guid id, string text)
    {
        if (id == Guid.Empty || string.IsNullOrWhiteSpace(text)) return;
        CancellationTokenSource? cancellation = null;
        lock (gate)
        {
            if (disposal != null) return;
            if (utterance != id)
            {
                Clear();
                utterance = id;
                epoch++;
                attempts = 0;
                attemptedSource = "";
                cancellation = preserveActive ? null : active;
            }
            else if (!text.StartsWith(source, StringComparison.Ordinal))
            {
                // Same utterance, but the text no longer begins with the previous source, e.g. "a
                // b c" revised to "a b x", so it is treated as rewritten. A pure extension like "a
                // b c d" keeps the epoch so an in-flight result can still publish.
                Clear();
                epoch++;
                cancellation = preserveActive ? null : active;
            }
            source = text;
            if (Eligible(text) && attempts < 2) pending.Writer.TryWrite(true);
        }
        // Cancelled outside the lock because Cancel runs token callbacks synchronously.
        Cancel(cancellation);
    }

    public void Retire(Guid? id = null, bool cancelActive = true)
    {
        CancellationTokenSource? cancellation;
        lock (gate)
        {
            if (disposal != null) return;
            if (id != null && utterance != id) return;
            Clear();
            utterance = Guid.Empty;
            epoch++;
            source = attemptedSource = "";
            attempts = 0;
            if (!cancelActive && active != null) preserveActive = true;
            cancellation = cancelActive ? active : null;
        }
        Cancel(cancellation);
    }

    private static bool Eligible(string text)
    {
        // Null separators split on whitespace; the text needs 48 to 4000 characters and at least
        // eight words, so 60 characters in seven words are not sent.
        int words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return text.Length is >= 48 and <= 4000 && words >= 8;
    }

    private void Emit(string target, string text)
    {
        try
        {
            // Runs while gate is held; handler exceptions are swallowed so they cannot break
            // Submit or the worker. Revision rises on every update, blanks included.
            Changed?.Invoke(new ContextualPreviewUpdate(utterance, ++revision, target, text));
        }
        catch
        {
        }
    }

    private void Clear()
    {
        // An empty language and text tells listeners to drop the shown preview.
        if (published) Emit("", "");
        published = false;
    }

    private static void Cancel(CancellationTokenSource? cancellation)
    {
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private async Task RunAsync()
    {
        try
        {
            while (await pending.Reader.WaitToReadAsync(stop.Token).ConfigureAwait(false))
            {
                while (pending.Reader.TryRead(out _)) { }
                await Task.Delay(debounce, stop.Token).ConfigureAwait(false);
                using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    request.CancelAfter(requestTimeout);
                    Guid id;
                    long version;
                    string text;
                    lock (gate)
                    {
                        // Signals that arrived during the debounce are discarded because the
                        // snapshot below already reads the newest source; continue here also
                        // disposes request.
                        while (pending.Reader.TryRead(out _)) { }
                        if (disposal != null || utterance == Guid.Empty || attempts >= 2 ||
                            !Eligible(source) || source == attemptedSource)
                            continue;
                        id = utterance;
                        version = epoch;
                        text = source;
                        attempts++;
                        attemptedSource = text;
                        active = request;
                        preserveActive = false;
                    }
                    try
                    {
                        // Any failure or timeout from translate is swallowed unless the preview is
                        // stopping, so the loop keeps serving later text.
                        IReadOnlyList<ContextualPreviewTranslation> results = await translate(text, request.Token).ConfigureAwait(false);
                        lock (gate)
                        {
                            // A result for "a b c" is kept if the source is now "a b c d", but
                            // dropped after a rewrite, retirement, timeout or cancellation.
                            if (disposal != null || request.IsCancellationRequested || utterance != id ||
                                epoch != version || !source.StartsWith(text, StringComparison.Ordinal))
                                continue;
                            foreach (ContextualPreviewTranslation result in results)
                            {
                                if (disposal != null || utterance != id || epoch != version) break;
                                if (string.IsNullOrWhiteSpace(result.TargetLanguage) ||
                                    string.IsNullOrWhiteSpace(result.Text)) continue;
                                published = true;
                                Emit(result.TargetLanguage, result.Text);
                            }
                        }
                    }
                    catch (Exception) when (!stop.IsCancellationRequested)
                    {
                    }
                    finally
                    {
                        lock (gate)
                        {
                            // Clears active only if a newer request has not replaced it.
                            if (ReferenceEquals(active, request))
                            {
                                active = null;
                                preserveActive = false;
                            }
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Setting disposal under gate makes Submit and Retire return early; repeated calls share
        // one task.
        lock (gate) return new(disposal ??= Task.Run(DisposeCoreAsync));
    }

    private async Task DisposeCoreAsync()
    {
        await stop.CancelAsync().ConfigureAwait(false);
        pending.Writer.TryComplete();
        // stop is disposed only after the worker ends, because the worker still reads its token.
        await worker.ConfigureAwait(false);
        stop.Dispose();
    }
}

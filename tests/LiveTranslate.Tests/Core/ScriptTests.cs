/*
 * Tests script-following translation: ScriptAlignmentEngine matches recognized final lines to
 * script segments and picks a route, prepared text or live translation with script context, and
 * ScriptTranslationPreparationService fills in prepared translations through an
 * IContextualTranslationProvider ahead of time. Script builds a profile from lines, attaching a
 * Vietnamese prepared translation to each index the callback answers for.
 */
using System.Collections.Concurrent;
using LiveTranslate.Core;
using static LiveTranslate.Core.ScriptTranslationRoute;

namespace LiveTranslate.Tests.Core;

public class ScriptTests
{
    private static readonly string[] Lines =
    [
        "Good morning everyone and welcome to our annual meeting.",
        "Today we will review the results of the third quarter.",
        "Our revenue grew by 12.5 percent compared to last year.",
        "Thank you all for your attention and support.",
    ];

    private const string OffScript = "Let me grab some water quickly";

    /// <summary>
    /// Segments come from ScriptSegmentation.Create; a null callback or a null result leaves that
    /// segment without a Vietnamese translation for preparation to fill.
    /// </summary>
    private static ScriptTranslationProfile Script(string[] lines, Func<int, ScriptPreparedTranslation?>? prepared = null) =>
        new(Guid.NewGuid(), "Talk", "", "fixed", "en", ["vi"], [],
            ScriptSegmentation.Create(lines, "hash").Select((segment, index) => segment with
            {
                PreparedTranslations = prepared?.Invoke(index) is { } value
                    ? new Dictionary<string, ScriptPreparedTranslation> { ["vi"] = value }
                    : new Dictionary<string, ScriptPreparedTranslation>()
            }).ToArray(),
            null, new ScriptMatchingSettings(), "translate", true, true, false, true,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);

    /// <summary>
    /// Every segment has prepared text, so only the alignment state decides whether to translate
    /// live.
    /// </summary>
    private static ScriptAlignmentEngine Engine() => new(Script(Lines, _ => new("bản dịch", "ai", 1)));

    private sealed class Translator(Func<ContextualTranslationRequest, string> reply) : IContextualTranslationProvider
    {
        /// <summary>
        /// Records each request in a thread-safe queue so tests can count calls and inspect retry
        /// fields; the reply function supplies the text.
        /// </summary>
        public ConcurrentQueue<ContextualTranslationRequest> Requests { get; } = new();
        public Task<string> TranslateAsync(ContextualTranslationRequest request, CancellationToken cancellationToken)
        {
            Requests.Enqueue(request);
            return Task.FromResult(reply(request));
        }
    }

    [Fact]
    public void Alignment_uses_prepared_text_on_match_goes_off_script_and_recovers()
    {
        var engine = Engine();

        // The off-script line keeps segment 0 and routes live with off-script context; the next
        // scripted line matches but is reported as Recovering and translated live with script
        // context; only the following match returns to Prepared.
        var steps = new[] { Lines[0], OffScript, Lines[1], Lines[2] }.Select(engine.MatchFinal)
            .Select(result => (result.State, result.Route, result.Segment?.Sequence)).ToArray();

        Assert.Equal(new (ScriptAlignmentState, ScriptTranslationRoute, int?)[]
        {
            (ScriptAlignmentState.Matched, Prepared, 0),
            (ScriptAlignmentState.OffScript, LiveOffScriptContextual, 0),
            (ScriptAlignmentState.Recovering, LiveWithScriptContext, 1),
            (ScriptAlignmentState.Matched, Prepared, 2),
        }, steps);
        Assert.Equal(2, engine.Position);
    }

    [Fact]
    public void A_moved_decimal_point_matches_the_segment_but_never_reuses_its_prepared_text()
    {
        var engine = Engine();
        engine.MatchFinal(Lines[0]);
        engine.MatchFinal(Lines[1]);

        // Differs from the third line only in 12.5 against 1.25, so it matches segment 2 and
        // advances the position, but DynamicValuesDiffer forces live translation.
        var result = engine.MatchFinal("Our revenue grew by 1.25 percent compared to last year.");

        Assert.Equal((ScriptAlignmentState.Matched, LiveWithScriptContext, true, 2),
            (result.State, result.Route, result.DynamicValuesDiffer, engine.Position));
    }

    [Fact]
    public async Task Preparation_translates_pending_segments_keeps_manual_ones_and_leaves_nothing_pending()
    {
        var manual = new ScriptPreparedTranslation("Chào mừng (thủ công)", "manual", 3);
        var script = Script(["Welcome to the annual meeting.", "Revenue grew by 12 percent."],
            prepared: index => index == 0 ? manual : null);
        // Pads the reply with spaces; the expected stored text shows preparation trims it.
        var translator = new Translator(request => $" [vi] {request.SourceText} ");
        var progress = new ConcurrentQueue<ScriptPreparationProgress>();

        var prepared = await new ScriptTranslationPreparationService().PrepareAsync(script, null, translator, false,
            progress.Enqueue, CancellationToken.None);

        Assert.Equal(manual, prepared.Segments[0].PreparedTranslations["vi"]);
        // Stored with source "ai" and 1 as the third field, against the manual entry's 3.
        Assert.Equal(new ScriptPreparedTranslation("[vi] Revenue grew by 12 percent.", "ai", 1),
            prepared.Segments[1].PreparedTranslations["vi"]);
        // The manual segment is never sent to the translator.
        Assert.Single(translator.Requests);
        Assert.Equal(new ScriptPreparationProgress(1, 1, 0), progress.Last());
        Assert.Equal(0, ScriptTranslationPreparationService.Estimate(prepared, null).PendingTranslations);
    }

    [Fact]
    public async Task Preparation_retries_an_invalid_translation_with_feedback_and_drops_one_still_invalid()
    {
        var script = Script(["Ship 5 boxes today.", "Ship 7 boxes tomorrow."]);
        // First attempts omit the number; a retry, recognised by a non-empty PriorTranslation,
        // fixes only the sentence containing 5, so the second segment is still invalid after its
        // retry.
        var translator = new Translator(request =>
            request.PriorTranslation.Length > 0 && request.SourceText.Contains('5') ? "Giao 5 hộp" : "Giao hộp");
        var progress = new ConcurrentQueue<ScriptPreparationProgress>();

        var prepared = await new ScriptTranslationPreparationService().PrepareAsync(script, null, translator, false,
            progress.Enqueue, CancellationToken.None);

        Assert.Equal("Giao 5 hộp", prepared.Segments[0].PreparedTranslations["vi"].Text);
        // The still-invalid translation is dropped rather than stored, and the final progress
        // report counts one failure.
        Assert.False(prepared.Segments[1].PreparedTranslations.ContainsKey("vi"));
        Assert.Equal(1, progress.Last().Failed);
        // The retry carries the rejected text and feedback naming the missing 5.
        Assert.Contains(translator.Requests, request => request.PriorTranslation == "Giao hộp"
            && request.ValidationFeedback.Contains('5'));
    }
}

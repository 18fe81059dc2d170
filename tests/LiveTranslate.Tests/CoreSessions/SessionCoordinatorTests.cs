/*
 * Runs the quick and contextual session coordinators, and the mode coordinator that wraps one of
 * them, against fake capture, playback, recognition, translation and voice parts. Each test builds
 * a Parts rig, which creates coordinators and feeds their state, route and transcript events into
 * one shared queue that the assertions read back. A test starts a session, drives audio or
 * recognized speech through the fakes, and polls with Rig.Until until the effect appears. It then
 * stops the session and checks the states it passed through and whether every opened playback was
 * disposed.
 */
using System.Collections.Concurrent;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.CoreSessions;

/// <summary>One set of edge fakes plus everything the coordinators announced.</summary>
sealed class Parts
{
    /// <summary>
    /// Static, so every contextual coordinator and the mode test's domain switches use this same
    /// profile.
    /// </summary>
    public static readonly DomainTranslationProfile Domain = new(Guid.NewGuid(), "Test", "Tech", "en", [], [], [], [], [],
        new DomainAdvancedSettings(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
    public readonly Captures Captures = new();
    public readonly Playback Playback = new();
    public readonly SpeechTranslator Provider = new();
    public readonly Recognizer Recognizer = new();
    public readonly TextTranslator Translator = new();
    public readonly Voice Voice = new();
    /// <summary>
    /// All coordinators a rig watches write into this one queue, so their events interleave in the
    /// order they were raised. A concurrent queue lets the handlers enqueue while a test reads the
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<object> events = new();

    /// <summary>
    /// Quick and contextual coordinators share this rig's Captures and Playback, so capture and
    /// playback counts cover both when a mode test uses each. Only quick uses Provider, and only
    /// contextual uses Recognizer, Translator and Voice.
    /// </summary>
    public SessionCoordinator Quick() => Watch(new SessionCoordinator(new Devices(), Captures, Playback, new PassThrough(), Provider));
    /// <summary>
    /// A null script gives a domain-mode coordinator; a script gives script mode.
    /// </summary>
    public ContextualSessionCoordinator Contextual(ScriptTranslationProfile? script = null) => Watch(new ContextualSessionCoordinator(
        new Devices(), Captures, Playback, new PassThrough(), Recognizer, Translator, Voice, Domain, script));
    public ISessionCoordinator Make(string kind) => kind == "quick" ? Quick() : Contextual();
    /// <summary>
    /// Enqueue itself is the handler for all three events, so each update object is stored exactly
    /// as raised.
    /// </summary>
    private T Watch<T>(T session) where T : ISessionCoordinator
    {
        session.StateChanged += events.Enqueue;
        session.RouteChanged += events.Enqueue;
        session.TranscriptReceived += events.Enqueue;
        return session;
    }

    /// <summary>States in order, with immediate repeats folded.</summary>
    public SessionState[] States => events.OfType<SessionUpdate>().Select(u => u.State).Aggregate(new List<SessionState>(),
        (list, s) => { if (list.Count == 0 || list[^1] != s) list.Add(s); return list; }).ToArray();
    /// <summary>
    /// Last() throws if no state update was ever raised.
    /// </summary>
    public SessionUpdate LastUpdate => events.OfType<SessionUpdate>().Last();
    public bool RouteWas(Guid route, RouteState state) => events.OfType<SessionRouteUpdate>().Any(u => u.RouteId == route && u.State == state);
    /// <summary>
    /// IsSource is false only for translated transcripts, so recognized source text never counts
    /// here.
    /// </summary>
    public bool Translated(string text) => events.OfType<SessionTranscriptUpdate>().Any(t => !t.Transcript.IsSource && t.Transcript.Text == text);

    /// <summary>Makes translated audio: quick hears captured audio, contextual a spoken final.</summary>
    public void Speak(ISessionCoordinator session, string text = "hello world")
    {
        // Contextual sessions translate recognized text, so they also need a spoken final.
        // Captures.Last is the newest started capture, so Speak must follow a StartAsync.
        if (session is ContextualSessionCoordinator) Recognizer.Last!.Say(text);
        Captures.Last.Send(3);
    }
}

public class SessionCoordinatorTests
{
    /// <summary>
    /// Every request captures from line-1, the source the resume test contrasts with line-2.
    /// </summary>
    private static SessionStartRequest Request(params OutputRoute[] routes) => new("line-1", routes, true, "en");
    /// <summary>
    /// A single prepared entry maps "hello world" to the given Vietnamese text. A recognized "hello
    /// world" can therefore be answered from the script, and the Contextual_final test asserts that
    /// Translator never sees it in that case.
    /// </summary>
    private static ScriptTranslationProfile Script(string helloWorld) => new(Guid.NewGuid(), "S", "", "fixed", "en", ["vi"], [],
        [new(Guid.NewGuid(), 0, "hello world", new Dictionary<string, ScriptPreparedTranslation> { ["vi"] = new(helloWorld, "ai", 1) }, [], true)],
        null, new ScriptMatchingSettings(), "live", true, false, false, true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);

    [Fact]
    public async Task Quick_session_routes_translated_audio_then_pauses_resumes_and_stops()
    {
        var rig = new Parts(); var session = rig.Quick();
        var request = Request(Rig.Route("spk-1"));
        await session.StartAsync(request, "key");
        rig.Captures.Last.Send(5);
        // Both conditions are polled because audio and transcript arrive independently.
        await Rig.Until(() => rig.Playback.HeardOn("spk-1") > 0 && rig.Translated("xin chao"), "translated audio and text");

        await session.PauseAsync();
        Assert.Equal(SessionState.Paused, session.State);
        // StartAsync while paused resumes, and the capture list shows it opened line-1 a second
        // time.
        await session.StartAsync(request, "key");
        Assert.Equal(SessionState.Running, session.State);
        Assert.Equal(["line-1", "line-1"], rig.Captures.Started.Select(c => c.EndpointId));
        await session.StopAsync();

        Assert.Equal([SessionState.Connecting, SessionState.Running, SessionState.Pausing, SessionState.Paused,
            SessionState.Connecting, SessionState.Running, SessionState.Stopping, SessionState.Stopped], rig.States);
        // Equal open and dispose counts show that pause, resume and stop leaked no playback.
        Assert.Equal(rig.Playback.Opened, rig.Playback.Disposed);
    }

    [Fact]
    public async Task Mode_switches_coordinators_only_while_stopped()
    {
        var rig = new Parts();
        await using var mode = new ModeSessionCoordinator(rig.Quick());
        await mode.SelectAsync(rig.Contextual());
        await mode.StartAsync(Request(Rig.Route("spk-1")), "key");
        Assert.Equal(SessionState.Running, mode.State);
        // Zero connects proves the contextual coordinator was the one started, not the wrapped
        // quick one.
        Assert.Equal(0, rig.Provider.Connects);
        // Switching coordinators is refused while running; switching domain is allowed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => mode.SelectAsync(null));
        await mode.SwitchDomainAsync(Parts.Domain);
        await mode.StopAsync();

        // Selecting null goes back to the quick coordinator the mode was built with, as the single
        // Provider connect below shows. That coordinator refuses a domain switch.
        await mode.SelectAsync(null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => mode.SwitchDomainAsync(Parts.Domain));
        await mode.StartAsync(Request(Rig.Route("spk-1")), "key");
        Assert.Equal((SessionState.Running, 1), (mode.State, rig.Provider.Connects));
        await mode.StopAsync();
        Assert.Equal(SessionState.Stopped, mode.State);
    }

    /// <summary>
    /// Without a script, the fake translator's default answer wraps the source as VI(...).
    /// </summary>
    [Theory, InlineData(false, "VI(hello world)"), InlineData(true, "xin chao the gioi")]
    public async Task Contextual_final_is_translated_spoken_and_played(bool scripted, string expected)
    {
        var rig = new Parts();
        var session = rig.Contextual(scripted ? Script(expected) : null);
        await session.StartAsync(Request(Rig.Route("spk-1")), "key");
        rig.Speak(session);
        await Rig.Until(() => rig.Translated(expected) && rig.Playback.HeardOn("spk-1") > 0, "translation played");
        await session.StopAsync();

        Assert.Contains(expected, rig.Voice.Spoken);
        Assert.Equal(!scripted, rig.Translator.Sources.Contains("hello world"));
        Assert.Equal(SessionState.Stopped, session.State);
    }

    /// <summary>
    /// In domain mode "room 42" fails validation twice and each empty translation fails it too; in
    /// script mode nothing is validated, so the empty translations take their own path; its
    /// final, back from off script, is translated live.
    /// </summary>
    [Theory, InlineData(false), InlineData(true)]
    public async Task Contextual_target_goes_on_after_failed_and_empty_translations(bool scripted)
    {
        var rig = new Parts();
        // boom makes the translator throw, room 42 returns text the domain check rejects, and each
        // hush line returns an empty translation. Everything else is wrapped as VI(...).
        rig.Translator.Answer = source => source switch
        {
            "boom" => throw new IOException("translator down"),
            "room 42" => "VI(room)",
            _ when source.StartsWith("hush") => "",
            _ => "VI(" + source + ")"
        };
        var session = rig.Contextual(scripted ? Script("xin chao the gioi") : null);
        await session.StartAsync(Request(Rig.Route("spk-1")), "key");
        // Each hush source is one x longer than the last, so all 42 sources are distinct and the
        // Contains wait below identifies each one.
        foreach (var text in new[] { "boom", "room 42" }.Concat(Enumerable.Range(0, 40).Select(i => "hush " + new string('x', i + 1))))
        {
            rig.Recognizer.Last!.Say(text);
            // Waiting per final keeps them from overlapping, so each failure is handled before the
            // next is spoken.
            await Rig.Until(() => rig.Translator.Sources.Contains(text), text);
        }
        rig.Speak(session);
        await Rig.Until(() => rig.Translated("VI(hello world)") && rig.Playback.HeardOn("spk-1") > 0, "translation played");
        await session.StopAsync();
        // Only script mode lets VI(room) through, because domain validation rejects it.
        Assert.Equal(scripted, rig.Translated("VI(room)"));
    }

    [Fact]
    public async Task Stop_during_start_never_opens_the_source_and_frees_it_for_the_next_start()
    {
        var rig = new Parts(); var session = rig.Quick();
        // A gate with no release holds the provider connect, keeping the session in Connecting.
        rig.Provider.ConnectGate = new();
        var start = session.StartAsync(Request(Rig.Route("spk-1")), "key");
        await Rig.Until(() => session.State == SessionState.Connecting, "connecting");
        await session.StopAsync();
        // Stop cancels the pending start instead of letting it finish.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);
        Assert.Equal((SessionState.Stopped, 0), (session.State, rig.Captures.Started.Count));
        Assert.DoesNotContain(SessionState.Running, rig.States);

        // Clearing the gate shows the stopped start left nothing held, so a fresh start runs
        // normally.
        rig.Provider.ConnectGate = null;
        await session.StartAsync(Request(Rig.Route("spk-1")), "key");
        Assert.Equal(SessionState.Running, session.State);
        await session.StopAsync();
    }

    [Theory, InlineData("consent"), InlineData("model"), InlineData("endpoint"), InlineData("target")]
    public async Task Quick_start_refuses_bad_requests_before_opening_anything(string fault)
    {
        var rig = new Parts(); var session = rig.Quick();
        // Each fault alters one field: audio consent off, an unknown model, an unlisted speaker,
        // or the unexpected target de.
        var request = fault switch
        {
            "consent" => Request(Rig.Route("spk-1")) with { AudioConsent = false },
            "model" => Request(Rig.Route("spk-1", model: "other")),
            "endpoint" => Request(Rig.Route("spk-9")),
            _ => Request(Rig.Route("spk-1", target: "de")),
        };
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync(request, "key"));
        // Idle with zero counts shows validation happens before any capture, playback or connect.
        Assert.Equal((SessionState.Idle, 0, 0, 0), (session.State, rig.Captures.Started.Count, rig.Playback.Opened, rig.Provider.Connects));
    }

    [Theory, InlineData("quick"), InlineData("contextual")]
    public async Task Failed_output_is_retired_while_the_other_route_keeps_playing(string kind)
    {
        var rig = new Parts(); var session = rig.Make(kind);
        var (good, bad) = (Rig.Route("spk-1"), Rig.Route("spk-2"));
        await session.StartAsync(Request(good, bad), "key");
        // The output fails before any audio, so the first playback attempt on spk-2 hits the
        // failure.
        rig.Playback.Fail("spk-2");
        rig.Speak(session);
        await Rig.Until(() => rig.RouteWas(bad.Id, RouteState.Error) && session.State == SessionState.PartiallyRunning &&
            rig.Playback.HeardOn("spk-1") > 0, "bad route retired, partially running");

        // The count is taken before the second phrase, so growth past it proves spk-1 still plays
        // after spk-2 was retired.
        var heard = rig.Playback.HeardOn("spk-1");
        rig.Speak(session, "second phrase");
        await Rig.Until(() => rig.Playback.HeardOn("spk-1") > heard, "good route still plays");
        await session.StopAsync();
        Assert.Equal(SessionState.Stopped, session.State);
        Assert.False(rig.RouteWas(good.Id, RouteState.Error));
    }

    [Theory, InlineData("quick"), InlineData("contextual")]
    public async Task Source_lost_unasked_faults_the_session_as_an_input_failure(string kind)
    {
        var rig = new Parts(); var session = rig.Make(kind);
        await session.StartAsync(Request(Rig.Route("spk-1")), "key");
        rig.Captures.Last.Lose();
        // The timeout turns a session that never ends into a test failure instead of a hang.
        await session.Completion.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((SessionState.Faulted, SessionFailureOrigin.AudioInput), (session.State, rig.LastUpdate.FailureOrigin));
        // Playbacks are disposed even when the session ends by fault.
        Assert.Equal(rig.Playback.Opened, rig.Playback.Disposed);
    }

    [Theory, InlineData("quick"), InlineData("contextual")]
    public async Task Resume_refuses_another_source_and_stays_paused(string kind)
    {
        var rig = new Parts(); var session = rig.Make(kind);
        var request = Request(Rig.Route("spk-1"));
        await session.StartAsync(request, "key");
        await session.PauseAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync(request with { SourceEndpointId = "line-2" }, "key"));
        // One started capture shows the refused resume opened nothing.
        Assert.Equal((SessionState.Paused, 1), (session.State, rig.Captures.Started.Count));
        await session.StopAsync();
        Assert.Equal(SessionState.Stopped, session.State);
    }
}

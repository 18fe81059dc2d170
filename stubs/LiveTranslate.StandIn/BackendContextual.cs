// Stand-in for the backend's contextual translation services: translate, speech (WAV and framed
// stream), glossary preparation and script embeddings. Every answer is computed from the request:
// the "translation" names the target language and echoes the words reversed, speech is one tone
// per character, and embeddings hash the text's character trigrams.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiveTranslate.StandIn;

internal static class BackendContextual
{
    private const string TranslationStreamType = "application/vnd.livetranslate.translation-stream.v1";
    private const string TtsStreamType = "application/vnd.livetranslate.tts-stream";
    private const int SampleRate = 24_000;

    /// <summary>Glossaries prepared per (account, profile, target language), applied when a
    /// translate request asks for the profile's glossary.</summary>
    private static readonly ConcurrentDictionary<(string UserId, string ProfileId, string Target), Term[]> Glossaries = new();

    private sealed record Term(string? Source, string? Target, string? Type);
    private sealed record ProperName(string? Name, string? StandardForm);

    private sealed record TranslateRequest(string? SessionId, string? Mode, string? SourceText, string? SourceLanguage,
        string? TargetLanguage, Term[]? Terms, ProperName[]? ProperNames, string[]? DoNotTranslate, bool UseGlossary,
        string? ProfileId);

    private sealed record TranslationResult(string Text, double BackendFirstTextDeltaMs);
    private sealed record StreamError(int StatusCode, string Message);

    private sealed record SpeechRequest(string? SessionId, string? Mode, string? TargetLanguage, string? Text, string? VoiceId,
        double? SpeakingRate, JsonElement? Quality);

    // Written with default (PascalCase) names: the client reads these two frames without web options.
    private sealed record TtsStart(int Version, string Model, string VoiceId, int SampleRate, int Channels, string Encoding);
    private sealed record TtsStatistics(int RetryCount, TtsTiming BackendTiming);
    private sealed record TtsTiming(double ResponseHeadersMs, double? FirstPcmMs, double ReaderActiveMs, double ConsumerPausedMs);

    private sealed record GlossaryRequest(string? SessionId, string? ProfileId, string? SourceLanguage, string? TargetLanguage,
        Term[]? Entries, ProperName[]? ProperNames, string[]? DoNotTranslate);
    private sealed record GlossaryPrepared(string ProfileId, string TargetLanguage, int EntryCount, int ProperNameCount,
        int DoNotTranslateCount);

    private sealed record EmbeddingsRequest(string? SessionId, string? TargetLanguage, string[]? Texts, string? Mode);
    private sealed record EmbeddingsResult(float[][] Vectors);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/translation/contextual/translate", (HttpRequest request, TranslateRequest body) =>
            Authorize(request, out var account) ?? Translate(request, account!, body));
        app.MapPost("/api/translation/contextual/speech", (HttpRequest request, SpeechRequest body) =>
            Authorize(request, out _) ?? SpeechWave(body));
        app.MapPost("/api/translation/contextual/speech/stream", (HttpRequest request, SpeechRequest body) =>
            Authorize(request, out _) ?? SpeechStream(body));
        app.MapPost("/api/translation/contextual/glossary/prepare", (HttpRequest request, GlossaryRequest body) =>
            Authorize(request, out var account) ?? PrepareGlossary(account!, body));
        app.MapPost("/api/translation/contextual/script/embeddings", (HttpRequest request, EmbeddingsRequest body) =>
            Authorize(request, out _) ?? Embed(body));
    }

    /// <summary>Null when the caller is signed in and holds an active paid or test session.</summary>
    private static IResult? Authorize(HttpRequest request, out SignInAccount? account)
    {
        account = BackendStandIn.Caller(request);
        if (account is null) return BackendStandIn.Unauthorized();
        return BackendStandIn.Sessions.HasActiveTranslation(account.UserId) ? null
            : BackendStandIn.Error(403, "TRANSLATION_FORBIDDEN", "Tài khoản không có phiên dịch đang hoạt động.");
    }

    private static IResult Translate(HttpRequest request, SignInAccount account, TranslateRequest body)
    {
        var started = Stopwatch.GetTimestamp();
        if (string.IsNullOrWhiteSpace(body.SourceText) || string.IsNullOrWhiteSpace(body.TargetLanguage))
            return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu câu nguồn hoặc ngôn ngữ đích.");
        var terms = (body.Terms ?? []).AsEnumerable();
        if (body.UseGlossary && body.ProfileId is { } profile && Glossaries.TryGetValue((account.UserId, profile, body.TargetLanguage.ToLowerInvariant()), out var prepared))
            terms = terms.Concat(prepared);
        var text = $"[{body.TargetLanguage}] {Transform(body.SourceText, terms, body.ProperNames ?? [], body.DoNotTranslate ?? [])}";
        var result = new TranslationResult(text, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        if (!request.Headers.Accept.ToString().Contains(TranslationStreamType, StringComparison.OrdinalIgnoreCase))
            return Results.Json(result);
        // Framed reply: one first-text notification (protocol version 1), then the result frame.
        return Results.Stream(async stream =>
        {
            await WriteFrameAsync(stream, 1, [1]);
            await WriteFrameAsync(stream, 2, JsonSerializer.SerializeToUtf8Bytes(result, JsonSerializerOptions.Web));
        }, TranslationStreamType);
    }

    /// <summary>
    /// Glossary terms and proper names are replaced by their target forms and kept, as are
    /// do-not-translate words and anything with a digit; every other word is reversed.
    /// </summary>
    private static string Transform(string source, IEnumerable<Term> terms, IEnumerable<ProperName> names, IEnumerable<string> keep)
    {
        var replacements = terms.Where(term => !string.IsNullOrWhiteSpace(term.Source) && !string.IsNullOrWhiteSpace(term.Target))
            .Select(term => (From: term.Source!, To: term.Target!))
            .Concat(names.Where(name => !string.IsNullOrWhiteSpace(name.Name) && !string.IsNullOrWhiteSpace(name.StandardForm))
                .Select(name => (From: name.Name!, To: name.StandardForm!)))
            .OrderByDescending(pair => pair.From.Length).ToArray();
        var text = source;
        foreach (var (from, to) in replacements)
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(from)}(?!\w)", to.Replace("$", "$$"), RegexOptions.IgnoreCase);
        var kept = new HashSet<string>(replacements.Select(pair => pair.To).Concat(keep)
            .SelectMany(phrase => phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)), StringComparer.OrdinalIgnoreCase);
        return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => kept.Contains(word.Trim(Punctuation)) || word.Any(char.IsDigit) ? word : ReverseWord(word)));
    }

    private static readonly char[] Punctuation = ".,;:!?\"'()[]".ToCharArray();

    /// <summary>Reverses the letters of a word by text element (so accents stay on their letter),
    /// leaving surrounding punctuation in place.</summary>
    private static string ReverseWord(string word)
    {
        var core = word.Trim(Punctuation);
        if (core.Length == 0) return word;
        var start = word.IndexOf(core, StringComparison.Ordinal);
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(core);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
        elements.Reverse();
        return word[..start] + string.Concat(elements) + word[(start + core.Length)..];
    }

    private static IResult SpeechWave(SpeechRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.Text)) return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu câu cần đọc.");
        var pcm = Tones(body.Text, body.SpeakingRate ?? 1);
        var wav = new byte[44 + pcm.Length];
        "RIFF"u8.CopyTo(wav);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        "data"u8.CopyTo(wav.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), pcm.Length);
        pcm.CopyTo(wav.AsSpan(44));
        return Results.Bytes(wav, "audio/wav");
    }

    private static IResult SpeechStream(SpeechRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.Text)) return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu câu cần đọc.");
        var started = Stopwatch.GetTimestamp();
        var pcm = Tones(body.Text, body.SpeakingRate ?? 1);
        // The client checks the Start frame's model against the quality it asked for.
        var highFidelity = body.Quality is { } quality && (quality.ValueKind == JsonValueKind.Number ? quality.GetInt32() == 1
            : string.Equals(quality.GetString(), "HighFidelity", StringComparison.OrdinalIgnoreCase));
        var start = new TtsStart(1, highFidelity ? "gemini-3.8-flash-tts" : "gemini-3.8-flash-lite-tts",
            string.IsNullOrWhiteSpace(body.VoiceId) ? "Kore" : body.VoiceId, SampleRate, 1, "PCM16LE");
        return Results.Stream(async stream =>
        {
            // Frame kinds: 1 start, 2 audio (int32 sequence + PCM), 3 complete, 5 statistics.
            await WriteFrameAsync(stream, 1, JsonSerializer.SerializeToUtf8Bytes(start));
            var headers = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            const int chunk = 4800;
            var sequence = 0;
            double? firstPcm = null;
            for (var offset = 0; offset < pcm.Length; offset += chunk, sequence++)
            {
                var length = Math.Min(chunk, pcm.Length - offset);
                var frame = new byte[4 + length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, sequence);
                pcm.AsSpan(offset, length).CopyTo(frame.AsSpan(4));
                await WriteFrameAsync(stream, 2, frame);
                firstPcm ??= Math.Max(headers, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
            var active = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            await WriteFrameAsync(stream, 5, JsonSerializer.SerializeToUtf8Bytes(new TtsStatistics(0, new TtsTiming(headers, firstPcm, active, 0))));
            var complete = new byte[12];
            BinaryPrimitives.WriteInt32LittleEndian(complete, sequence);
            BinaryPrimitives.WriteInt64LittleEndian(complete.AsSpan(4), pcm.Length);
            await WriteFrameAsync(stream, 3, complete);
        }, TtsStreamType);
    }

    /// <summary>
    /// 24 kHz mono 16-bit PCM: a short tone per character, its pitch taken from the character,
    /// and a pause for spaces and punctuation; a faster speaking rate shortens both.
    /// </summary>
    private static byte[] Tones(string text, double speakingRate)
    {
        var rate = double.IsFinite(speakingRate) ? Math.Clamp(speakingRate, 0.5, 2) : 1;
        int Samples(double seconds) => (int)(seconds / rate * SampleRate);
        var samples = new List<short>();
        var enumerator = StringInfo.GetTextElementEnumerator(text.Length > 1000 ? text[..1000] : text);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (char.IsWhiteSpace(element[0]) || char.IsPunctuation(element[0]))
            {
                samples.AddRange(new short[Samples(char.IsWhiteSpace(element[0]) ? 0.06 : 0.12)]);
                continue;
            }
            var frequency = 220 * Math.Pow(2, char.ConvertToUtf32(element, 0) % 24 / 12.0);
            var count = Samples(0.08);
            var fade = Math.Min(count / 2, SampleRate / 200);
            for (var index = 0; index < count; index++)
            {
                var envelope = Math.Min(1, Math.Min(index, count - 1 - index) / (double)Math.Max(1, fade));
                samples.Add((short)(8000 * envelope * Math.Sin(2 * Math.PI * frequency * index / SampleRate)));
            }
            samples.AddRange(new short[Samples(0.015)]);
        }
        if (samples.Count == 0) samples.AddRange(new short[Samples(0.1)]);
        var pcm = new byte[samples.Count * 2];
        for (var index = 0; index < samples.Count; index++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), samples[index]);
        return pcm;
    }

    private static IResult PrepareGlossary(SignInAccount account, GlossaryRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.ProfileId) || string.IsNullOrWhiteSpace(body.TargetLanguage))
            return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu hồ sơ hoặc ngôn ngữ đích.");
        var entries = (body.Entries ?? []).Where(entry => !string.IsNullOrWhiteSpace(entry.Source)).ToArray();
        Glossaries[(account.UserId, body.ProfileId, body.TargetLanguage.ToLowerInvariant())] = entries;
        return Results.Json(new GlossaryPrepared(body.ProfileId, body.TargetLanguage, entries.Length,
            body.ProperNames?.Length ?? 0, body.DoNotTranslate?.Length ?? 0));
    }

    /// <summary>A 64-dimension unit vector of hashed, lower-cased character trigrams; the same text
    /// always gives the same vector and similar texts give close ones.</summary>
    private static IResult Embed(EmbeddingsRequest body)
    {
        if (body.Texts is not { Length: > 0 } texts) return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu văn bản.");
        return Results.Json(new EmbeddingsResult(texts.Select(text =>
        {
            var vector = new float[64];
            var padded = $"  {(text ?? "").ToLowerInvariant()} ";
            for (var index = 0; index + 3 <= padded.Length; index++)
            {
                var hash = 2166136261u;
                foreach (var character in padded.AsSpan(index, 3)) hash = (hash ^ character) * 16777619u;
                vector[hash % 64] += (hash & 0x100) == 0 ? 1 : -1;
            }
            if (vector.All(value => value == 0)) vector[0] = 1;
            var norm = MathF.Sqrt(vector.Sum(value => value * value));
            return vector.Select(value => value / norm).ToArray();
        }).ToArray()));
    }

    /// <summary>The framing both binary streams share: one kind byte, an Int32 little-endian
    /// payload length, the payload; flushed per frame.</summary>
    private static async Task WriteFrameAsync(Stream stream, byte kind, byte[] payload)
    {
        var header = new byte[5];
        header[0] = kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header);
        await stream.WriteAsync(payload);
        await stream.FlushAsync();
    }
}

/*
 * Decides when a speaker's turn has ended, using frame loudness together with the latest
 * transcription text. ObserveTranscript turns each partial transcript into flags: whether there is
 * text, whether it ends a sentence, and whether it could end a clause. ObserveAudio and
 * TryEndAtResumedPause add up speech and quiet samples. They close the turn once enough quiet
 * follows enough speech, and the quiet needed shrinks as those flags get stronger. All state sits
 * behind one lock and is cleared by Reset. After a boundary closed here, one final transcript is
 * absorbed without clearing the audio counts.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

/// <summary>Immutable speech snapshot taken at a turn boundary.</summary>
internal sealed record GeminiTurnObservation(double SpeechMs, double QuietMs, bool HasHypothesis, bool SentenceComplete, bool Requested);

/// <summary>
/// A local silence-based turn boundary for Gemini transcription. A snapshot can carry the
/// recognizer state so the owner can close or keep the turn.
/// </summary>
internal sealed class GeminiTranscriptionTurnDetector
{
    private readonly bool preferShortRecognizedTurns;
    private readonly bool preferClausePauses;
    private readonly bool englishClauseGuards;
    /// <summary>
    /// Every method that reads or writes the fields below holds this lock, so transcript and audio
    /// calls made on different threads update them together.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Counts are in samples: speechSamples adds up every loud frame in the turn, and quietSamples
    /// holds only the current unbroken run of quiet.
    /// </summary>
    private long speechSamples;
    private long quietSamples;
    private bool hasHypothesis;
    private bool sentenceComplete;
    private bool progressRequested;
    private bool clauseHypothesis;
    /// <summary>
    /// Set when this detector closed a turn itself, so that the next final transcript is treated as
    /// belonging to that closed turn.
    /// </summary>
    private bool boundaryFinalPending;
    /// <summary>
    /// Terms whose beginning at the end of a hypothesis keeps the clause open.
    /// </summary>
    private readonly IReadOnlyList<string>? protectedVocabulary;
    public GeminiTranscriptionTurnDetector(
        bool preferShortRecognizedTurns = false,
        bool preferClausePauses = false,
        IReadOnlyList<string>? protectedVocabulary = null,
        bool englishClauseGuards = false)
    {
        this.preferShortRecognizedTurns = preferShortRecognizedTurns;
        this.preferClausePauses = preferClausePauses;
        this.protectedVocabulary = protectedVocabulary;
        this.englishClauseGuards = englishClauseGuards;
    }

    internal void ObserveTranscript(string text, bool final)
    {
        lock (gate)
        {
            if (final)
            {
                if (boundaryFinalPending)
                {
                    // Only the text flags are cleared, so speech and quiet already counted after
                    // the local boundary carry over into the next turn.
                    boundaryFinalPending = false;
                    hasHypothesis = clauseHypothesis = sentenceComplete = false;
                    return;
                }
                // A final transcript with no local boundary pending ends the turn outright and
                // also zeroes the sample counts.
                Reset();
                return;
            }
            hasHypothesis = !string.IsNullOrWhiteSpace(text);
            // Closing quotes and brackets are trimmed first, so text ending in a period followed
            // by a closing quote still counts as a complete sentence.
            var trimmed = text.TrimEnd().TrimEnd('"','\'',')',']','）','”','’');
            sentenceComplete = trimmed.Length > 0 && trimmed[^1] is '.' or '?' or '!' or '。' or '？' or '！';
            // A null separator array splits on any whitespace.
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var lastWord = words.LastOrDefault()?.TrimEnd('.', ',', '!', '?', '。', '，', '！', '？') ?? "";
            // A clause ending needs at least 8 words, or 4 for a complete English sentence when
            // the English guards are on. The last word must not hold a digit or hyphen, must not
            // be a number or function word, and must not start a protected term.
            clauseHypothesis = (words.Length >= 8 || (englishClauseGuards && sentenceComplete && words.Length >= 4))
                && !lastWord.Any(char.IsDigit)
                && !lastWord.Contains('-')
                && !NumericEnding(lastWord)
                && !UnfinishedClauseEnding(lastWord)
                && (!englishClauseGuards || !EnglishUnfinishedEnding(lastWord))
                && !HasProtectedSuffix(text);
        }
    }

    internal bool ObserveAudio(AudioFrame frame, out GeminiTurnObservation? observation, bool observe = false)
    {
        static GeminiTurnObservation Snapshot(long speech, long quiet, bool hypothesis, bool complete, int rate, bool requested) =>
            new(1000.0 * speech / rate, 1000.0 * quiet / rate, hypothesis, complete, requested);
        observation = null;
        var rms = frame.MeasureRms();
        lock (gate)
        {
            // A pause of at least 200 ms that ends in non-quiet audio is reported with Requested
            // false. That same frame then resets quietSamples, so this call returns false.
            if (observe && rms > 0.003
                && quietSamples >= frame.Format.SampleRate * 0.2)
                observation = Snapshot(speechSamples, quietSamples, hasHypothesis,
                    sentenceComplete, frame.Format.SampleRate, false);
            // Three bands apply. At 0.006 or louder the frame counts as speech, at 0.003 or softer
            // it extends the quiet run, and in between it only breaks the quiet run.
            if (rms >= 0.006) { speechSamples += frame.SampleCount; quietSamples = 0; }
            else if (rms <= 0.003) quietSamples += frame.SampleCount;
            else quietSamples = 0;
            var fallbackWithoutHypothesis = !hasHypothesis && speechSamples >= frame.Format.SampleRate * 1.5;
            // The first matching rule sets the quiet needed. At 16000 Hz a complete sentence needs
            // 0.24 × 16000 = 3840 quiet samples. A turn with no hypothesis but 1.5 s of speech
            // waits 0.8 × 16000 = 12800.
            var required = ClausePauseReady(frame.Format.SampleRate) ? 0.2
                : sentenceComplete ? 0.24
                : progressRequested ? 0.4
                : preferShortRecognizedTurns && speechSamples >= frame.Format.SampleRate * 1.5 ? 0.4
                : fallbackWithoutHypothesis ? 0.8 : 0.6;
            // A turn closes only with a hypothesis or the no-hypothesis fallback, at least 160 ms
            // of speech, and the required quiet.
            if ((!hasHypothesis && !fallbackWithoutHypothesis) || speechSamples < frame.Format.SampleRate * 0.16
                || quietSamples < frame.Format.SampleRate * required) return false;
            if (observe)
                observation = Snapshot(speechSamples, quietSamples, hasHypothesis, sentenceComplete, frame.Format.SampleRate, true);
            Reset(boundaryRequested: true);
            return true;
        }
    }

    /// <summary>
    /// If a clause pause is ready but the speaker resumes with audible speech after at least
    /// 200 ms of quiet, close the boundary there so that quiet belongs to the closed segment.
    /// Returns false if not applicable (capability off, no clause pause ready).
    /// </summary>
    internal bool TryEndAtResumedPause(AudioFrame frame, out GeminiTurnObservation? observation)
    {
        observation = null;
        // This check runs before this frame's samples are counted, so the closed segment keeps its
        // whole quiet run and the loud frame is left for the next turn.
        if (!preferClausePauses || frame.MeasureRms() < 0.006) return false;
        lock (gate)
        {
            if (!ClausePauseReady(frame.Format.SampleRate)
                || quietSamples < frame.Format.SampleRate * 0.2) return false;
            observation = new GeminiTurnObservation(1000.0 * speechSamples / frame.Format.SampleRate, 1000.0 * quietSamples / frame.Format.SampleRate, hasHypothesis, sentenceComplete, true);
            Reset(boundaryRequested: true);
            return true;
        }
    }

    /// <summary>Standard's ~3 s phrase plus English's 1.5 s for a complete sentence.</summary>
    private bool ClausePauseReady(int sampleRate) =>
        preferClausePauses && preferShortRecognizedTurns && hasHypothesis && clauseHypothesis
        && speechSamples >= sampleRate * (englishClauseGuards && sentenceComplete ? 1.5 : 3.0);

    /// <summary>
    /// With boundaryRequested false this also cancels any pending final absorb.
    /// </summary>
    private void Reset(bool boundaryRequested = false)
    {
        speechSamples = quietSamples = 0;
        hasHypothesis = sentenceComplete = progressRequested = clauseHypothesis = false;
        boundaryFinalPending = boundaryRequested;
    }

    private bool HasProtectedSuffix(string text)
    {
        // Key keeps only letters and digits, uppercased, so spacing, punctuation and case do not
        // affect a match.
        static string Key(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var normalized = Key(text);
        // A vocabulary prefix only counts when it begins at a word start in the normalized text.
        var starts = new HashSet<int>();
        var index = 0;
        var inJoinedWord = false;
        // Combining marks do not end a word, so an accented letter stays joined to its word.
        // Spaces, punctuation and other symbols do end it.
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                if (!inJoinedWord) starts.Add(index);
                inJoinedWord = true;
                index++;
                continue;
            }
            var category = char.GetUnicodeCategory(c);
            if (category is not (System.Globalization.UnicodeCategory.NonSpacingMark
                or System.Globalization.UnicodeCategory.SpacingCombiningMark
                or System.Globalization.UnicodeCategory.EnclosingMark))
                inJoinedWord = false;
        }
        foreach (var value in protectedVocabulary ?? [])
        {
            var term = Key(value);
            // Only proper prefixes of 2 or more characters are tried, so a fully spoken term no
            // longer holds the clause open. For "start Trans" and the term "Translation", the text
            // becomes "STARTTRANS" with word starts {0, 5}. At length 5 the prefix "TRANS" begins
            // at 5, so the result is true.
            for (var length = 2; length < term.Length; length++)
                if (starts.Contains(normalized.Length - length)
                    && normalized.EndsWith(term[..length], StringComparison.Ordinal)) return true;
        }
        return false;
    }

    // Vietnamese number words: a boundary after them would split a spoken number.
    private static bool NumericEnding(string word) => word.ToLowerInvariant() is
        "một" or "hai" or "ba" or "bốn" or "tư" or "năm" or "sáu" or "bảy" or "tám" or "chín" or "mười"
        or "mươi" or "trăm" or "ngàn" or "nghìn" or "triệu" or "tỷ" or "phần" or "phẩy" or "chấm";

    // English endings that usually leave the clause unfinished.
    private static bool EnglishUnfinishedEnding(string word) => word.ToLowerInvariant() is
        "zero" or "one" or "two" or "three" or "four" or "five" or "six" or "seven" or "eight" or "nine" or "ten" or
        "eleven" or "twelve" or "thirteen" or "fourteen" or "fifteen" or "sixteen" or "seventeen" or "eighteen" or "nineteen" or
        "twenty" or "thirty" or "forty" or "fifty" or "sixty" or "seventy" or "eighty" or "ninety" or
        "hundred" or "thousand" or "million" or "billion" or "point" or
        "were" or "have" or "been" or "will" or "only" or "must" or "with" or "from" or "than" or
        "the" or "not" or "are" or "and" or "was" or "has" or "had" or "can" or "may" or "but" or "due" or "for" or "yet" or
        "can't" or "could" or "don't" or "being" or "would" or "might" or "means" or "after" or
        "cannot" or "hasn't" or "should" or "unless" or "before" or "invade" or "includes" or
        "haven't" or "without" or "doesn't" or "between" or "invades" or "differs" or
        "no" or "to" or "is" or "as" or "be" or "of" or "if" or "in" or "on" or "an" or "at" or "or" or "by" or "a";

    // Vietnamese function words that start rather than complete a thought.
    private static bool UnfinishedClauseEnding(string word) => word.ToLowerInvariant() is
        "không" or "chẳng" or "nhưng" or "trước" or "chưa" or "phải" or "đừng" or "hoặc" or "được" or "đang" or
        "bằng" or "nếu" or "đến" or "trừ" or "khi" or "cho" or "chỉ" or "thì" or "thể" or "của" or "với" or
        "tại" or "sau" or "cần" or "hơn" or "vẫn" or "và" or "là" or "mà" or "vì" or "để" or "đã" or "sẽ";

    internal bool RequestPendingTurn(int sampleRate)
    {
        lock (gate)
        {
            // Succeeds once per turn after 1.5 s of speech. The flag lowers the required quiet to
            // 0.4 s until Reset clears it.
            if (progressRequested || speechSamples < sampleRate * 1.5) return false;
            progressRequested = true;
            return true;
        }
    }
}

using System.Diagnostics;

namespace RalviNor.Core;

/// <summary>
/// Cleans up a recording that is still running.
///
/// <para>Once enough words lie behind a pause, they are cleaned up as a section while the rest is
/// still spoken, so finishing only has to deal with the last part of the recording.
/// <list type="bullet">
/// <item><see cref="SegmentPlanner.Continues"/> - if the next words continue the sentence, the
/// earlier section is taken out again and the sentence is cleaned as one (<see cref="Add"/>)</item>
/// <item><see cref="ICleanupEngine.ReadAheadAsync"/> - the prompt for the open rest is warmed
/// while the recording runs; a warming that has been superseded is dropped</item>
/// </list></para>
/// </summary>
public sealed class ChunkedDictation
{
    /// <summary>Samples that must come in beyond the last check before the next check runs.</summary>
    public static readonly int CheckInterval = ReadAheadMinimum;

    private const int Context = 48_000;

    /// <summary>A check only runs once at least this many samples lie behind the last cut.</summary>
    private const int ReadAheadMinimum = 32_000;

    /// <summary>Seconds before the end of the recording within which a boundary is not yet
    /// stable; also the width of the window searched before that.</summary>
    private const double StableMargin = 2.0;

    private const double MinimumReuse = 1.0;

    private readonly DictationPipeline pipeline;
    private readonly IWordRecognizer recognizer;
    private readonly PipelineOptions options;
    private readonly Action<string>? log;
    private readonly Lock gate = new();
    private readonly List<Group> groups = new();
    private readonly Stopwatch began = Stopwatch.StartNew();
    private readonly CancellationTokenSource cancellation = new();

    /// <summary>Samples from 0 already covered by a section.</summary>
    private int consumed;

    /// <summary>Fresh sample count at the last check - a new check is only worth it when
    /// <see cref="CheckInterval"/> more has come in.</summary>
    private int lastTried;

    /// <summary>Language of the whole text, from the first section.</summary>
    private string? languageCode;

    /// <summary>The recording has ended: no further check, no further section.</summary>
    private bool closed;

    /// <summary>Only one check over the open rest at a time - <see cref="FinishAsync"/> waits for
    /// it, because the rest must not be decided twice.</summary>
    private bool advancing;

    /// <summary>Observer count: how often a check has really run.</summary>
    private int checks;

    /// <summary>Of those, how often no boundary was found in a long open rest.</summary>
    private int checksWithoutCut;

    /// <summary>Highest background voice level the voice filter has reported so far; handed to
    /// each further check.</summary>
    private float? voiceLevel;

    /// <summary>Of the checks, how often the voice filter has muted part of the audio.</summary>
    private int checksMuted;

    /// <summary>Words of the open rest from the last check and where they are measured from -
    /// <see cref="FinishAsync"/> may reuse them instead of recognizing again. Null: nothing known.</summary>
    private IReadOnlyList<TimedWord>? openWords;
    private int openStart;
    private int openLength;

    /// <summary>Bumped whenever the open rest changes; the read-ahead of an already superseded open
    /// rest is dropped.</summary>
    private int readAheadVersion;

    /// <summary>Seconds of the rest taken over from the last check in <see cref="TimedRestText"/>.</summary>
    private double reusedSeconds;

    /// <summary>Subject line split off the first section in e-mail layout. Written in
    /// <see cref="Add"/>, read in <see cref="WithSubject"/> - always under the gate.</summary>
    private string? subject;

    /// <summary>
    /// Cleanup with a language model is configured - only then is the prompt read ahead, and
    /// short checks wait for the previous section to be done.
    /// </summary>
    private bool ReadsAhead => pipeline.Cleaner is not null && options.UseLlm;

    public ChunkedDictation(DictationPipeline pipeline, IWordRecognizer recognizer,
        PipelineOptions options, Action<string>? log = null)
    {
        this.pipeline = pipeline;
        this.recognizer = recognizer;
        this.options = options;
        this.log = log;
    }

    /// <summary>Sections decided so far - debug line for the host, also in the tests.</summary>
    public int SectionCount
    {
        get { using (gate.EnterScope()) return groups.Count; }
    }

    /// <summary>All sections decided so far have finished cleaning.</summary>
    public bool Idle
    {
        get
        {
            using (gate.EnterScope())
                return groups.Count == 0 || groups[^1].Result.IsCompleted;
        }
    }

    /// <summary>
    /// Checks the samples and decides as much as is needed at that point. <paramref name="samples"/>
    /// is the full recording including the open rest - that way the size only grows, no sample is
    /// left behind.
    /// </summary>
    public async Task AdvanceAsync(float[] samples)
    {
        using (gate.EnterScope())
        {
            if (closed || advancing) return;
            var fresh = samples.Length - consumed;
            // A check needs at least 32 000 samples (2 s at 16 kHz) behind the last cut and 32 000
            // more than the previous check saw; otherwise the same words would be recognized again
            // for nothing.
            if (fresh < ReadAheadMinimum || fresh < lastTried + CheckInterval) return;
            // Below five check intervals, a check only runs with a language model and once the
            // last section is done - its cleanup and the recognition would slow each other down.
            if (fresh < 5 * CheckInterval && (!ReadsAhead || (groups.Count > 0 && !groups[^1].Result.IsCompleted)))
                return;
            lastTried = fresh;
            advancing = true;
        }
        try
        {
            var start = consumed;
            // Recognition outside the lock.
            var words = await OpenWords(samples, start);
            if (words is null) return;
            string? open;
            int version;
            Task<DictationResult>? previous;
            using (gate.EnterScope())
            {
                checks++;
                // Cancel or FinishAsync may have closed the recording during recognition; deciding
                // a section now would add to groups after the final result is read.
                if (closed) return;
                var restLength = samples.Length - start;
                // Remember the words over whatever the check left open: FinishAsync may reuse
                // them instead of consulting the recognizer again.
                openWords = words;
                openStart = start;
                openLength = restLength;
                if (SegmentPlanner.CutPoint(words, restLength) is { } cut)
                {
                    var raw = SegmentPlanner.Text(words, 0, cut);
                    consumed = start + cut;
                    // Reset to 0 because fresh is now measured from the new consumed; the next
                    // check waits for a full interval behind the cut.
                    lastTried = 0;
                    if (raw.Length > 0) Add(raw);
                    var shift = cut / (double)SegmentPlanner.SampleRate;
                    // Cut point is in samples, times in seconds at 16 kHz; shifting by cut / 16000
                    // puts the new open rest at 0, e.g. a cut at 40 000 samples moves every word
                    // 2.5 s earlier.
                    words = words.Select(w => w with { Start = w.Start - shift, End = w.End - shift }).ToList();
                    openWords = words;
                    openStart = consumed;
                    openLength = restLength - cut;
                }
                else if (restLength >= 5 * CheckInterval)
                    checksWithoutCut++;
                // What is left open - even after the last cut.
                open = SegmentPlanner.Text(openWords, 0, int.MaxValue);
                // Every open rest belongs to exactly one read-ahead at a time: a warming call that
                // is still running when the next one is already there would only have gone stale.
                version = ++readAheadVersion;
                previous = groups.Count > 0 ? groups[^1].Result : null;
            }
            // The warming is not awaited: it runs while the rest is still being spoken. A warming
            // call that fails costs nothing, the confirmation builds its prompt the usual way.
            if (ReadsAhead && open.Length > 0) _ = ReadAheadAsync(previous, version, open);
        }
        finally { using (gate.EnterScope()) advancing = false; }
    }

    private async Task ReadAheadAsync(Task? previous, int version, string open)
    {
        try
        {
            // On the same copy of the model: the cleanups of the previous groups have to be
            // finished, otherwise the two streams slow each other down again.
            if (previous is not null) await previous;
            string? language;
            using (gate.EnterScope())
            {
                // A newer check or the final rest has bumped the version, so this open text is
                // stale; warming it would only compete with the current one.
                if (version != readAheadVersion || cancellation.IsCancellationRequested) return;
                language = languageCode;
            }
            var messages = pipeline.ReadAheadMessages(open, options, language);
            if (messages is not null)
                await pipeline.Cleaner.ReadAheadAsync(
                    messages.System, messages.UserPrefix, messages.User, cancellation.Token);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log?.Invoke("read-ahead failed: " + e.GetType().Name);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Text of the rest after the end of the recording: with times where possible, otherwise
    /// recognized plainly. Null if recognition fails.
    /// </summary>
    private async Task<string?> RestText(float[] samples, int start)
    {
        try
        {
            var timed = await TimedRestText(samples, start);
            if (timed is not null) return timed;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log?.Invoke("rest recognition with times failed: " + e.GetType().Name);
        }
        try
        {
            var result = (await recognizer.TranscribeAsync(samples[start..],
                options.IgnoreBackgroundVoices)).Trim();
            log?.Invoke("rest recognized without times");
            return result;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log?.Invoke("rest recognition failed: " + e.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Recognizes the rest with times. If the last check saw the same open rest and a stable
    /// boundary lies in it, its words up to that boundary are reused and only the audio behind
    /// the boundary is recognized again.
    /// </summary>
    /// <returns>null if recognition gave nothing - then the caller recognizes without times</returns>
    private async Task<string?> TimedRestText(float[] samples, int start)
    {
        IReadOnlyList<TimedWord>? known;
        int knownLength;
        using (gate.EnterScope())
        {
            // The stored words only fit if they were measured from the same start; otherwise the
            // whole rest is recognized again.
            known = openStart == start ? openWords : null;
            knownLength = openLength;
        }
        // Reuse only if the boundary lies far enough back that the words before it are stable.
        double seconds;
        if (known is not null && StableBoundary(known, knownLength / (double)SegmentPlanner.SampleRate)
            is { } fromKnown)
            seconds = fromKnown;
        else
        {
            var words = await OpenWords(samples, start);
            return words is null ? null : SegmentPlanner.Text(words, 0, int.MaxValue);
        }
        // Seconds back to samples at 16 kHz, e.g. a boundary at 1.8 s gives a cut of 28 800
        // samples.
        var cut = (int)(seconds * SegmentPlanner.SampleRate);
        var timed = await OpenWords(samples, start + cut);
        if (timed is null) return null;
        reusedSeconds = seconds;
        // Words before the boundary come from the last check, those after it from the new
        // recognition; empty parts are dropped so no double space appears.
        return string.Join(" ", new[] { SegmentPlanner.Text(known, 0, cut), SegmentPlanner.Text(timed, 0, int.MaxValue) }
            .Where(t => t.Length > 0));
    }

    /// <summary>
    /// The widest gap between the middles of two neighbouring words, at least 0.3 s, whose middle
    /// lies at least 2 s before the end and no further back than 4 s (never before 1 s). Returns
    /// the middle of that gap in seconds, or null if there is none.
    /// </summary>
    public static double? StableBoundary(IReadOnlyList<TimedWord> words, double length)
    {
        var limit = length - StableMargin;
        double? best = null;
        double bestWidth = 0.3;
        for (var i = 1; i < words.Count; i++)
        {
            var begin = words[i - 1].Middle;
            var end = words[i].Middle;
            var middle = (begin + end) / 2;
            // Gaps with a word before the start (negative middle, from the lead-in) are skipped,
            // as are gaps inside the last 2 s or further back than 4 s. With a 10 s rest, limit is
            // 8 s and the window is 6 to 8 s; with a 3.5 s rest the window is 1 to 1.5 s.
            if (begin < 0 || middle > limit || middle < Math.Max(1.0, limit - StableMargin)) continue;
            // Strictly wider gaps win, so among equal widths the earliest is kept.
            if (best is null ? end - begin < bestWidth : end - begin <= bestWidth) continue;
            bestWidth = end - begin;
            best = middle;
        }
        return best;
    }

    /// <summary>
    /// Words with times for the samples from <paramref name="start"/> on - recognized with up to
    /// <see cref="Context"/> samples of lead-in and shifted so that <paramref name="start"/> is at 0.
    /// </summary>
    private async Task<IReadOnlyList<TimedWord>?> OpenWords(float[] samples, int start)
    {
        // Up to 48 000 samples (3 s) of audio before start give the recognizer context; the shift
        // below moves those lead-in words to negative times so start is at 0.
        var fromSample = Math.Max(0, start - Context);
        // The voice level only rises: the highest level heard so far is passed on, so a later
        // check never filters more leniently than an earlier one did.
        IReadOnlyList<TimedWord>? words;
        if (options.IgnoreBackgroundVoices)
        {
            float? level;
            using (gate.EnterScope()) level = voiceLevel;
            var gated = await recognizer.TranscribeWordsAsync(samples[fromSample..], level);
            using (gate.EnterScope())
            {
                if (gated.VoiceLevel is { } heard)
                    voiceLevel = voiceLevel is { } highest ? Math.Max(highest, heard) : heard;
                if (gated.MutedSeconds > 0) checksMuted++;
            }
            words = gated.Words;
        }
        else
            words = await recognizer.TranscribeWordsAsync(samples[fromSample..]);
        if (words is null) return null;
        var shift = (start - fromSample) / (double)SegmentPlanner.SampleRate;
        return words.Select(w => w with { Start = w.Start - shift, End = w.End - shift }).ToList();
    }

    private void Add(string raw)
    {
        // The subject is only split off the very first section; once set, later sections keep
        // their full text.
        if (groups.Count == 0 && subject is null && options.EmailLayout)
        {
            if (EmailSubject.Split(raw) is (var head, var tail))
            {
                subject = DictationPipeline.SubjectLine(head, options);
                raw = tail;
                // Nothing but a subject: no section is created, the subject alone is kept for
                // WithSubject.
                if (raw.Length == 0) return;
            }
        }
        // The language is fixed by the first section and handed to every later cleanup so all
        // sections use the same one.
        languageCode ??= FunctionWordLanguageDetector.Shared.DominantLanguage(raw);
        if (groups.Count > 0 && SegmentPlanner.Continues(groups[^1].Raw, raw))
        {
            var (adjoining, _, cancel) = groups[^1];
            // The old section is cancelled and rebuilt with the joined text; it waits on the
            // section before it, not on the cancelled one.
            cancel.Cancel();
            groups[^1] = MakeGroup(adjoining + " " + raw, groups.Count > 1 ? groups[^2].Result : null);
            return;
        }
        // Each section waits for the previous one, so cleanups run one after another in order.
        groups.Add(MakeGroup(raw, groups.Count > 0 ? groups[^1].Result : null));
    }

    private Group MakeGroup(string raw, Task<DictationResult>? previous)
    {
        // Cancellation: a linked source - merging the section into the next one cancels it,
        // the global Cancel of the whole recording does as well.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        var language = languageCode;
        var added = began.Elapsed.TotalSeconds;
        var task = Task.Run(async () =>
        {
            if (previous is not null) await previous;
            // A section merged away before its turn returns its raw text without calling the
            // cleanup.
            if (cancel.IsCancellationRequested)
                return new DictationResult { RawText = raw, FinalText = raw };
            var started = began.Elapsed.TotalSeconds;
            try
            {
                var result = await pipeline.CleanupAsync(raw, 0, options, language, false, cancel.Token);
                log?.Invoke($"section {added:F1} s added, cleanup {started:F1}–{began.Elapsed.TotalSeconds:F1} s, {TextTransforms.WordCount(raw)} words");
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancelled sections yield the raw text so FinishAsync, which awaits every group,
                // never throws for them.
                return new DictationResult { RawText = raw, FinalText = raw };
            }
        });
        return new Group(raw, task, cancel);
    }

    private sealed record Group(string Raw, Task<DictationResult> Result, CancellationTokenSource Cancel);

    /// <summary>
    /// The recording has ended: what has been cleaned is taken over, the rest since the last
    /// section is cleaned as usual.
    /// </summary>
    public async Task<DictationResult> FinishAsync(float[] samples)
    {
        // A check that is still running decides the open rest itself; wait for it before
        // closing, so the rest is not decided twice.
        while (true)
        {
            using (gate.EnterScope())
            {
                // Closing only while no check runs: a check in progress could still cut and add a
                // section covering the same rest.
                if (!advancing)
                {
                    closed = true;
                    break;
                }
            }
            await Task.Delay(20);
        }

        var measured = Stopwatch.StartNew();
        // Read after closing, so no check can move consumed any more.
        var covered = consumed;
        bool reusable;
        using (gate.EnterScope())
            reusable = openStart == covered && openWords is not null
                && openWords.Any(w => w.Middle >= 0);
        string? rest = null;
        // Under 4000 samples (0.25 s) the rest is ignored.
        if (samples.Length - covered >= 4000 && (reusable || await recognizer.ContainsSpeechAsync(samples[covered..])))
            rest = await RestText(samples, covered);
        if (!string.IsNullOrEmpty(rest))
        {
            using (gate.EnterScope())
            {
                // Any read-ahead still pending for the open rest is dropped, since the rest is now
                // decided.
                readAheadVersion++;
                Add(rest);
            }
        }
        var transcribed = (int)measured.ElapsedMilliseconds;

        var tail = Stopwatch.StartNew();
        List<Group> all;
        using (gate.EnterScope()) all = groups.ToList();
        var results = new List<DictationResult>();
        // Sections are awaited in order, so results match the order in which they were spoken.
        foreach (var group in all) results.Add(await group.Result);

        log?.Invoke($"chunked dictation: {results.Count} sections, {checks} checks ({checksWithoutCut} without cut), rest {(samples.Length - covered) / (double)SegmentPlanner.SampleRate:F1} s" +
            $" ({reusedSeconds:F1} s of it from the last check), wait after the last section {tail.ElapsedMilliseconds} ms");
        // Whether the voice filter has muted audio in a check, and the highest level it heard.
        using (gate.EnterScope())
        {
            if (checksMuted > 0 && voiceLevel is { } heard)
                log?.Invoke($"Stimmen im Hintergrund: in {checksMuted} Prüfungen stumm, Pegel {MathF.Round(heard):F0} dB");
        }

        FormattedText? document = null;
        if (results.Any(r => r.Document is not null))
        {
            // A section without its own document becomes one paragraph of its own.
            document = new FormattedText([]);
            foreach (var part in results)
                document.Append(part.Document ?? new FormattedText([new FormattedText.Paragraph(part.FinalText)]));
        }
        return new DictationResult
        {
            RawText = string.Join(" ", results.Select(r => r.RawText).Where(t => t.Length > 0)),
            FinalText = document?.Plain(false) ?? WithSubject(DictationPipeline.LaidOut(
                SegmentPlanner.Join(results.Select(r => r.FinalText), options.EmailLayout), options, options.OutputLanguage ?? languageCode)),
            TranscribeMs = transcribed,
            CleanupMs = (int)tail.ElapsedMilliseconds,
            UsedLlm = results.Any(r => r.UsedLlm),
            LanguageCode = languageCode,
            DictionaryHits = results.Sum(r => r.DictionaryHits),
            SnippetUsed = results.Any(r => r.SnippetUsed),
            TranslationFailed = results.Any(r => r.TranslationFailed),
            Document = document
        };
    }

    /// <summary>Ends the background work without decision - when something fails before the
    /// sections can be delivered.</summary>
    public void Cancel()
    {
        using (gate.EnterScope())
        {
            closed = true;
            // Linked sources of every section and the read-ahead token stop with this one.
            cancellation.Cancel();
        }
    }

    /// <summary>Puts the subject line, if one was split off, in front of the text.</summary>
    private string WithSubject(string text)
    {
        using (gate.EnterScope())
            return subject is null ? text : EmailSubject.Prepend(subject, text);
    }
}

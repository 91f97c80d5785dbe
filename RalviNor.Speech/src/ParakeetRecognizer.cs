using System.Diagnostics;
using RalviNor.Core;
using SherpaOnnx;

namespace RalviNor.Speech;

/// <summary>
/// Offline Parakeet TDT transducer (int8) run through sherpa-onnx. A Silero VAD decides whether
/// to transcribe at all and which stretches of the audio hold speech.
/// </summary>
public sealed class ParakeetRecognizer : IWordRecognizer, IDisposable
{
    /// <summary>
    /// Probability the detector must exceed before a window counts as speech.
    /// </summary>
    private const float SpeechThreshold = 0.6f;
    private const float SpeechPadding = 0.2f;    // seconds kept either side of a detected sound
    /// <summary>
    /// Read once at type load; a missing, non-numeric or negative value falls back to 300 ms.
    /// </summary>
    private static readonly int TrailingSilenceMs =
        int.TryParse(Environment.GetEnvironmentVariable("RALVINOR_STT_TAIL_MS"), out var v) && v >= 0 ? v : 300;

    private readonly OfflineRecognizer recognizer;
    private readonly VadModelConfig vadConfig;
    private readonly Lock gate = new();

    public ParakeetRecognizer(string parakeetDir, string vadModel, int threads)
    {
        var cfg = new OfflineRecognizerConfig();
        cfg.FeatConfig.SampleRate = Wav.SampleRate;
        cfg.FeatConfig.FeatureDim = 80;
        cfg.ModelConfig.Transducer.Encoder = Path.Combine(parakeetDir, "encoder.int8.onnx");
        cfg.ModelConfig.Transducer.Decoder = Path.Combine(parakeetDir, "decoder.int8.onnx");
        cfg.ModelConfig.Transducer.Joiner = Path.Combine(parakeetDir, "joiner.int8.onnx");
        cfg.ModelConfig.Tokens = Path.Combine(parakeetDir, "tokens.txt");
        cfg.ModelConfig.ModelType = "nemo_transducer";
        cfg.ModelConfig.NumThreads = threads;
        cfg.ModelConfig.Provider = "cpu";
        cfg.DecodingMethod = "greedy_search";
        recognizer = new OfflineRecognizer(cfg);

        vadConfig = new VadModelConfig();
        vadConfig.SileroVad.Model = vadModel;
        vadConfig.SileroVad.Threshold = SpeechThreshold;
        // The padding length doubles as the shortest speech the detector reports, so shorter blips
        // are dropped.
        vadConfig.SileroVad.MinSpeechDuration = SpeechPadding;
        vadConfig.SileroVad.MinSilenceDuration = 0.3f;
        vadConfig.SileroVad.WindowSize = 512;
        vadConfig.SampleRate = Wav.SampleRate;
        vadConfig.NumThreads = 1;
    }

    /// <summary>Receives diagnostic messages, such as how much background speech was muted.</summary>
    public Action<string>? Log { get; set; }

    /// Every stretch of speech as a range into <paramref name="samples"/>, padded on either side.
    /// The audio is fed to the detector window by window and the detector drained as it goes.
    public IReadOnlyList<Range> SpeechSegments(float[] samples)
    {
        int window = vadConfig.SileroVad.WindowSize;
        // At 16 kHz, 0.2 s of padding is 3200 samples on each side.
        int pad = (int)(SpeechPadding * Wav.SampleRate);
        // A fresh detector per call keeps state from one take out of the next; the 120 s buffer
        // bounds what it holds before being drained.
        var vad = new VoiceActivityDetector(vadConfig, bufferSizeInSeconds: 120);
        try
        {
            var segments = new List<(int Start, int End)>(); // have `pad` samples either side of them
            void Drain()
            {
                while (!vad.IsEmpty())
                {
                    var seg = vad.Front();
                    // Padding is clamped to the array so the range stays valid at the very start
                    // and end.
                    int start = Math.Max(0, seg.Start - pad);
                    int end = Math.Min(samples.Length, seg.Start + seg.Samples.Length + pad);
                    if (start < end)
                    {
                        // Spans that overlap once padded are merged into one range.
                        if (segments.Count > 0 && start <= segments[^1].End)
                            segments[^1] = (segments[^1].Start, Math.Max(segments[^1].End, end));
                        else
                            segments.Add((start, end));
                    }
                    // Popping after reading is what moves the loop on; without it Front would
                    // return the same segment forever.
                    vad.Pop();
                }
            }

            // A final partial window shorter than the window size is never fed; at 512 samples
            // that is at most 32 ms.
            for (int offset = 0; offset + window <= samples.Length; offset += window)
            {
                vad.AcceptWaveform(samples[new Range(offset, offset + window)]);
                Drain();
            }
            // Flush releases a segment still open at the end of the audio, which the drain below
            // then collects.
            vad.Flush();
            Drain();
            return segments.Select(s => s.Start..s.End).ToList();
        }
        finally
        {
            vad.Dispose();
        }
    }

    /// The speech of one take: everything from the first detected sound to the last, quiet steps
    /// inside kept so no word is cut. Empty when no speech was detected.
    public float[] SpeechRange(float[] samples) => Trimmed(samples, SpeechSegments(samples));

    /// <summary>
    /// Spans from the first segment's start to the last one's end, so gaps between segments stay
    /// in.
    /// </summary>
    private static float[] Trimmed(float[] samples, IReadOnlyList<Range> segments) =>
        segments.Count == 0
            ? Array.Empty<float>()
            : samples[new Range(segments[0].Start, segments[^1].End)];

    public (string Text, long Ms) Transcribe(float[] samples, bool ignoringBackgroundVoices = false,
        bool logged = true)
    {
        var sw = Stopwatch.StartNew();
        var segments = SpeechSegments(samples);
        // No speech skips the recognizer entirely and returns an empty string with the elapsed
        // time.
        if (segments.Count == 0) return ("", sw.ElapsedMilliseconds);

        // Quiet background talkers before the audio reaches the recognizer.
        if (ignoringBackgroundVoices)
        {
            var gated = BackgroundVoiceGate.Apply(samples, segments, null);
            // The message is only written when something was muted and a reference level exists.
            if (logged && gated.Stretches > 0 && gated.Reference is float level)
                Log?.Invoke($"Stimmen im Hintergrund: {gated.Stretches} Stellen, " +
                            $"{gated.MutedSeconds:F1} s stumm, Pegel {MathF.Round(level):F0} dB");
            // The gate returns new samples; segment bounds from the ungated audio still apply
            // because only loudness changes.
            samples = gated.Samples;
        }

        // Trimming happens after gating so both use the same segment ranges.
        float[] speech = WithTrailingSilence(Trimmed(samples, segments));
        // Decoding is serialized because one recognizer instance is shared by all callers.
        lock (gate)
        {
            using var stream = recognizer.CreateStream();
            stream.AcceptWaveform(Wav.SampleRate, speech);
            recognizer.Decode(stream);
            return (stream.Result.Text.Trim(), sw.ElapsedMilliseconds);
        }
    }

    /// Appends trailing silence to the audio, giving at least one second in total.
    public static float[] WithTrailingSilence(float[] samples)
    {
        // With the default 300 ms, a 0.5 s take (8000 samples) becomes 16000 samples: 8000 + 4800
        // is below the one-second floor.
        var padded = new float[Math.Max(samples.Length + Wav.SampleRate * TrailingSilenceMs / 1000, Wav.SampleRate)];
        Array.Copy(samples, padded, samples.Length);
        return padded;
    }

    /// Every word with when it was spoken. Parakeet emits BPE tokens, where a leading "▁" or space
    /// opens a new word.
    public IReadOnlyList<TimedWord> TranscribeWords(float[] samples)
    {
        // Short input is zero-padded to one second; this path adds no trailing silence and runs no
        // speech detection.
        var speech = samples.Length >= Wav.SampleRate ? samples : samples.Concat(new float[Wav.SampleRate - samples.Length]).ToArray();
        OfflineRecognizerResult result;
        lock (gate)
        {
            using var stream = recognizer.CreateStream();
            stream.AcceptWaveform(Wav.SampleRate, speech);
            recognizer.Decode(stream);
            result = stream.Result;
        }

        var tokens = result.Tokens ?? Array.Empty<string>();
        var times = result.Timestamps ?? Array.Empty<float>();
        var words = new List<TimedWord>();
        string? text = null;
        double start = 0, end = 0;
        for (int i = 0; i < tokens.Length && i < times.Length; i++)
        {
            var token = tokens[i];
            // A token ends at the next token's start, but no later than 0.4 s after its own; the
            // last token is given 0.3 s.
            var tokenEnd = i + 1 < times.Length ? Math.Min(times[i + 1], times[i] + 0.4) : times[i] + 0.3; // no token spans more than a gap
            bool begins = token.StartsWith('▁') || token.StartsWith(' ');
            var piece = token.TrimStart('▁', ' ');
            // The first token opens a word even without a leading marker, so leading fragments are
            // not lost.
            if (begins || text is null)
            {
                // A marker-only token yields an empty piece; empty text is never emitted as a
                // word.
                if (!string.IsNullOrEmpty(text)) words.Add(new TimedWord(text, start, end));
                text = piece;
                start = times[i];
            }
            else text += piece;
            // The word's end follows its latest token, so a multi-token word spans all of them.
            end = tokenEnd;
        }
        if (!string.IsNullOrEmpty(text)) words.Add(new TimedWord(text, start, end));
        return words;
    }

    // SherpaOnnx's OfflineRecognizer has no async API, so these run the synchronous call on a
    // thread pool thread; `gate` serializes the decoding itself.
    public Task<IReadOnlyList<TimedWord>> TranscribeWordsAsync(float[] samples,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => TranscribeWords(samples), cancellationToken);

    public Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default) =>
        Task.Run(() => Transcribe(samples).Text, cancellationToken);

    public Task<bool> ContainsSpeechAsync(float[] samples, CancellationToken cancellationToken = default) =>
        Task.Run(() => SpeechSegments(samples).Count > 0, cancellationToken);

    /// TranscribeWords after BackgroundVoiceGate, in one Task: the background voices are muted
    /// against <paramref name="voiceLevel"/> before the words are recognized.
    public Task<GatedWords> TranscribeWordsAsync(float[] samples, float? voiceLevel,
        CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var segments = SpeechSegments(samples);
        // With no speech the caller's level is passed back unchanged and nothing counts as muted.
        if (segments.Count == 0) return new GatedWords(TranscribeWords(samples), voiceLevel, 0);
        var gated = BackgroundVoiceGate.Apply(samples, segments, voiceLevel);
        return new GatedWords(TranscribeWords(gated.Samples), gated.Reference, gated.MutedSeconds);
    }, cancellationToken);

    public Task<string> TranscribeAsync(float[] samples, bool ignoringBackgroundVoices,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Transcribe(samples, ignoringBackgroundVoices).Text, cancellationToken);

    public void Dispose() => recognizer.Dispose();
}

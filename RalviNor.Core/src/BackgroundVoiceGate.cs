using System.Linq;

namespace RalviNor.Core;

/// <summary>
/// Mutes continuous ambience below the level of speech.
///
/// <para>The energy gate silences what it can. A TV playing below it keeps running into
/// an unbroken speech range, and the CNN compares the whole utterance with itself: with
/// no silent window in it, the invariance never fires and the TV is transcribed. Quieter
/// than the room is how ambience is told apart from speech, and the gate has thirty
/// decibels of room for a third voice.</para>
/// </summary>
public static class BackgroundVoiceGate
{
    public const int SampleRate = 16000;
    public const int FrameLength = 800;

    /// <summary>Decibels below the reference that count as continuous. 15 just lets a
    /// continuous 31dB-below reference TV through (measured in the field); a 0.27s unit
    /// inside it still runs in steps of 1 to 4.</summary>
    public static readonly float Gap = EnvironmentValue("RALVINOR_EVAL_GATE_DB") ?? 15f;

    /// <summary>Shortest quiet stretch that counts as a gap, seconds. 0.4 mutes the one
    /// stretch a 0.4s unit leaves inside continuous ambience; 1.3s short syllables
    /// measured in that stretch are exactly what the TV is, so mutes to the stretch edge.
    /// Above 0.4 is past what recorded pauses reach (0.72).</summary>
    public static readonly double MinimumStretch =
        EnvironmentValue("RALVINOR_EVAL_GATE_MS") is { } milliseconds ? milliseconds / 1000.0 : 0.4;

    /// <summary>How far above the ambience floor a loud moment must be to count as sound
    /// still going on, in decibels.</summary>
    public const float SoundAboveFloor = 8f;

    /// <summary>Speech the reference is taken from: at least this much, near the level of
    /// its loudest moments. The mean is not the speaker's level on a recording that pauses
    /// between words - it is barely above the noise floor.</summary>
    public const double MinimumSpeech = 1.5;

    public const int GuardFrames = 2;

    /// <summary>Quieter either side of a mute, so the thing that ends does not end on the
    /// frame it ends on. 160 is 10ms: shortening it to 5 (50 samples) lost 0.11% WER, well
    /// inside one transcript's noise floor. Where decays get lost is the speech envelope
    /// clipping samples in the pack (VadSpeechTrimmer), not the widths here.</summary>
    public const int RampLength = 160;

    public sealed record GateResult(
        float[] Samples,
        float? Reference,
        int Stretches = 0,
        double MutedSeconds = 0);

    public static GateResult Apply(float[] samples, IReadOnlyList<Range> speech, float? reference)
    {
        // Each level is 10·log10 of one 50ms frame's mean square (800 samples at 16kHz). A silent
        // frame reads -120dB instead of negative infinity because of the 1e-12 term.
        var levels = Levels(samples);
        var inSpeech = SpeechFrames(levels.Length, speech);
        var voice = VoiceLevel(levels, inSpeech);
        // Where both a reference and a measured voice level exist, the louder one wins. Where only
        // one exists, it is used alone.
        var combined = reference is { } known && voice is { } measured
            ? Math.Max(known, measured)
            : reference ?? voice;
        // An empty clip has no stretches to measure and nothing to fall back to.
        if (combined is not { } loudest || levels.Length == 0)
        {
            return new GateResult(samples, null);
        }
        // The floor is the 10th-percentile frame level across the whole clip, speech frames
        // included.
        var floor = Percentile(levels, 0.1);
        // With a -20dB voice and the default Gap of 15, every frame below -35dB can join a
        // stretch.
        var limit = loudest - Gap;
        float[]? output = null;
        var stretches = 0;
        var duration = 0.0;
        var start = 0;
        while (start < levels.Length)
        {
            // Frames at or above the limit are never muted. A stretch runs only over consecutive
            // frames below it.
            if (levels[start] >= limit) { start++; continue; }
            var end = start;
            while (end < levels.Length && levels[end] < limit) { end++; }
            // Edge frames are kept out of the stretch: they sit at the voice's edges, and
            // muting them is what clipped syllable onsets = and their sound with it = 0.6%
            // WER on eleven clips, for shaving under 20 seconds of audio.
            var muteStart = start > 0 ? start + GuardFrames : start;
            // The guard applies only at a boundary with louder audio. A stretch touching the
            // clip's start or end is muted right up to that edge.
            var muteEnd = end < levels.Length ? end - GuardFrames : end;
            // An interior stretch of four frames or fewer is left empty by the guards and is
            // skipped.
            if (muteStart < muteEnd)
            {
                var quiet = 0;
                for (var frame = muteStart; frame < muteEnd; frame++)
                {
                    if (inSpeech[frame] || levels[frame] > floor + SoundAboveFloor)
                    {
                        quiet++;
                    }
                }
                // Eight counted frames come to 0.4s, which just meets the default MinimumStretch.
                var quietSeconds = quiet * (double)FrameLength / SampleRate;
                if (quietSeconds >= MinimumStretch)
                {
                    // The input array is never written to. It is copied on the first mute only, so
                    // a clip with no stretch returns the same array instance.
                    output ??= (float[])samples.Clone();
                    // The last frame can be shorter than 800 samples, so the mute end is clamped
                    // to the clip's length.
                    Mute(output, muteStart * FrameLength, Math.Min(muteEnd * FrameLength, samples.Length));
                    stretches++;
                    duration += quietSeconds;
                }
            }
            // The scan resumes at the first frame at or above the limit, so stretches never
            // overlap.
            start = end;
        }
        // Reference carries the level the gate used, so a later call can pass it back in.
        return new GateResult(output ?? samples, loudest, stretches, duration);
    }

    public static float[] Levels(float[] samples)
    {
        // This count rounds up, so 1,700 samples give three frames, the last of 100 samples.
        var count = (samples.Length + FrameLength - 1) / FrameLength;
        var levels = new float[count];
        for (var frame = 0; frame < count; frame++)
        {
            var start = frame * FrameLength;
            var end = Math.Min(start + FrameLength, samples.Length);
            var energy = 0f;
            for (var index = start; index < end; index++)
            {
                energy += samples[index] * samples[index];
            }
            // A partial last frame is averaged over its own length, not over 800.
            levels[frame] = 10f * MathF.Log10(energy / (end - start) + 1e-12f);
        }
        return levels;
    }

    public static bool[] SpeechFrames(int count, IReadOnlyList<Range> speech)
    {
        var inSpeech = new bool[count];
        for (var frame = 0; frame < count; frame++)
        {
            // A frame counts as speech when its centre sample falls in a range, end exclusive.
            // Range positions are sample indices from the start.
            var position = frame * FrameLength + FrameLength / 2;
            foreach (var range in speech)
            {
                if (position >= range.Start.Value && position < range.End.Value)
                {
                    inSpeech[frame] = true;
                    break;
                }
            }
        }
        return inSpeech;
    }

    /// <summary>The level of speech: the 90th percentile of its frames, or null when there
    /// is no speech to measure.
    /// <para>It was the mean, which is only the speaker's level on a recording with no
    /// silence in it. On the clips the gate was tuned against, a full utterance averages
    /// within a decibel of the loudest frame; one with the pauses recorded ones have
    /// averages twenty below it, and a TV playing then stands closer to that reference
    /// than to it. What was missed was the TV in nine evaluation clips, and what was heard
    /// on the pack was the speaker's sentence lost (its low tail is inside it). The 90th
    /// percentile is that same utterance, apart from the words themselves.</para></summary>
    public static float? VoiceLevel(float[] levels, bool[] inSpeech)
    {
        var onVoice = levels.Where((_, index) => inSpeech[index]).ToArray();
        // At least 1.5s of speech is required, which is 30 frames.
        if (onVoice.Length * (double)FrameLength / SampleRate < MinimumSpeech)
        {
            return null;
        }
        return Percentile(onVoice, 0.9);
    }

    public static float Percentile(float[] values, double fraction)
    {
        var sorted = values.Order().ToArray();
        // This takes the lower nearest rank without interpolating. For ten values, 0.9 picks index
        // 8. An empty array throws, which the callers guard against.
        return sorted[Math.Min(sorted.Length - 1, (int)((sorted.Length - 1) * fraction))];
    }

    /// <summary>Silences [start, end) with quieter at both sides instead of a cut: a cut
    /// next to a word is what reads as the word being clipped.</summary>
    private static void Mute(float[] samples, int start, int end)
    {
        // The ramp never exceeds half the span, so the two ramps cannot overlap.
        var ramp = Math.Min(RampLength, (end - start) / 2);
        for (var index = start; index < end; index++)
        {
            var distance = Math.Min(index - start, end - 1 - index);
            // With a full ramp, gain falls from 160/161 at the edge to 1/161 at 159 samples in,
            // then holds at zero.
            samples[index] *= distance < ramp
                ? 1f - (distance + 1f) / (ramp + 1f)
                : 0f;
        }
    }

    /// <summary>
    /// An unset or unparsable value gives null, which selects the default. Parsing is
    /// culture-invariant, so "15.5" reads the same everywhere. The millisecond setting is divided
    /// by 1000.
    /// </summary>
    private static float? EnvironmentValue(string name) =>
        float.TryParse(
            Environment.GetEnvironmentVariable(name),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) ? value : null;
}

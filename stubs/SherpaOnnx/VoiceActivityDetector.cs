// Stands in for sherpa-onnx's voice activity detector (org.k2fsa.sherpa.onnx). Instead of running the
// Silero model (its path is kept in the config but not read) each window's speech probability is
// taken from its energy.
namespace SherpaOnnx;

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public int WindowSize { get; set; } = 512;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
}

/// <summary>One stretch of speech: where it starts in all audio the detector was given, and its samples.</summary>
public sealed class SpeechSegment(int start, float[] samples)
{
    public int Start { get; } = start;
    public float[] Samples { get; } = samples;
}

public sealed class VoiceActivityDetector : IDisposable
{
    /// <summary>A window at or below this level (dBFS) has probability 0 of being speech.</summary>
    private const float QuietLevel = -60f;
    /// <summary>A window at or above this level (dBFS) has probability 1 of being speech.</summary>
    private const float SpeechLevel = -20f;

    private readonly SileroVadModelConfig config;
    private readonly int minSpeechSamples, minSilenceSamples, bufferSamples;
    private readonly Queue<SpeechSegment> segments = new();
    private readonly List<float> pending = [];   // samples not yet making up a whole window
    private readonly List<float> held = [];      // audio from heldStart on, while speech may be going on
    private int heldStart, position;              // absolute sample offsets
    private int speechRun, silenceRun, speechEnd;
    private bool triggered;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        this.config = config.SileroVad;
        minSpeechSamples = (int)(this.config.MinSpeechDuration * config.SampleRate);
        minSilenceSamples = (int)(this.config.MinSilenceDuration * config.SampleRate);
        bufferSamples = (int)(bufferSizeInSeconds * config.SampleRate);
    }

    public void AcceptWaveform(float[] samples)
    {
        pending.AddRange(samples);
        int window = config.WindowSize, used = 0;
        for (; used + window <= pending.Count; used += window)
            Accept(pending.GetRange(used, window));
        pending.RemoveRange(0, used);
    }

    private void Accept(List<float> window)
    {
        double meanSquare = 0;
        foreach (var sample in window) meanSquare += sample * sample;
        var level = 10 * Math.Log10(meanSquare / window.Count + 1e-12);
        var probability = Math.Clamp((level - QuietLevel) / (SpeechLevel - QuietLevel), 0, 1);
        bool speech = probability > config.Threshold;
        int windowStart = position;
        position += window.Count;

        if (!triggered)
        {
            if (!speech)
            {
                speechRun = 0;
                held.Clear();
                return;
            }
            if (speechRun == 0) heldStart = windowStart;
            held.AddRange(window);
            speechRun += window.Count;
            speechEnd = position;
            if (speechRun >= minSpeechSamples)
            {
                triggered = true;
                silenceRun = 0;
            }
            return;
        }

        held.AddRange(window);
        if (speech)
        {
            silenceRun = 0;
            speechEnd = position;
        }
        else if ((silenceRun += window.Count) >= minSilenceSamples)
        {
            Emit();
            return;
        }
        // An open segment that fills the buffer is handed out as it stands and the next one goes on
        // from there.
        if (position - heldStart >= bufferSamples)
        {
            speechEnd = position;
            Emit();
            triggered = true;
            heldStart = position;
        }
    }

    /// <summary>Queues the open segment up to its last speech window and starts listening afresh.
    /// After a buffer-bound split that no more speech followed there is nothing to queue.</summary>
    private void Emit()
    {
        if (speechEnd > heldStart) segments.Enqueue(new SpeechSegment(heldStart, held.GetRange(0, speechEnd - heldStart).ToArray()));
        held.Clear();
        triggered = false;
        speechRun = silenceRun = 0;
    }

    public bool IsEmpty() => segments.Count == 0;

    public SpeechSegment Front() => segments.Peek();

    public void Pop() => segments.Dequeue();

    /// <summary>Ends a segment still open at the end of the audio, so it can be collected.</summary>
    public void Flush()
    {
        if (triggered) Emit();
        speechRun = 0;
        held.Clear();
        pending.Clear();
    }

    public void Dispose()
    {
        segments.Clear();
        held.Clear();
        pending.Clear();
    }
}

// Stands in for sherpa-onnx's offline recognizer (org.k2fsa.sherpa.onnx). The recognition itself is
// handed to Debian's pocketsphinx (libpocketsphinx3, default en-us model of pocketsphinx-en-us);
// the transducer model paths are kept in the config but not read.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>
/// Collects a stream's float samples as clamped 16-bit PCM, then in Decode runs them as one
/// pocketsphinx utterance and turns each word segment into a token with its start time. Of the
/// config, only the feature sample rate reaches the decoder; the decoding method, thread count,
/// provider and feature dimension are ignored, unlike in sherpa-onnx, which uses them.
/// </summary>
public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; } = new();
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; init; } = "";
    /// <summary>One token per recognised word, each with a leading space that opens the word.</summary>
    public string[] Tokens { get; init; } = [];
    /// <summary>When each token starts, in seconds from the start of the stream.</summary>
    public float[] Timestamps { get; init; } = [];
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<short> Samples = [];

    public OfflineRecognizerResult Result { get; internal set; } = new();

    /// <summary>
    /// The sample rate argument is ignored and the samples are never resampled, unlike in
    /// sherpa-onnx, which resamples input whose rate differs from the configured one.
    /// </summary>
    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        foreach (var sample in samples)
            Samples.Add((short)Math.Clamp(MathF.Round(sample * 32768f), short.MinValue, short.MaxValue));
    }

    public void Dispose() => Samples.Clear();
}

public sealed class OfflineRecognizer : IDisposable
{
    /// <summary>Feature frames per second the decoder is configured with; frame numbers divide by it.</summary>
    private const int FrameRate = 100;

    private IntPtr decoder;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        string[] arguments =
        [
            "-samprate", config.FeatConfig.SampleRate.ToString(),
            "-frate", FrameRate.ToString(),
            "-logfn", "/dev/null",
        ];
        var commandLine = PocketSphinx.cmd_ln_parse_r(IntPtr.Zero, PocketSphinx.ps_args(), arguments.Length, arguments, 1);
        if (commandLine == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx rejected its configuration");
        // Fills in the en-us acoustic model, language model and dictionary the package installs.
        PocketSphinx.ps_default_search_args(commandLine);
        decoder = PocketSphinx.ps_init(commandLine);
        PocketSphinx.cmd_ln_free_r(commandLine);
        if (decoder == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx could not load its en-us model");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        var samples = stream.Samples.ToArray();
        if (PocketSphinx.ps_start_utt(decoder) < 0
            || PocketSphinx.ps_process_raw(decoder, samples, (nuint)samples.Length, 0, 1) < 0
            || PocketSphinx.ps_end_utt(decoder) < 0)
            throw new InvalidOperationException("pocketsphinx failed to decode the stream");

        var words = new List<string>();
        var times = new List<float>();
        for (var segment = PocketSphinx.ps_seg_iter(decoder); segment != IntPtr.Zero; segment = PocketSphinx.ps_seg_next(segment))
        {
            var word = Marshal.PtrToStringUTF8(PocketSphinx.ps_seg_word(segment)) ?? "";
            // Silence and noise fillers (<s>, <sil>, [NOISE]) are no words.
            if (word.Length == 0 || word[0] is '<' or '[') continue;
            // Alternative pronunciations come as "word(2)".
            int alternative = word.IndexOf('(');
            if (alternative > 0) word = word[..alternative];
            PocketSphinx.ps_seg_frames(segment, out int startFrame, out _);
            words.Add(word);
            times.Add((float)startFrame / FrameRate);
        }
        stream.Result = new OfflineRecognizerResult
        {
            Text = string.Join(' ', words),
            Tokens = words.Select(word => " " + word).ToArray(),
            Timestamps = times.ToArray(),
        };
    }

    public void Dispose()
    {
        if (decoder == IntPtr.Zero) return;
        PocketSphinx.ps_free(decoder);
        decoder = IntPtr.Zero;
    }
}

/// <summary>The parts of pocketsphinx's and sphinxbase's C API the recognizer calls.</summary>
internal static class PocketSphinx
{
    private const string Library = "libpocketsphinx.so.3";
    private const string BaseLibrary = "libsphinxbase.so.3";

    [DllImport(BaseLibrary)] internal static extern IntPtr cmd_ln_parse_r(IntPtr commandLine, IntPtr definitions, int argc, string[] argv, int strict);
    [DllImport(BaseLibrary)] internal static extern int cmd_ln_free_r(IntPtr commandLine);
    [DllImport(Library)] internal static extern IntPtr ps_args();
    [DllImport(Library)] internal static extern void ps_default_search_args(IntPtr commandLine);
    [DllImport(Library)] internal static extern IntPtr ps_init(IntPtr commandLine);
    [DllImport(Library)] internal static extern int ps_free(IntPtr decoder);
    [DllImport(Library)] internal static extern int ps_start_utt(IntPtr decoder);
    [DllImport(Library)] internal static extern int ps_process_raw(IntPtr decoder, short[] data, nuint count, int noSearch, int fullUtterance);
    [DllImport(Library)] internal static extern int ps_end_utt(IntPtr decoder);
    [DllImport(Library)] internal static extern IntPtr ps_seg_iter(IntPtr decoder);
    [DllImport(Library)] internal static extern IntPtr ps_seg_next(IntPtr segment);
    [DllImport(Library)] internal static extern IntPtr ps_seg_word(IntPtr segment);
    [DllImport(Library)] internal static extern void ps_seg_frames(IntPtr segment, out int startFrame, out int endFrame);
}

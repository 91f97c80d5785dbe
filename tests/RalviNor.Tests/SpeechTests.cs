using System.Diagnostics;
using RalviNor.Core;
using RalviNor.Speech;
using Xunit;

namespace RalviNor.Tests;

public class SpeechTests
{
    // The model paths are those the program passes; the SherpaOnnx stand-in keeps them unread.
    private static readonly ParakeetRecognizer Recognizer = new("parakeet", "silero_vad.onnx", 1);

    /// <summary>English spoken by espeak-ng (SSML allowed), read back through Wav.Read.</summary>
    private static float[] Spoken(string ssml)
    {
        var path = Path.Combine(Path.GetTempPath(), $"speech-{Guid.NewGuid():N}.wav");
        try
        {
            using (var espeak = Process.Start("espeak-ng", ["-m", "-v", "en-us+m3", "-w", path, ssml]))
                espeak.WaitForExit();
            return Wav.Read(path);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Transcribe_FindsSpokenWordsAndNothingInSilence()
    {
        var spoken = Recognizer.Transcribe(Spoken("one two three four five six")).Text;
        Assert.Contains("three four five", spoken);

        Assert.Equal("", Recognizer.Transcribe(new float[2 * Wav.SampleRate]).Text);
    }

    [Fact]
    public void SpeechSegments_FindsTwoStretchesAroundAGap()
    {
        var samples = Spoken("<speak>one two three<break time=\"1500ms\"/>seven eight nine</speak>");

        var segments = Recognizer.SpeechSegments(samples);

        Assert.Equal(2, segments.Count);
        // The gap stays a gap after the 0.2 s padding either side.
        Assert.InRange(segments[1].Start.Value - segments[0].End.Value, Wav.SampleRate / 2, Wav.SampleRate * 3 / 2);
        // The speech of the take runs from the first stretch to the last, the gap kept inside.
        Assert.Equal(segments[1].End.Value - segments[0].Start.Value, Recognizer.SpeechRange(samples).Length);
    }

    private static string WrittenWav(int rate, short format, short channels, short[] samples, bool extraChunk = false, bool streamed = false)
    {
        var path = Path.Combine(Path.GetTempPath(), $"wav-{Guid.NewGuid():N}.wav");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(0); // as a streamed file leaves it
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write(format);
        writer.Write(channels);
        writer.Write(rate);
        writer.Write(rate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        if (extraChunk)
        {
            // An odd-sized chunk is padded to even length before the next one.
            writer.Write("LIST"u8);
            writer.Write(3);
            writer.Write(new byte[4]);
        }
        writer.Write("data"u8);
        writer.Write(streamed ? 0 : samples.Length * 2); // a streamed file leaves the data size 0 too
        foreach (var sample in samples) writer.Write(sample);
        return path;
    }

    [Fact]
    public void WavRead_ReadsPcmAndResamplesOtherRates()
    {
        var path = WrittenWav(16000, 1, 1, [0, 16384, -32768, 32767], extraChunk: true);
        Assert.Equal([0f, 0.5f, -1f, 32767 / 32768f], Wav.Read(path));
        File.Delete(path);
        path = WrittenWav(16000, 1, 1, [16384, -16384], streamed: true);
        Assert.Equal([0.5f, -0.5f], Wav.Read(path));
        File.Delete(path);

        // 0.5 s of a 440 Hz tone at 48 kHz comes back as 0.5 s at 16 kHz, still at 440 Hz.
        var tone = Enumerable.Range(0, 24000).Select(i => (short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 48000))).ToArray();
        path = WrittenWav(48000, 1, 1, tone);
        var read = Wav.Read(path);
        File.Delete(path);
        Assert.Equal(8000, read.Length);
        for (var i = 100; i < 7900; i += 97)
            Assert.InRange(read[i], 16000 / 32768f * Math.Sin(2 * Math.PI * 440 * i / 16000) - 0.02, 16000 / 32768f * Math.Sin(2 * Math.PI * 440 * i / 16000) + 0.02);
    }

    [Theory]
    [InlineData(3, 1)] // IEEE float
    [InlineData(1, 2)] // stereo
    public void WavRead_RefusesWhatIsNot16BitPcmMono(short format, short channels)
    {
        var path = WrittenWav(16000, format, channels, [1, 2]);
        Assert.Throws<InvalidDataException>(() => Wav.Read(path));
        File.Delete(path);
    }

    [Fact]
    public async Task Dictation_FromAudioToText()
    {
        // The user's dictionary writes the spoken "four" as a digit.
        var options = new PipelineOptions { UseLlm = false, DictationLanguage = "en", OutputLanguage = "en", Dictionary = [new("4", ["four"])] };
        var pipeline = new DictationPipeline(cleaner: null!, prompts: new PromptBuilder("", ""));
        var dictation = new ChunkedDictation(pipeline, Recognizer, options);

        var result = await dictation.FinishAsync(Spoken("one two three four five six"));

        Assert.Contains("three four five", result.RawText);
        Assert.Contains("three 4 five", result.FinalText);
        Assert.Equal(1, result.DictionaryHits);
    }
}

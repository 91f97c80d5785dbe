/*
 * Synthesizes short cue sounds as 44.1 kHz mono and plays them on the configured output device
 * without blocking the caller. PlayStart picks a sound from the explicit argument or from the
 * StartSound setting, and PlayEnd plays a falling pop. Play resolves the device on a worker thread
 * and feeds the samples through ArraySampleProvider. They are resampled to the device's mix rate,
 * and the thread is held until the sound has finished.
 */
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalviNor.App;

internal static class SoundEffects
{
    private const int Rate = 44_100;

    public static void PlayStart(Settings settings, StartSound? sound = null)
    {
        // An explicit sound plays even with PlaySounds off; without one, PlaySounds off means
        // nothing plays.
        if (!settings.PlaySounds && sound == null) return;
        var samples = (sound ?? settings.StartSound) switch
        {
            StartSound.RalviNor => LoadStartSound() ?? Tone(880, 0.12, 0.25f),
            StartSound.Soft     => Chord([660, 990], 0.18, 0.18f),
            StartSound.Click    => Tone(1800, 0.025, 0.3f),
            _                   => null,
        };
        if (samples != null) Play(samples, settings.OutputDeviceId);
    }

    public static void PlayEnd(Settings settings)
    {
        if (settings.PlaySounds) Play(Pop(), settings.OutputDeviceId);
    }

    /// <summary>
    /// Holds the loaded file only when its sample rate equals Rate; otherwise it stays null.
    /// </summary>
    private static float[]? cachedStart;

    public static string Label(StartSound sound) => sound switch
    {
        StartSound.RalviNor => "RalviNor-Klang",
        StartSound.Soft => "Weich",
        StartSound.Click => "Klick",
        _ => "Kein Startton",
    };

    private static float[]? LoadStartSound()
    {
        if (cachedStart != null) return cachedStart;
        var path = Path.Combine(AppContext.BaseDirectory, "Sounds", "ralvinor-start.wav");
        if (!File.Exists(path)) return null;
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        // Sized for the whole interleaved file, while the mono length follows the count actually
        // read.
        var all = new float[reader.SampleCount * reader.WaveFormat.Channels];
        var mono = new float[provider.Read(all) / reader.WaveFormat.Channels];
        // Keeps only the first channel of each frame rather than averaging the channels.
        for (var i = 0; i < mono.Length; i++) mono[i] = all[i * reader.WaveFormat.Channels];
        cachedStart = reader.WaveFormat.SampleRate == Rate ? mono : null;
        return cachedStart;
    }

    private static float[] Tone(double frequency, double seconds, float volume) => Chord([frequency], seconds, volume);

    private static float[] Chord(double[] frequencies, double seconds, float volume)
    {
        // Example: 0.12 s gives 5292 samples.
        var samples = new float[(int)(Rate * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)Rate;
            // A 5 ms linear attack is followed by exponential decay with a time constant of a
            // third of the length, so the end sits at e^-3, about 5 % of full level.
            var envelope = Math.Min(1, t / 0.005) * Math.Exp(-t / (seconds / 3));
            // Averaging the sines keeps a chord's peak within volume.
            samples[i] = (float)(volume * envelope * frequencies.Average(f => Math.Sin(2 * Math.PI * f * t)));
        }
        return samples;
    }

    // kurzes, weiches Knacken beim Beenden
    private static float[] Pop()
    {
        var samples = new float[(int)(Rate * 0.09)];
        var phase = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)Rate;
            // The pitch sweeps from 520 Hz down to 520 - 2600 × 0.09 = 286 Hz.
            var frequency = 520 - 2600 * t;
            // The phase is accumulated per sample, so the falling frequency stays continuous
            // without jumps.
            phase += 2 * Math.PI * frequency / Rate;
            // The pop has a 3 ms attack and a 25 ms decay constant.
            samples[i] = (float)(0.3 * Math.Min(1, t / 0.003) * Math.Exp(-t / 0.025) * Math.Sin(phase));
        }
        return samples;
    }

    private static void Play(float[] samples, string? deviceId)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // No fallbacks are given: the configured id is tried, otherwise the default render
                // device.
                var device = AudioDevices.Resolve(DataFlow.Render, deviceId, []);
                if (device == null) return;
                var provider = new WdlResamplingSampleProvider(new ArraySampleProvider(samples, Rate), device.AudioClient.MixFormat.SampleRate);
                // Opens the output in shared mode with event-driven buffering and 60 ms latency.
                using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 60);
                output.Init(provider);
                output.Play();
                // Sleeps for the sound's length plus 150 ms before the using block disposes the
                // output. Example: a 0.12 s tone sleeps 270 ms.
                Thread.Sleep((int)(samples.Length * 1000.0 / Rate) + 150);
            }
            catch (Exception ex) { Log.Write("Ton abspielen: " + ex.Message); }
        });
    }

    /// <summary>Ein fertiges Signal als Tonquelle, ohne Wiederholung.</summary>
    private sealed class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] samples;
        private int position;

        public ArraySampleProvider(float[] samples, int rate)
        {
            this.samples = samples;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            // Returns 0 once the array is used up, which ends playback.
            var count = Math.Min(buffer.Length, samples.Length - position);
            samples.AsSpan(position, count).CopyTo(buffer);
            position += count;
            return count;
        }
    }
}

namespace RalviNor.Speech;

/// <summary>
/// Minimal 16-bit PCM mono WAV reader. Audio at other rates is resampled to 16 kHz.
/// </summary>
public static class Wav
{
    public const int SampleRate = 16_000;

    public static float[] Read(string path)
    {
        using var br = new BinaryReader(File.OpenRead(path));
        if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
        // Sizes are taken from each chunk instead, so a zero here does not stop the read.
        br.ReadInt32(); // overall size, unreliable for streamed WAVs (they carry it as 0 until closed)
        if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");

        short format = 0, channels = 0, bits = 0;
        int hz = 0;
        while (br.BaseStream.Position < br.BaseStream.Length)
        {
            var id = new string(br.ReadChars(4));
            var size = br.ReadInt32();
            // A negative size would seek backwards or size the sample array wrongly.
            if (size < 0) throw new InvalidDataException($"invalid size {size} for chunk '{id}'");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException($"fmt chunk too short: {size} bytes");
                format = br.ReadInt16();
                channels = br.ReadInt16();
                hz = br.ReadInt32();
                br.ReadInt32(); // byte rate
                br.ReadInt16(); // block align
                bits = br.ReadInt16();
                // Skipping the extension bytes keeps the reader aligned on the next chunk header.
                br.BaseStream.Seek(size - 16, SeekOrigin.Current); // extension bytes, if any
            }
            else if (id == "data")
            {
                // The data chunk must come after fmt; before it the fields are still zero and this
                // check fails.
                if (format != 1 || channels != 1 || bits != 16)
                    throw new InvalidDataException($"expected 16-bit PCM mono, got format {format}, {channels} ch, {bits} bit");
                if (hz <= 0) throw new InvalidDataException($"invalid sample rate {hz}");
                long remaining = br.BaseStream.Length - br.BaseStream.Position;
                // The declared size is capped by the bytes actually left, so truncated or streamed
                // files with a zero or oversized size still read; an odd trailing byte is dropped.
                var samples = new float[(int)((size == 0 ? remaining : Math.Min(size, remaining)) / 2)];
                // Dividing by 32768 maps the 16-bit range onto -1 to just under 1.
                for (int i = 0; i < samples.Length; i++) samples[i] = br.ReadInt16() / 32768f;
                return hz == SampleRate ? samples : Resample(samples, hz);
            }
            else br.BaseStream.Seek(size + (size & 1), SeekOrigin.Current); // chunks are padded to even length
        }
        throw new InvalidDataException("no data chunk");
    }

    /// <summary>
    /// Band-limited sinc resampling with a Blackman window.
    /// </summary>
    public static float[] Resample(float[] samples, int rate)
    {
        if (rate == SampleRate) return samples;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rate);
        // Computed in long so the multiplication cannot overflow for long inputs; 48000 samples at
        // 48 kHz give 16000.
        long outputLength = (long)samples.Length * SampleRate / rate;
        if (outputLength > Array.MaxLength)
            throw new InvalidDataException($"resampled length {outputLength} exceeds the maximum array length");
        int divisor = Gcd(rate, SampleRate);
        // For 48 kHz, the GCD is 16000, so up is 1 and down is 3; for 44.1 kHz up is 160 and down
        // is 441.
        int up = SampleRate / divisor, down = rate / divisor;
        // Cutting at the lower rate's own Nyquist is what keeps 48 kHz speech from folding into the
        // band as audible aliasing; 0.95 leaves room for the filter's transition.
        const int halfWidth = 32; // taps on either side of the output sample
        double cutoff = 0.95 * Math.Min(1.0, (double)SampleRate / rate);

        // filters[phase] weights the taps around an output position that falls (phase/up) of the way
        // from one input sample to the next — one of `up` possible positions, precomputed once.
        var filters = new float[up][];
        for (int phase = 0; phase < up; phase++)
        {
            double frac = (double)phase / up;
            var taps = filters[phase] = new float[halfWidth * 2];
            for (int k = 0; k < taps.Length; k++)
            {
                // The kernel is centred between taps halfWidth-1 and halfWidth, shifted by the
                // fractional phase.
                double x = k - (halfWidth - 1) - frac;
                double sinc = x == 0 ? 1.0 : Math.Sin(Math.PI * cutoff * x) / (Math.PI * cutoff * x);
                double window = (x + halfWidth) / (2.0 * halfWidth); // 0..1 across the kernel, zero outside [0,1]
                double blackman = window is < 0 or > 1 ? 0.0 : 0.42 - 0.5 * Math.Cos(2 * Math.PI * window) + 0.08 * Math.Cos(4 * Math.PI * window);
                // Scaling by cutoff keeps the filter's gain near one after the band is narrowed.
                taps[k] = (float)(cutoff * sinc * blackman);
            }
        }

        var output = new float[(int)outputLength];
        for (int i = 0; i < output.Length; i++)
        {
            long position = (long)i * down;            // index into the up-times-longer conceptual input
            // Integer division picks the input sample just before the output position; the
            // remainder picks the phase filter.
            int index = (int)(position / up);
            var taps = filters[position % up];
            int start = index - (halfWidth - 1);
            float value = 0;
            for (int k = 0; k < taps.Length; k++)
            {
                int j = start + k;
                // Taps past either end of the input count as zero, which softens the first and
                // last few output samples.
                if (j >= 0 && j < samples.Length) value += samples[j] * taps[k];
            }
            output[i] = value;
        }
        return output;
    }

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
}

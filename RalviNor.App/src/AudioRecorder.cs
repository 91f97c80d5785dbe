/*
 * Records from a WASAPI capture endpoint and downmixes each incoming block into one shared mono
 * float buffer. Stop and RecordedSamples return that buffer resampled through Wav.Resample. Start
 * resolves the device, opens capture and launches a watchdog that reopens the device once if no
 * data arrives, then raises Silent. Append runs on capture callbacks, stamps lastData and raises
 * Level. Gate guards the buffer and the paused flag against Seconds, Pause, Resume and the
 * readers. Pause drops incoming audio, and Resume inserts a short silence.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using RalviNor.Speech;

namespace RalviNor.App;

/// <summary>Audio aufnehmen: Mikrofon über WASAPI, Ergebnis als Mono-Signal.</summary>
internal sealed class AudioRecorder : IDisposable
{
    /// <summary>
    /// Loudness per captured block, mapped linearly from -55 dB (0) to -10 dB (1).
    /// </summary>
    public event Action<float>? Level;

    /// <summary>Das Mikrofon liefert nichts mehr, obwohl die Aufnahme noch läuft.</summary>
    public event Action? Silent;

    private readonly Lock gate = new();
    private readonly List<float> buffer = [];
    private WasapiCapture? capture;
    private ManualResetEventSlim? stopped;
    private int rate;
    /// <summary>
    /// Tick count of the last non-empty block; 0 means no data since the last Open. It is shared
    /// through Interlocked between the capture callback and the watchdog.
    /// </summary>
    private long lastData;
    public string DeviceName { get; private set; } = "";
    private CancellationTokenSource? watchdog;
    private bool paused;
    /// <summary>
    /// Seconds of zeros inserted on Resume: at 48000 Hz that is 14400 samples.
    /// </summary>
    private const double PauseSeam = 0.3;

    public bool IsRecording => capture != null;

    public double Seconds
    {
        get
        {
            // Counts samples at the device rate, pause seams included; it is 0 before any device
            // has been opened.
            using (gate.EnterScope()) return rate == 0 ? 0 : buffer.Count / (double)rate;
        }
    }

    public void Start(string? deviceId, IEnumerable<string> fallbacks)
    {
        // Calling Start while recording leaves the running capture and its buffer untouched.
        if (capture != null) return;
        using (gate.EnterScope())
        {
            buffer.Clear();
            paused = false;
        }
        var device = AudioDevices.Resolve(DataFlow.Capture, deviceId, fallbacks)
            ?? throw new InvalidOperationException("Kein Mikrofon gefunden.");
        Open(device);
        watchdog = new CancellationTokenSource();
        _ = WatchAsync(device.ID, watchdog.Token);
    }

    private void Open(MMDevice device)
    {
        DeviceName = device.FriendlyName;
        var caller = SynchronizationContext.Current;
        // The capture is built with no synchronization context, so it does not pick up the
        // caller's. The finally restores the caller's context even if construction throws.
        SynchronizationContext.SetSynchronizationContext(null);
        WasapiCapture wasapi;
        try { wasapi = new WasapiCapture(device); }
        finally { SynchronizationContext.SetSynchronizationContext(caller); }
        var format = wasapi.WaveFormat;
        rate = format.SampleRate;
        var channels = format.Channels;
        var bits = format.BitsPerSample;
        // Extensible 32-bit formats are read as float; every other encoding goes to the integer
        // branches in Append.
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format.Encoding == WaveFormatEncoding.Extensible && bits == 32);

        stopped = new ManualResetEventSlim();
        wasapi.DataAvailable += (_, e) => Append(e.Buffer, e.BytesRecorded, channels, bits, isFloat);
        // The local copy makes the handler set this opening's event even after a later Open
        // replaces stopped.
        var signal = stopped;
        wasapi.RecordingStopped += (_, _) => signal.Set();

        // Resets the stamp so the watchdog judges only data from this opening.
        Interlocked.Exchange(ref lastData, 0);
        wasapi.StartRecording();
        capture = wasapi;
    }

    private async Task WatchAsync(string deviceId, CancellationToken cancellation)
    {
        try
        {
            // There are two checks 1.5 s apart. After the first empty wait, the same device is
            // reopened by id; after the second, Silent fires. Data seen at either check ends the
            // watch quietly.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await Task.Delay(1500, cancellation);
                if (Interlocked.Read(ref lastData) != 0) return;
                if (attempt == 0)
                {
                    Log.Write($"Mikrofon {DeviceName} liefert nichts, neuer Versuch");
                    capture?.StopRecording();
                    capture?.Dispose();
                    using var enumerator = new MMDeviceEnumerator();
                    Open(enumerator.GetDevice(deviceId));
                }
            }
            Silent?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write($"Mikrofon-Neustart fehlgeschlagen: {ex.Message}");
            // A failed reopen is reported as silence as well.
            Silent?.Invoke();
        }
    }

    private void Append(byte[] data, int count, int channels, int bits, bool isFloat)
    {
        var bytes = bits / 8;
        // Example: 16-bit stereo with 1920 bytes gives 1920 / (2 × 2) = 480 frames. A trailing
        // partial frame is ignored.
        var frames = count / (bytes * channels);
        if (frames == 0) return;
        // Stamped before the pause check, so a paused but working microphone still counts as
        // delivering data.
        Interlocked.Exchange(ref lastData, Environment.TickCount64);
        var sumSquare = 0.0;
        lock (gate)
        {
            if (paused) return;
            for (var i = 0; i < frames; i++)
            {
                // Kanäle zu einem Mono-Signal mitteln
                var sample = 0f;
                for (var ch = 0; ch < channels; ch++)
                {
                    var offset = (i * channels + ch) * bytes;
                    sample += !isFloat ? bits switch
                    {
                        24 => ((data[offset] << 8 | data[offset + 1] << 16 | data[offset + 2] << 24) >> 8) / 8388608f,
                        16 => BitConverter.ToInt16(data, offset) / 32768f,
                        _ => BitConverter.ToInt32(data, offset) / 2147483648f,
                    } : BitConverter.ToSingle(data, offset);
                }
                var value = sample / channels;
                buffer.Add(value);
                sumSquare += value * value;
            }
        }
        // The 1e-9 keeps the logarithm finite: pure silence gives about -180 dB, which clamps to
        // 0.
        var rms = Math.Sqrt(sumSquare / frames);
        var db = 20 * Math.Log10(rms + 1e-9);
        // Example: rms 0.01 gives -40 dB, and (-40 + 55) / 45 ≈ 0.33. This is raised on the
        // capture thread, outside the lock.
        Level?.Invoke((float)Math.Clamp((db + 55) / 45, 0, 1));
    }

    public void Pause()
    {
        lock (gate) paused = true;
    }

    public void Resume()
    {
        lock (gate)
        {
            // Resume without a preceding Pause adds nothing.
            if (!paused) return;
            paused = false;
            buffer.AddRange(new float[(int)(rate * PauseSeam)]);
        }
    }

    /// <summary>Bisher aufgenommene Tonprobe, ohne Aufnahme und Mikrofon anzuhalten.</summary>
    public float[] RecordedSamples()
    {
        float[] recorded;
        lock (gate) recorded = buffer.ToArray();
        // Returns empty when no device has been opened yet.
        return rate == 0 ? [] : Wav.Resample(recorded, rate);
    }

    public float[] Stop()
    {
        watchdog?.Cancel();
        if (capture == null) return [];
        try
        {
            capture.StopRecording();
            // Waits up to 500 ms for RecordingStopped so the final blocks reach the buffer; after
            // the timeout it carries on regardless.
            stopped?.Wait(TimeSpan.FromMilliseconds(500));
            var done = capture;
            // Disposal runs on a worker thread so Stop does not wait for the device to close.
            _ = Task.Run(() =>
            {
                try { done.Dispose(); }
                catch (Exception ex) { Log.Write("Aufnahme freigeben: " + ex.Message); }
            });
        }
        catch (Exception ex) { Log.Write("Aufnahme beenden: " + ex.Message); }
        // Cleared even if stopping threw, so IsRecording turns false and Start can open again.
        capture = null;
        float[] recorded;
        lock (gate) recorded = buffer.ToArray();
        // The buffer itself is kept; only the next Start clears it.
        return Wav.Resample(recorded, rate);
    }

    public void Dispose()
    {
        watchdog?.Cancel();
        // Unlike Stop, this neither waits for RecordingStopped nor returns samples.
        capture?.Dispose();
        capture = null;
    }
}

namespace RalviNor.Core.License;

/// <summary>
/// Where a hold-to-talk recording stands against the dictation length cap.
/// </summary>
public static class DictationLimit
{
    /// <summary>The phase a recording is in, measured against the entitlements' cap.</summary>
    /// <param name="elapsed">Since the recording started, not since the app did.</param>
    public static Phase PhaseAt(TimeSpan elapsed, Entitlements entitlements)
    {
        var max = entitlements.MaxDictationSeconds;

        // Stop is checked first, so a cap at or below the countdown point goes straight to Stop
        // without a countdown.
        if (elapsed.TotalSeconds >= max)
        {
            return Phase.Stop;
        }

        if (elapsed.TotalSeconds >= entitlements.CountdownFrom)
        {
            // Rounded up so the face never shows 0 while time remains: 14.2 s left shows 15, and
            // 0.3 s left shows 1.
            return Phase.Countdown((int)Math.Ceiling(max - elapsed.TotalSeconds));
        }

        return Phase.Normal;
    }

    /// <summary>The countdown's clock face, <c>0:15</c> — not <c>0:14.987</c>.</summary>
    public static string Format(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

    /// <summary>
    /// Seconds is meaningful only for Countdown and stays 0 for Normal and Stop.
    /// </summary>
    public readonly record struct Phase(Kind Kind, int Seconds = 0)
    {
        public static Phase Countdown(int seconds) => new(Kind.Countdown, seconds);

        /// <summary>The cap is reached; recording stops.</summary>
        public static readonly Phase Stop = new(Kind.Stop);

        public static readonly Phase Normal = new(Kind.Normal);
    }

    /// <summary>Below the countdown point, counting down to the cap, or at the cap.</summary>
    public enum Kind
    {
        Normal,

        /// <summary>The seconds left until the cap are counted down.</summary>
        Countdown,

        Stop,
    }
}

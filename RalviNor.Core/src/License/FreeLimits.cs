namespace RalviNor.Core.License;

/// <summary>
/// A 105-second countdown runs before the 120-second hard stop.
/// </summary>
public static class FreeLimits
{
    /// <summary>
    /// At 0.8, the warning appears at 2000 of 2500 weekly words.
    /// </summary>
    public const int WeeklyWords = 2500;
    public const int DictationSeconds = 120;
    public const int CountdownFrom = 105;
    public const int DictionaryEntries = 25;
    public const int HistoryDays = 7;
    public const double WarnFraction = 0.8;
}

public static class ProLimits
{
    public const int DictationSeconds = 900;
    /// <summary>
    /// Countdown starts 30 seconds before the 900-second stop, versus 15 seconds on the free plan.
    /// </summary>
    public const int CountdownFrom = 870;
}

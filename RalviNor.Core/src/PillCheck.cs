namespace RalviNor.Core;

/// Pill auto-close condition after "ready".
///   - PreparingFirstStart, Preparing, Error: once the app is ready and the grace period is over
///   - Status: once the app is no longer loading and the grace period is over
public static class PillCheck
{
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Strictly longer than Grace, so at exactly 2 s the pill stays visible; modes not listed never
    /// auto-hide.
    /// </summary>
    public static bool ShouldHide(PillMode mode, TimeSpan shownFor, bool appReady, bool appLoading) =>
        mode switch
        {
            PillMode.PreparingFirstStart or PillMode.Preparing or PillMode.Error => appReady && shownFor > Grace,
            PillMode.Status => !appLoading && shownFor > Grace,
            _ => false,
        };
}

/*
 * Grades a system into one of four support levels from the tier choice, the Windows build and
 * ARM64, with German reasons. Platform problems are gathered first, and any of them yields
 * NotSupported with all of them listed. Otherwise the tier's model sets the level and its reason
 * is reused.
 */
namespace RalviNor.Core.Hardware;

public static class SystemSupport
{
    /// <summary>
    /// Builds below this number are treated as Windows 10.
    /// </summary>
    public const int Windows11Build = 22000;

    public enum Level
    {
        Recommended,
        Supported,
        Limited,
        NotSupported,
    }

    public sealed record Assessment(Level Level, IReadOnlyList<string> Reasons)
    {
        /// <summary>
        /// German display text; NotSupported takes the default arm.
        /// </summary>
        public string Label => Level switch
        {
            Level.Recommended => "Empfohlen",
            Level.Supported => "Unterstützt",
            Level.Limited => "Eingeschränkt",
            _ => "Nicht unterstützt",
        };
    }

    public static Assessment Assess(
        TierChoice tier,
        int windowsBuild,
        bool arm64)
    {
        var problems = new List<string>();

        if (windowsBuild < Windows11Build)
            problems.Add("Windows 10 wird nicht unterstützt; RalviNor braucht Windows 11.");
        if (arm64)
            problems.Add("Windows auf ARM (z. B. Snapdragon) wird in dieser Version nicht unterstützt.");
        if (problems.Count > 0)
            return new Assessment(Level.NotSupported, problems);

        // RulesOnly takes the default arm: Limited, with a note appended to the tier reason.
        return tier.Model switch
        {
            TierModel.Lektor =>
                new Assessment(Level.Recommended, [tier.Reason]),
            TierModel.LektorKompakt =>
                new Assessment(Level.Supported, [tier.Reason]),
            _ =>
                new Assessment(
                    Level.Limited,
                    [tier.Reason +
                     ". Diktat und Fachregeln funktionieren, " +
                     "die KI-Überarbeitung nicht."]),
        };
    }
}

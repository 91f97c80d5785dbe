namespace RalviNor.Core;

    /// <summary>How the mode interacts with the history: new entries are saved only with
    /// the history active and the mode not on, or with history activated under the mode;
    /// old ones leave earlier, under the mode the own retention periods take effect,
    /// whichever cutoff is closer wins. Pure and dependency-free.</summary>
    public static class HistoryPolicy
    {
        /// <summary>Whether the acceptance saves the record into the history.</summary>
        public static bool SavesNew(bool keepHistory, bool secrecy, bool secrecyKeeps)
            => keepHistory && (!secrecy || secrecyKeeps);

        /// <summary>The later instant of the two cutoffs, or null when neither applies.
        /// A retention of zero days or less keeps entries forever.</summary>
        public static DateTime? Cutoff(DateTime now, int retentionDays,
            bool secrecy, bool secrecyKeeps, int secrecyHours)
        {
            // Zero or negative retention days disable the regular cutoff.
            DateTime? regular = retentionDays > 0 ? now.AddDays(-retentionDays) : null;
            // The mode's cutoff applies only when entries are kept under the mode at all.
            DateTime? mode = secrecy && secrecyKeeps ? now.AddHours(-secrecyHours) : null;
            // The later instant is the stricter cutoff: 30 days against 24 hours gives the 24-hour
            // point.
            return (regular, mode) switch
            {
                ({ } a, { } b) => a > b ? a : b,
                ({ } a, null) => a,
                (null, { } b) => b,
                _ => null
            };
        }
    }

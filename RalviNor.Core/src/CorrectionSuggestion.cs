using System;

namespace RalviNor.Core
{
    /// <summary>A word the user has corrected often enough to be worth suggesting.</summary>
    public sealed record CorrectionSuggestion
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Term { get; init; } = "";
        public string Misheard { get; init; } = "";
        /// <summary>Where the correction kept happening.</summary>
        public string AppName { get; init; } = "";
        /// <summary>
        /// Local time of creation, not UTC.
        /// </summary>
        public DateTime Date { get; init; } = DateTime.Now;
        /// <summary>
        /// Starts at 1, as one observed correction.
        /// </summary>
        public int Count { get; init; } = 1;
    }
}

/*
 * Holds license, beta and trial state in one mutable record; most fields are nullable, so a value
 * that was never set stays null instead of taking a default.
 */
namespace RalviNor.Core.License;

/// <summary>
/// As a record it compares by value across all sixteen properties, so two instances with equal
/// fields count as equal.
/// </summary>
public sealed record LicenseRecord
{
    public string? BetaToken { get; set; }
    public string? LicenseToken { get; set; }
    public string? LicenseKey { get; set; }
    public string? Kind { get; set; }
    public int? ActiveDevices { get; set; }
    public int? MaxDevices { get; set; }
    public bool BetaEnded { get; set; }
    public string? Problem { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    public int FailedChecks { get; set; }
    public DateTimeOffset? NextAttempt { get; set; }
    public DateTimeOffset? TrialStartedAt { get; set; }
    public string? TrialToken { get; set; }
    public string? TrialRefusal { get; set; }
    public string? EarlyCode { get; set; }
}

/*
 * Tier outcomes: Lektor, LektorKompakt, or rules only without a language model.
 */
namespace RalviNor.Core.Hardware;

public enum TierModel
{
    Lektor,
    LektorKompakt,
    RulesOnly,
}

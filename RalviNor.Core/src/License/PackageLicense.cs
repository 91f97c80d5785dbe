using System.Collections.Generic;

namespace RalviNor.Core.License;

/// <summary>
/// Which word lists and formatting rules a user is entitled to.
///
/// <para>Maps each package to the features that unlock it and keeps the checks
/// together. The coding package is also on when repository vocabulary is.</para>
/// </summary>
public static class PackageLicense
{
    /// <summary>The word list backing each package, when it has one.</summary>
    public static readonly IReadOnlyDictionary<string, FeatureId> VocabularyFeature = new Dictionary<string, FeatureId>
    {
        ["coding"]  = FeatureId.VocabPacks,
        ["medical"] = FeatureId.MedicalVocabulary,
        ["legal"]   = FeatureId.LegalVocabulary,
    };

    /// <summary>The regulated rules for a package, independent of its word list.</summary>
    public static readonly IReadOnlyDictionary<string, FeatureId> RulesFeature = new Dictionary<string, FeatureId>
    {
        ["medical"] = FeatureId.MedicalFormatting,
        ["legal"]   = FeatureId.LegalFormatting,
    };

    /// <summary>Whether the package is on at all.</summary>
    public static bool IsLicensed(string package, Entitlements entitlements)
    {
        // A package counts as on when either its word list or its regulated rules are enabled, so
        // medical or legal formatting alone turns the package on without loading its vocabulary.
        if (VocabularyFeature.TryGetValue(package, out var vocabulary) && entitlements.IsEnabled(vocabulary))
            return true;

        // Only medical and legal have a rules feature; an unknown package name falls through both
        // lookups and is never licensed.
        if (RulesFeature.TryGetValue(package, out var rules) && entitlements.IsEnabled(rules))
            return true;

        // Repository vocabulary switches on the coding package here, but HasWordLists still checks
        // VocabPacks only.
        return package == "coding" && entitlements.IsEnabled(FeatureId.RepoVocabulary);
    }

    /// <summary>Whether the package's word list loads.</summary>
    public static bool HasWordLists(string package, Entitlements entitlements) =>
        VocabularyFeature.TryGetValue(package, out var feature) && entitlements.IsEnabled(feature);

    /// <summary>Whether the regulated rules apply.</summary>
    public static bool HasRules(string package, Entitlements entitlements) =>
        RulesFeature.TryGetValue(package, out var feature) && entitlements.IsEnabled(feature);
}

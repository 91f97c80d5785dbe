namespace RalviNor.Core;

/// <summary>
/// The trusted verification keys for signed pack files. Only public halves live
/// here (nothing secret hardcoded); a pack file whose kid is not listed is not
/// verifiable.
/// </summary>
public static class PackSigningKeys
{
    /// <summary>
    /// kid → Ed25519 public half (base64, 32 bytes).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Live = new Dictionary<string, string>
    {
        ["p1"] = "vRmk6Ot5S2JegVNOHqVvbREhgc+Z7u/qcuvY3b19VH0=",
    };
}

namespace RalviNor.Core.Net;

/// <summary>
/// Ein Sprachmodell fürs Lokalmodell-Nachrüsten — was es ist und woher es kommt.
/// </summary>
public sealed record ModelSpec(
    string Id,
    string Label,
    string Repo,                          // huggingface.co/<Repo>
    string Revision,                      // fester Commit — das Lager zeigt immer auf dieselben Bytes
    IReadOnlyList<string> Files,          // die Gewichte, die dieses Modell braucht
    string Folder,                        // der Ordner dieses Modells
    IReadOnlyDictionary<string, string> Sha256 = null);   // Datei → SHA-256-Hex; null = noch nicht eingetragen

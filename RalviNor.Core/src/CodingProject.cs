using System.Security.Cryptography;
using System.Text;
namespace RalviNor.Core;

/// <summary>One scanned coding project with its scan statistics.</summary>
public sealed record CodingProject(string Path, string Name)
{
    public bool AddedManually { get; init; }
    public DateTime? LastScan { get; init; }
    public int Terms { get; init; }
    public int Files { get; init; }

    /// <summary>Stable id = first 16 hex chars of sha256 of the normalized, lowercased path.</summary>
    public string Id => IdFor(Path);

    /// <summary>
    /// Lowercasing makes paths differing only in case share an id; 16 hex chars keep 64 bits of the
    /// hash.
    /// </summary>
    public static string IdFor(string path) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ProjectLocator.Normalize(path).ToLowerInvariant()))).Substring(0, 16);
}

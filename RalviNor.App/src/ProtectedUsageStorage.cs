/*
 * Persists a Usage record as JSON, encrypted with Windows DPAPI under the current user's scope and
 * a fixed entropy value. Save and Load share the file path and that entropy, and caught errors go
 * to Log.Write instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static RalviNor.Core.License.WordQuota;

namespace RalviNor.App;

/// <summary>
/// Stores the word-quota usage record encrypted for the current user. A missing, unreadable or corrupt
/// file yields an empty usage record.
/// </summary>
internal sealed class ProtectedUsageStorage : IStorage
{
    /// <summary>
    /// Changing these bytes makes previously saved files fail to decrypt, so Load would return an
    /// empty record.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalviNor usage v1");
    private readonly string file;
    public ProtectedUsageStorage(string file) => this.file = file;

    public Usage Load()
    {
        try
        {
            if (!File.Exists(file)) return new(null, 0);
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
            // A JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<Usage>(bytes) ?? new(null, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            Log.Write("Wortzähler lesen: " + ex.Message);
            return new(null, 0);
        }
    }

    public void Save(Usage usage)
    {
        try
        {
            // The parent folder is created first so the write succeeds on a fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(usage), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Callers cannot tell whether the usage was persisted.
            Log.Write("Wortzähler speichern: " + ex.Message);
        }
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviNor.Core.Net;

/// <summary>
/// Loads model files from a Hugging Face mirror.
///
/// The listing endpoint states every file's size (and, for large files,
/// its SHA-256), so downloads are verified byte for byte. Each request asks
/// for at most <see cref="RangeBytes"/>, and an interrupted file is continued
/// with an HTTP Range request rather than restarted.
///
/// A file is moved into place only after its hash matched; an unverified file
/// never carries its final name, so an interrupted download cannot pass for a
/// usable one on the next start. Verified hashes are kept in a per-model
/// manifest, so an unchanged file is not hashed again but is still checked for
/// presence and size.
/// </summary>
public sealed class ModelDownloader
{
    /// <summary>Tries per request before a download fails.</summary>
    public const int Attempts = 4;

    private readonly HttpClient http;
    private readonly Uri mirror;
    private readonly string root;

    public ModelDownloader(HttpClient http, Uri mirror, string root)
    {
        this.http = http;
        this.mirror = mirror;
        this.root = root;
        // 16 MiB per request: a 100 MiB file takes seven requests, six full ones and a final 4
        // MiB.
        this.RangeBytes = 16L * 1024 * 1024;
        // Waits 1 s, 2 s and 4 s before retries two to four. The fourth failure is rethrown
        // without waiting, so at most 7 s are spent waiting per request.
        this.RetryDelay = attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>Largest single request; a file is fetched as several parts.</summary>
    public long RangeBytes { get; init; }

    /// <summary>Wait before the given retry; injectable so tests stay fast.</summary>
    public Func<int, TimeSpan> RetryDelay { get; init; }

    /// <summary>
    /// Keyed by Id, not Folder, so models that share the root folder keep separate manifests.
    /// </summary>
    private string ManifestPath(ModelSpec spec) =>
        Path.Combine(root, ".manifests", spec.Id + ".json");

    /// <summary>
    /// Listing paths always use '/'. An empty Folder puts the files directly into root.
    /// </summary>
    private string Target(ModelSpec spec, string file) =>
        Path.Combine(root, spec.Folder, file.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>True when every declared file is present and not empty.</summary>
    public bool IsPresent(ModelSpec spec) =>
        spec.Files.All(f =>
        {
            // Only checks presence and length; neither size nor hash is compared here.
            var info = new FileInfo(Target(spec, f));
            return info is { Exists: true, Length: > 0 };
        });

    /// <summary>
    /// Removes the files a model consists of and reports the models of which
    /// anything was there. Only files the model names are touched; the model's
    /// own folder is removed once it is empty again. A file that cannot be
    /// deleted is left where it is.
    /// </summary>
    public IReadOnlyList<ModelSpec> Remove(IEnumerable<ModelSpec> specs)
    {
        var removed = new List<ModelSpec>();
        foreach (var spec in specs)
        {
            // The manifest and any partial downloads go together with the files.
            var everything = spec.Files.SelectMany(f => new[] { Target(spec, f), Target(spec, f) + ".partial" })
                .Append(ManifestPath(spec));
            var any = false;
            // A model counts as removed as soon as one of its files existed, even when that file
            // was locked and stayed.
            foreach (var file in everything.Where(File.Exists))
            {
                any = true;
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {   // Locked (a model file a running engine has open): it is left
                    // where it is.
                }
            }
            var folder = Path.Combine(root, spec.Folder);
            // An empty Folder means root itself, which must never be deleted. A folder still
            // holding anything, including leftovers of other models, is kept.
            if (spec.Folder.Length > 0 && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                try { Directory.Delete(folder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            if (any) removed.Add(spec);
        }
        return removed;
    }

    /// <param name="progress">Bytes over the files actually transferred, so a
    /// download resumed after an interruption reports what is still to come.</param>
    public async Task<string> DownloadAsync(ModelSpec spec, IProgress<(long Done, long Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(root, spec.Folder);
        Directory.CreateDirectory(folder);
        var manifest = LoadManifest(spec);

        // A model that is already verified needs no listing and no hashing at
        // all, which keeps later starts instant.
        if (spec.Files.All(f => manifest.Verified.ContainsKey(f) && File.Exists(Target(spec, f))))
        {
            return folder;
        }

        var entries = await RetryAsync(() => ListingAsync(spec, cancellationToken), cancellationToken);
        var selected = spec.Files.Select(f =>
            entries.FirstOrDefault(e => e.Path == f) ?? throw new DownloadFailure($"{spec.Repo}: {f} fehlt auf dem Spiegel")).ToList();
        // A mirror lagging the upstream would otherwise load a tampered or stale file.
        var altered = selected.FirstOrDefault(e => spec.Sha256?.GetValueOrDefault(e.Path) is { } wanted && e.LfsInfo?.Oid != wanted);
        if (altered is not null)
        {
            throw new DownloadFailure($"{spec.Repo}: {altered.Path} auf dem Spiegel ist nicht die erwartete Fassung");
        }

        var todo = new List<Entry>();
        foreach (var entry in selected)
        {
            var target = Target(spec, entry.Path);
            // The manifest stores ExpectedHash. When the mirror publishes a new hash the strings
            // differ and the file is checked again.
            if (manifest.Verified.GetValueOrDefault(entry.Path) == entry.ExpectedHash)
            {
                var info = new FileInfo(target);
                if (info.Exists && info.Length == entry.Size)
                {
                    continue;
                }
            }

            // The size comparison comes first so a file of the wrong length is never read for
            // hashing.
            var matches = File.Exists(target) && new FileInfo(target).Length == entry.Size
                && await MatchesAsync(target, entry, cancellationToken);

            if (matches)
            {
                manifest.Verified[entry.Path] = entry.ExpectedHash;
                // Saved after each file so an interruption keeps what was already verified.
                SaveManifest(spec, manifest);
            }
            else
            {
                todo.Add(entry);
            }
        }

        var total = todo.Sum(e => e.Size);
        long finished = 0;
        progress?.Report((0, total));
        // Smallest first, so small files are finished and recorded before the longest transfer
        // begins.
        foreach (var entry in todo.OrderBy(e => e.Size))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Target(spec, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copied because the closure would otherwise see finished after later files were
            // added.
            var done = finished;
            await FetchAsync(spec, entry, target, written => progress?.Report((done + written, total)), cancellationToken);
            finished += entry.Size;
            manifest.Verified[entry.Path] = entry.ExpectedHash;
            SaveManifest(spec, manifest);
        }
        progress?.Report((total, total));
        return folder;
    }

    private async Task<List<Entry>> ListingAsync(ModelSpec spec, CancellationToken cancellationToken)
    {
        // The mirror URI's path must end with '/', otherwise its last segment is replaced by this
        // relative path.
        var url = new Uri(mirror, $"api/models/{spec.Repo}/tree/{spec.Revision}?recursive=true");
        using var response = await http.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new DownloadFailure($"{spec.Repo} (Dateiliste): HTTP {(int)response.StatusCode}");
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var entries = JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
        // Directory entries are dropped; only files can be requested.
        return entries.Where(e => e.Type == "file").ToList();
    }

    private async Task FetchAsync(ModelSpec spec, Entry entry, string target, Action<long> progress, CancellationToken cancellationToken)
    {
        // The partial file keeps the .partial suffix so a crash leaves nothing that
        // looks like a finished model; it is renamed only after its hash verified.
        var partial = target + ".partial";
        // A partial file longer than the listed size cannot belong to this file version.
        if (File.Exists(partial) && new FileInfo(partial).Length > entry.Size)
        {
            File.Delete(partial); // From a different file version; cannot be resumed.
        }

        // EscapeDataString also encodes '/', which is restored, so "sub dir/a b.onnx" becomes
        // "sub%20dir/a%20b.onnx".
        var url = new Uri(mirror, $"{spec.Repo}/resolve/{spec.Revision}/{Uri.EscapeDataString(entry.Path).Replace("%2F", "/")}");
        await using (var file = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
        {
            // Resumes where the partial file ends.
            var offset = file.Length;
            file.Position = offset;
            progress(offset);
            while (offset < entry.Size)
            {
                // Range ends are inclusive. With 20 MiB and 16 MiB parts the requests are
                // 0–16777215 and 16777216–20971519.
                var end = Math.Min(offset + RangeBytes, entry.Size) - 1;
                // Fixed per part because a retry must restart at the same position.
                var start = offset;
                var gained = await RetryAsync(async () =>
                {
                    file.SetLength(start); // Discard a truncated part from a failed attempt.
                    file.Position = start;
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Range = new RangeHeaderValue(start, end);
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        throw new DownloadFailure($"{entry.Path}: HTTP {(int)response.StatusCode}");
                    if (response.StatusCode == HttpStatusCode.OK && start > 0)
                    {
                        // A mirror that ignores the Range header sends the whole file;
                        // appending it would corrupt, so it is restarted instead.
                        file.SetLength(0);
                        file.Position = 0;
                        // Set to zero so that adding the returned length gives the whole file size
                        // and the outer loop ends.
                        offset = 0;
                    }
                    await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
                    var buffer = new byte[1024 * 1024];
                    long written = 0;
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        written += read;
                        progress(offset + written);
                    }
                    // Flushed so the bytes counted as gained are really in the file.
                    await file.FlushAsync(cancellationToken);
                    return written;
                }, cancellationToken);
                // Zero bytes would leave offset unchanged and repeat this part forever.
                if (gained == 0) throw new DownloadFailure(entry.Path + ": leere Antwort");
                offset += gained;
            }
        }

        if (new FileInfo(partial).Length != entry.Size || !await MatchesAsync(partial, entry, cancellationToken))
        {
            // Deleted so the next attempt starts from scratch instead of resuming bad data.
            File.Delete(partial);
            throw new DownloadFailure(entry.Path + ": Prüfsumme stimmt nicht");
        }
        // Overwrites an older file version left under the final name.
        File.Move(partial, target, overwrite: true);
    }

    /// <summary>
    /// Retries a failed attempt with a growing wait: a dropped connection is
    /// routine on long transfers and is not the user's problem until several
    /// attempts in a row fail. The last failure is rethrown unchanged and
    /// cancellation is never retried.
    /// </summary>
    private async Task<T> RetryAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            // The filter lets the exception of the last attempt propagate.
            try { return await work(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) when (attempt < Attempts)
            {
                await Task.Delay(RetryDelay(attempt), cancellationToken);
            }
        }
    }

    /// <summary>Hugging Face lists LFS files with their SHA-256; the small
    /// remainder carries a git blob id, which is verified from the data itself.</summary>
    public static async Task<bool> MatchesAsync(string path, Entry entry, CancellationToken cancellationToken = default)
    {
        // A buffer size of 1 turns off FileStream's own buffering; the 4 MiB reads below are large
        // enough.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        if (stream.Length != entry.Size) return false;
        // With neither hash listed, the size is the only check.
        if (entry.LfsInfo is null && entry.Oid is null) return true;

        using var hash = IncrementalHash.CreateHash(entry.LfsInfo is not null ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
        if (entry.LfsInfo is null)
            hash.AppendData(Encoding.ASCII.GetBytes($"blob {stream.Length}\0"));
        var buffer = new byte[4 * 1024 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            hash.AppendData(buffer, 0, read);
        // Compared as lowercase hex, so the listing's oids must be lowercase to match.
        return Convert.ToHexStringLower(hash.GetHashAndReset()) == (entry.LfsInfo?.Oid ?? entry.Oid);
    }

    private sealed class Manifest
    {
        [JsonPropertyName("verified")]
        public Dictionary<string, string> Verified { get; set; } = new();
    }

    private Manifest LoadManifest(ModelSpec spec)
    {
        try
        {
            return File.Exists(ManifestPath(spec))
                ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(ManifestPath(spec))) ?? new Manifest()
                : new Manifest();
        }
        catch (JsonException)
        {
            return new Manifest(); // A damaged manifest only costs one re-hash pass.
        }
    }

    private void SaveManifest(ModelSpec spec, Manifest manifest)
    {
        var path = ManifestPath(spec);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a temporary file and moved, so a crash leaves either the old or the new
        // manifest whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(manifest));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public sealed record Entry(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("oid")] string? Oid,
        [property: JsonPropertyName("lfs")] Lfs? LfsInfo)
    {
        /// <summary>
        /// The prefix keeps hash kinds apart; a file listed without any hash is recorded as e.g.
        /// "size:1024". Changing this format makes every manifest entry mismatch once, causing one
        /// re-hash pass.
        /// </summary>
        public string ExpectedHash => LfsInfo is { } lfs ? "sha256:" + lfs.Oid : Oid is { } git ? "git:" + git : $"size:{Size}";
    }

    public sealed record Lfs([property: JsonPropertyName("oid")] string Oid);

    public sealed class DownloadFailure : Exception
    {
        public DownloadFailure(string message, Exception? inner = null) : base(message, inner) { }
    }
}

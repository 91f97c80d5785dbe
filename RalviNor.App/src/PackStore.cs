/*
 * Keeps a directory of signed word-list files together with an in-memory map of the packs that
 * passed verification. Load reads whatever is already on disk without using the network.
 * CheckAsync fetches a signed index and then downloads each listed pack whose Package is
 * requested, saving it to disk and adding it to the map. The lock guards only the installed map,
 * while Index, IsBusy and Problem are set outside it. Changed fires when a check starts, when it
 * ends, and after RemoveAll.
 */
using System.IO;
using RalviNor.Core;
using RalviNor.Core.License;
using RalviNor.Core.Net;

namespace RalviNor.App;

// Die eingespielten Wortlisten und ihr signierter Index.
internal sealed class PackStore
{
    private readonly string directory;
    /// <summary>
    /// Every index and pack, whether read from disk or downloaded, is verified against this key
    /// table.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> keys = LicenseSigningKeys.Table(PackSigningKeys.Live);
    private readonly System.Threading.Lock gate = new();
    /// <summary>
    /// Load and RemoveAll replace this map as a whole, and DownloadAsync updates single entries;
    /// every access goes through gate.
    /// </summary>
    private Dictionary<string, WordPack> installed = [];

    public PackStore(string directory) => this.directory = directory;

    public PackIndex? Index { get; private set; }

    public IReadOnlyList<WordPack> Packs
    {
        get
        {
            using var scope = this.gate.EnterScope();
            // Returns a sorted copy, so callers can enumerate it without holding the lock.
            return [.. this.installed.Values.OrderBy(static p => p.Id, StringComparer.Ordinal)];
        }
    }

    // Was schon eingespielt ist, wird ohne Netz benutzt.
    public void Load()
    {
        var found = new Dictionary<string, WordPack>();
        if (Directory.Exists(this.directory))
        {
            foreach (var file in Directory.GetFiles(this.directory, "*.vfp"))
            {
                try
                {
                    var text = File.ReadAllText(file);
                    if (Path.GetFileName(file) == "index.vfp")
                    {
                        this.Index = SignedPackFile.Index(text, this.keys);
                    }
                    else
                    {
                        var pack = SignedPackFile.Pack(text, this.keys);
                        // A pack counts only if its Id matches the file name: "de-basic.vfp" must
                        // contain Id "de-basic", or it is silently ignored.
                        if (pack is not null && pack.Id == Path.GetFileNameWithoutExtension(file))
                        {
                            found[pack.Id] = pack;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SignedPackFile.Invalid)
                {
                    // A broken file is logged and skipped while the other files still load; if
                    // index.vfp fails, Index keeps its earlier value.
                    Log.Write("Wortliste " + Path.GetFileName(file) + " nicht verwendet: " + ex.Message);
                }
            }
        }
        using (var scope = this.gate.EnterScope())
        {
            // Swapping in the new map drops any pack whose file has disappeared.
            this.installed = found;
        }
    }

    public bool IsBusy { get; private set; }
    public event Action? Changed;
    public string? Problem { get; private set; }

    // Holt den Index und die benötigten Listen nach.
    public async Task<bool> CheckAsync(IReadOnlySet<string> packages)
    {
        var changed = false;
        this.IsBusy = true;
        this.Problem = null;
        this.Changed?.Invoke();
        try
        {
            var text = await FetchAsync("index.json");
            // The index is verified before it is written, so only text that passed the check
            // reaches index.vfp.
            var index = SignedPackFile.Index(text, this.keys);
            Directory.CreateDirectory(this.directory);
            await File.WriteAllTextAsync(Path.Combine(this.directory, "index.vfp"), text);
            this.Index = index;
            foreach (var item in index.Packs.Where(p => packages.Contains(p.Package)))
            {
                // The result is true once any pack downloads; a failing download ends the loop,
                // but packs fetched before it stay installed.
                changed |= await this.DownloadAsync(item.Id);
            }
            return changed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or SignedPackFile.Invalid)
        {
            this.Problem = ex.Message;
            Log.Write("Wortlisten nicht erreichbar: " + ex.Message);
            return false;
        }
        finally
        {
            this.IsBusy = false;
            this.Changed?.Invoke();
        }
    }

    private async Task<bool> DownloadAsync(string id)
    {
        // Ids are limited to lowercase letters, digits and hyphens, so an id cannot point outside
        // the directory; other ids are skipped.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z0-9-]+$")) { return false; }
        var text = await FetchAsync(id + ".json");
        var pack = SignedPackFile.Pack(text, this.keys);
        if (pack.Id != id) { throw new SignedPackFile.Invalid(SignedPackFile.Failure.Inconsistent); }
        var path = Path.Combine(this.directory, id + ".vfp");
        // Writing to .tmp and then moving it over the target means an interrupted download never
        // damages the existing file.
        await File.WriteAllTextAsync(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
        using (var scope = this.gate.EnterScope()) { this.installed[id] = pack; }
        return true;
    }

    private static async Task<string> FetchAsync(string name)
    {
        using var response = await LicenseManager.Http.GetAsync(new Uri(Endpoints.Packs, name));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public void RemoveAll()
    {
        using (var scope = this.gate.EnterScope()) { this.installed = []; }
        this.Index = null;
        // The memory state is already cleared, so a failed delete is only logged.
        try { if (Directory.Exists(this.directory)) { Directory.Delete(this.directory, recursive: true); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Wortlisten löschen: " + ex.Message);
        }
        this.Changed?.Invoke();
    }
}

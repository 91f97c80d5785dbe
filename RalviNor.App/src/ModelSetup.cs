using System.Diagnostics;
using System.Globalization;
using RalviNor.Core;
using RalviNor.Core.Net;

namespace RalviNor.App;

/// <summary>
/// Loads speech and cleanup models before their first use and tracks one progress row per model.
/// </summary>
internal sealed class ModelSetup
{
    private readonly RalviNor.Core.Net.ModelDownloader downloader = new(
        RalviNor.Core.Net.LordavanHttp.Create(
            LicenseManager.AppVersion,
            LicenseManager.NetworkAudit ? line => Log.Write("network-audit " + line) : null,
            timeout: TimeSpan.FromMinutes(2),
            testOrigin: Mirror == RalviNor.Core.Net.Endpoints.Models ? null : Mirror),
        Mirror, AppPaths.Models);
    private readonly Dictionary<string, Item> items = new();
    private readonly Dictionary<string, Task<bool>> running = new();

    /// <summary>
    /// Model origin, with trailing slash. RALVINOR_MODELS_URL overrides it only in development
    /// builds or when a custom data directory is set.
    /// </summary>
    public static Uri Mirror { get; } =
        (AppPaths.IsDevelopmentBuild
         || Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR") is { Length: > 0 })
        && Uri.TryCreate(Environment.GetEnvironmentVariable("RALVINOR_MODELS_URL"), UriKind.Absolute, out var mirror)
            ? new Uri(mirror.AbsoluteUri.TrimEnd('/') + "/")
            : RalviNor.Core.Net.Endpoints.Models;

    public enum Status { Waiting, Downloading, Done, Failed }

    public sealed record Item(ModelSpec Spec, Status Status, long Done, long Total, string? Error)
    {
        /// <summary>
        /// A finished row with no known size still shows 100 percent.
        /// </summary>
        public int Percent => Total > 0 ? (int)(Done * 100 / Total) : Status == Status.Done ? 100 : 0;
    }

    public event Action? Changed;

    public IReadOnlyList<Item> Items => items.Values.ToList();

    public Item? Get(ModelSpec spec) => items.GetValueOrDefault(spec.Id);

    public bool IsPresent(ModelSpec spec) => downloader.IsPresent(spec);

    public static ModelSpec SpecFor(CleanupModel model) => CleanupModels.Spec(model);

    /// <summary>True once the model pack is verified and on disk.</summary>
    public Task<bool> EnsureAsync(ModelSpec spec, CancellationToken cancellationToken = default)
    {
        // Two callers must not start two downloads of the same model.
        // A second caller gets the first one's outcome instead.
        if (running.TryGetValue(spec.Id, out var pending))
            return pending;
        var task = Run();
        // A download that completed synchronously has already run its finally, so storing it here
        // would leave a finished task in the map and block later retries.
        if (!task.IsCompleted)
            running[spec.Id] = task;
        return task;

        async Task<bool> Run()
        {
            try
            {
                return await DownloadAsync(spec, cancellationToken);
            }
            finally
            {
                // Removing the entry on every outcome, including cancellation, lets a later call
                // retry after a failure.
                running.Remove(spec.Id);
            }
        }
    }

    /// <summary>
    /// Downloads a model that is not on disk yet. A failed download returns false;
    /// showing it is the caller's job.
    /// </summary>
    private async Task<bool> DownloadAsync(ModelSpec spec, CancellationToken cancellationToken)
    {
        if (downloader.IsPresent(spec))
        {
            Set(new Item(spec, Status.Done, 0, 0, null));
            return true;
        }
        Set(new Item(spec, Status.Downloading, 0, 0, null));
        Log.Write("Modell-Download: " + spec.Label + " von " + Mirror.Host);
        var shown = -1;
        // Update the row only once per percent; Progress<T> posts every report to the UI thread.
        var progress = new Progress<(long Done, long Total)>(p =>
        {
            // With no known total the row stays at 0 percent; for example 250 of 1000 bytes shows
            // 25.
            var percent = p.Total > 0 ? (int)(p.Done * 100 / p.Total) : 0;
            // The final report (Done equal to Total) always gets through, so the row reaches its
            // full size even when the percent did not change.
            if (percent == shown && p.Done < p.Total)
                return;
            shown = percent;
            Set(new Item(spec, Status.Downloading, p.Done, p.Total, null));
        });
        // Duration per model for the log.
        var clock = Stopwatch.StartNew();
        try
        {
            await Task.Run(() => downloader.DownloadAsync(spec, progress, cancellationToken), cancellationToken);
            // The size comes from the last progress report that was shown, so a pack that reported
            // no total ends as Done with 0 of 0.
            Set(new Item(spec, Status.Done, items[spec.Id].Total, items[spec.Id].Total, null));
            Log.Write($"Modell-Download fertig: {spec.Label} in {clock.Elapsed.TotalSeconds:F0} s");
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A failed download marks its row as failed instead of throwing.
            var message = error is ModelDownloader.DownloadFailure ? error.Message
                : error.GetType().Name + ": " + error.Message;
            Log.Write("Modell-Download fehlgeschlagen: " + spec.Label + ": " + message);
            Set(new Item(spec, Status.Failed, items[spec.Id].Done, items[spec.Id].Total, message));
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancelled download no longer runs, so its row goes back to waiting.
            Set(new Item(spec, Status.Waiting, items[spec.Id].Done, items[spec.Id].Total, null));
            throw;
        }
    }

    /// <summary>
    /// Removes the retired model packs that are not being downloaded and returns their labels.
    /// </summary>
    public async Task<IReadOnlyList<string>> RemoveRetiredAsync()
    {
        // Packs with a download in progress are skipped, so a pack being fetched is not deleted
        // underneath it.
        var retired = RalviNor.Core.Net.ModelCatalog.Retired.Where(spec => !running.ContainsKey(spec.Id)).ToList();
        return (await Task.Run(() => downloader.Remove(retired)))
            .Select(spec => spec.Label).ToList();
    }

    private void Set(Item item)
    {
        items[item.Spec.Id] = item;
        Changed?.Invoke();
    }

    public static string Size(Item item)
    {
        var culture = CultureInfo.GetCultureInfo("de-DE");
        // Below 1,000,000,000 bytes the size is shown in whole MB, cut off rather than rounded:
        // 999,999,999 bytes shows as 999 MB. Above that it is shown in GB with one decimal and a
        // German decimal comma, e.g. 1,5 von 2,3 GB.
        return item.Total < 1_000_000_000
            ? $"{item.Done / 1_000_000} von {item.Total / 1_000_000} MB"
            : (item.Done / 1e9).ToString("0.0", culture) + " von "
              + (item.Total / 1e9).ToString("0.0", culture) + " GB";
    }
}

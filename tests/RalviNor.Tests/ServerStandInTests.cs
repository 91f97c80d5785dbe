/*
 * Starts ServerStandIn in-process once for the whole test class and runs model downloads, feedback
 * delivery and license activation against it. The fixture gives two clients: a mirror client that
 * reaches the server over plain HTTP, and a client that sends every HTTPS connection to the
 * server's local port and trusts only its certificate. Download tests publish random bytes into
 * the mirror folder, download them into their own local folder and inspect the files, manifest,
 * progress reports and recorded requests. Because the fixture is shared, recorded requests build
 * up across tests, so a test that counts them clears the queue first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using RalviNor.Core.License;
using RalviNor.Core.Net;
using RalviNor.Stubs;
using Xunit;

namespace RalviNor.Tests;

/// <summary>The server stand-in (stubs/ServerStandIn), started in-process on free ports of 127.0.0.1.</summary>
public sealed class ServerStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Holds the mirror, the feedback folder and each test's download folder, and is deleted with
    /// everything in it in DisposeAsync.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("ralvinor-standin-").FullName;
    public readonly ConcurrentQueue<string> Requests = new();
    /// <summary>
    /// The certificate the server presents on HTTPS; MappedClient accepts this one and no other.
    /// </summary>
    public X509Certificate2 Certificate = ServerStandIn.Certificate();
    public WebApplication App = null!;
    public Uri Http = null!;
    public int HttpsPort;

    public string Models => Path.Combine(Folder, "mirror");
    public string Feedback => Path.Combine(Folder, "feedback");

    public async Task InitializeAsync()
    {
        // Port 0 for both schemes lets the OS choose free ports; every request line the server
        // reports is queued in Requests.
        App = ServerStandIn.Create(Models, Feedback, 0, 0, Certificate, Requests.Enqueue);
        await App.StartAsync();
        // The trailing slash makes relative request paths resolve beneath this origin.
        Http = new Uri(App.Urls.Single(u => u.StartsWith("http:")) + "/");
        HttpsPort = new Uri(App.Urls.Single(u => u.StartsWith("https:"))).Port;
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>A mirror client as the program makes it, allowed to reach the stand-in through testOrigin.</summary>
    public HttpClient MirrorClient() => LordavanHttp.Create("1.0.0", timeout: TimeSpan.FromSeconds(20), testOrigin: Http);

    /// <summary>A client whose connect step takes every .example host to the stand-in's HTTPS port on
    /// 127.0.0.1, trusting only the stand-in's certificate.</summary>
    public HttpClient MappedClient() => LordavanHttp.Create("1.0.0", timeout: TimeSpan.FromSeconds(20), inner: new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            // The host and port of the request are ignored: every connection, whatever .example
            // host it names, opens to the loopback HTTPS port.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, HttpsPort), cancellationToken);
            // ownsSocket closes the socket with the stream; certificate validation then compares
            // only the certificate hash, so the .example host name does not need to match the
            // certificate.
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == Certificate.GetCertHashString() },
    });

    /// <summary>Puts a file of random bytes on the mirror and gives its content.</summary>
    public byte[] Publish(ModelSpec spec, string file, int size)
    {
        // Files lie under repo and revision, the layout the downloader requests from the mirror.
        var path = Path.Combine(Models, spec.Repo, spec.Revision, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Random bytes give a new hash on every call, which lets a test change a file's content
        // while keeping its size.
        var bytes = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }
}

public sealed class ServerStandInTests(ServerStandInFixture standIn) : IClassFixture<ServerStandInFixture>
{
    /// <summary>
    /// Every test instance gets its own 60-second token, so a stuck network call fails the test
    /// instead of hanging it.
    /// </summary>
    private readonly CancellationToken bounded = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    /// <summary>
    /// Records every progress report; OnFirst runs once, on the first report, which lets a test
    /// change the mirror while a download is under way.
    /// </summary>
    private sealed class Reports : IProgress<(long Done, long Total)>
    {
        public readonly List<(long Done, long Total)> All = new();
        public Action? OnFirst;
        public void Report((long Done, long Total) value)
        {
            All.Add(value);
            if (All.Count == 1) OnFirst?.Invoke();
        }
    }

    /// <summary>
    /// Each call uses a fresh local folder, so downloads in different tests never see each other's
    /// files; a zero retry delay keeps retries from waiting.
    /// </summary>
    private (ModelDownloader Downloader, string Root) Downloader(long rangeBytes = 16L * 1024 * 1024)
    {
        var root = Path.Combine(standIn.Folder, "local-" + Guid.NewGuid().ToString("N"));
        return (new ModelDownloader(standIn.MirrorClient(), standIn.Http, root) { RangeBytes = rangeBytes, RetryDelay = _ => TimeSpan.Zero }, root);
    }

    [Fact]
    public async Task ModelDownloadLandsVerified()
    {
        var spec = ModelCatalog.SileroVad;
        var bytes = standIn.Publish(spec, "silero_vad.onnx", 200_000);
        var (downloader, root) = Downloader();

        var folder = await downloader.DownloadAsync(spec, cancellationToken: bounded);

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "silero_vad.onnx")));
        Assert.False(File.Exists(Path.Combine(folder, "silero_vad.onnx.partial")));
        // The manifest is stored under .manifests in the root, named by the spec id, and lists the
        // file's hash as lower-case hex SHA-256.
        var manifest = File.ReadAllText(Path.Combine(root, ".manifests", spec.Id + ".json"));
        Assert.Contains("sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)), manifest);
        Assert.True(downloader.IsPresent(spec));
    }

    [Fact]
    public async Task ModelNotMatchingTheSpecHashIsRefused()
    {
        // The catalogue pins this file's SHA-256; the mirror holds other bytes.
        var spec = ModelCatalog.Lektor;
        // Random bytes can never match the hash the catalogue pins, so the download must fail.
        standIn.Publish(spec, spec.Files[0], 4_000);
        var (downloader, root) = Downloader();

        await Assert.ThrowsAsync<ModelDownloader.DownloadFailure>(() => downloader.DownloadAsync(spec, cancellationToken: bounded));

        // Neither the final file nor the partial one may remain after the refusal.
        Assert.False(File.Exists(Path.Combine(root, spec.Files[0])));
        Assert.False(File.Exists(Path.Combine(root, spec.Files[0] + ".partial")));
    }

    [Fact]
    public async Task DownloadNotMatchingTheListedHashIsRemoved()
    {
        var spec = new ModelSpec("changed", "Changed", "test/changed", "main", new[] { "model.bin" }, "changed");
        standIn.Publish(spec, "model.bin", 100_000);
        var (downloader, root) = Downloader();
        // Once the listing is read, the mirror's file is replaced by other bytes of the same size.
        var reports = new Reports { OnFirst = () => standIn.Publish(spec, "model.bin", 100_000) };

        var failure = await Assert.ThrowsAsync<ModelDownloader.DownloadFailure>(() => downloader.DownloadAsync(spec, reports, bounded));

        // The failure message is in German and names the checksum.
        Assert.Contains("Prüfsumme", failure.Message);
        Assert.False(File.Exists(Path.Combine(root, "changed", "model.bin")));
        Assert.False(File.Exists(Path.Combine(root, "changed", "model.bin.partial")));
    }

    [Fact]
    public async Task InterruptedDownloadResumesWithRange()
    {
        // A separate id and repo keep this file apart from the one the other test publishes for
        // the same model in the shared mirror.
        var spec = ModelCatalog.SileroVad with { Id = "resumed", Repo = "test/resumed" };
        var bytes = standIn.Publish(spec, "silero_vad.onnx", 300_000);
        var (downloader, root) = Downloader(rangeBytes: 64 * 1024);
        Directory.CreateDirectory(root);
        // A partial file holding the first 150000 bytes is where the download resumes.
        File.WriteAllBytes(Path.Combine(root, "silero_vad.onnx.partial"), bytes[..150_000]);
        var reports = new Reports();
        // Cleared so only this download's requests are counted.
        standIn.Requests.Clear();

        await downloader.DownloadAsync(spec, reports, bounded);

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, "silero_vad.onnx")));
        var ranges = standIn.Requests.Where(r => r.Contains("/resolve/")).ToList();
        // Resuming at 150000 with 64 KiB ranges asks first for 150000 to 215535, since 150000 +
        // 65536 - 1 = 215535, and the server answers 206.
        Assert.Contains("bytes=150000-215535 -> 206", ranges[0]);
        // The remaining 150000 bytes need three ranges: two full ones of 65536 bytes and one of
        // 18928.
        Assert.Equal(3, ranges.Count);
        // Reports after the first never go below the resumed offset or above the file size.
        Assert.All(reports.All.Skip(1), r => Assert.InRange(r.Done, 150_000, 300_000));
    }

    [Fact]
    public async Task FeedbackIsDeliveredWithoutDictatedText()
    {
        // The first line quotes dictated text and the second repeats it indented;
        // WithoutDictatedText must remove both and keep the failure line.
        var log = new[] { "10:02 Diktat fertig: „Termin mit Frau Berger“", "    Termin mit Frau Berger", "10:03 Einfügen fehlgeschlagen" };
        var message = new Feedback.Message(Feedback.Kind.Bug, "Text kommt nicht an", "", string.Join("\n", Feedback.WithoutDictatedText(log)));

        // Sent over HTTPS through the mapped client; the server stores the body as the returned id
        // plus .json in the feedback folder.
        var id = await Feedback.SendAsync(standIn.MappedClient(), message, "1.0.0 (Windows)", "10.0.26100", bounded);

        using var body = JsonDocument.Parse(File.ReadAllText(Path.Combine(standIn.Feedback, id + ".json")));
        Assert.Equal("bug", body.RootElement.GetProperty("kind").GetString());
        Assert.Equal("Text kommt nicht an", body.RootElement.GetProperty("text").GetString());
        Assert.Equal("10.0.26100", body.RootElement.GetProperty("os_version").GetString());
        // An empty e-mail is left out of the body altogether.
        Assert.False(body.RootElement.TryGetProperty("email", out _));
        var diagnostics = body.RootElement.GetProperty("diagnostics").GetString()!;
        Assert.Contains("Einfügen fehlgeschlagen", diagnostics);
        Assert.DoesNotContain("Berger", diagnostics);
    }

    [Fact]
    public async Task ActivationIsRefusedAndTheFreePlanStays()
    {
        var record = new LicenseRecord();
        var client = new LicenseApiClient(standIn.MappedClient(), Endpoints.License, "1.0.0");

        // The server refuses this key with the code invalid_key, marked as not temporary.
        var failure = await Assert.ThrowsAsync<LicenseApiClient.Failure>(() =>
            client.ActivateAsync("LORDAVAN-PRO-AAAAA-BBBBB-CCCCC-D", LicenseDevice.Hash("test-machine"), bounded));

        Assert.Equal("invalid_key", failure.Code);
        Assert.False(failure.IsTemporary);
        // The status is computed from the untouched record, with its token checked against the
        // live key table and the same device hash, so the refused activation leaves the free plan.
        var status = LicenseStatus.Evaluate(record, null, null, LicenseToken.TryVerify(record.LicenseToken, LicenseSigningKeys.Table(LicenseSigningKeys.Live), LicenseDevice.Hash("test-machine")),
            DateTimeOffset.Now, false, new AppVersion(1, 0), null, new Dictionary<FeatureId, Feature>());
        Assert.False(status.Pro);
        Assert.Equal(Entitlements.Free, status.Entitlements);
    }
}

// Stand-in for the servers RalviNor talks to (Core Net/Endpoints), run on this machine, on 127.0.0.1 only:
// - the model host (Net/ModelDownloader): the repository file tree listing and the file download with
//   Range resume, served from a folder given on the command line;
// - feedback (Net/Feedback.SendAsync, POST v1/feedback on the licence host): each body is stored as a file;
// - the licence server (License/LicenseApiClient): every call is refused, always. No key is made or accepted.
// Word packs and the update feed are not served here.
//
// Start: ServerStandIn <models folder> <feedback folder> [http port, default 5380] [https port, default 5381]
// A model file is served from <models folder>/<owner>/<repository>/<revision>/<path>, e.g.
// models/ralvinor/silero-vad/main/silero_vad.onnx. HTTPS uses a self-signed certificate made at start
// for *.dictation.example, localhost and 127.0.0.1; its SHA-256 thumbprint is printed.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace RalviNor.Stubs;

public static class ServerStandIn
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ServerStandIn <models folder> <feedback folder> [http port] [https port]");
            return 2;
        }
        var certificate = Certificate();
        var app = Create(args[0], args[1],
            args.Length > 2 ? int.Parse(args[2]) : 5380,
            args.Length > 3 ? int.Parse(args[3]) : 5381,
            certificate, Console.WriteLine);
        await app.StartAsync();
        Console.WriteLine("listening on " + string.Join(", ", app.Urls));
        Console.WriteLine("certificate SHA-256 " + certificate.GetCertHashString(HashAlgorithmName.SHA256));
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>A self-signed server certificate for the hosts the stand-in answers for.</summary>
    public static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ServerStandIn", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("*.dictation.example");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Exported and loaded again so the private key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>The stand-in, listening on 127.0.0.1 only; port 0 takes a free port (see Urls after start).</summary>
    public static WebApplication Create(string models, string feedback, int httpPort, int httpsPort,
        X509Certificate2 certificate, Action<string>? log = null)
    {
        models = Path.GetFullPath(models);
        feedback = Path.GetFullPath(feedback);
        Directory.CreateDirectory(feedback);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        if (log is not null)
            app.Use(async (context, next) =>
            {
                await next();
                log($"{context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString} {context.Request.Headers.Range} -> {context.Response.StatusCode}");
            });

        var hashes = new ConcurrentDictionary<string, (long Length, DateTime Written, string Sha256)>();

        // Model host, listing: GET api/models/{owner}/{repository}/tree/{revision}?recursive=true
        app.MapGet("/api/models/{**rest}", (string rest, bool? recursive) =>
        {
            var at = rest.LastIndexOf("/tree/", StringComparison.Ordinal);
            if (at < 0) return Results.NotFound();
            var folder = Inside(models, rest[..at] + "/" + rest[(at + "/tree/".Length)..]);
            if (folder is null || !Directory.Exists(folder))
                return Results.Json(new { error = "Repository not found" }, statusCode: 404);
            var entries = Directory.EnumerateFileSystemEntries(folder, "*",
                    recursive == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Order(StringComparer.Ordinal)
                .Select(path =>
                {
                    var relative = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
                    return Directory.Exists(path) ? new { type = "directory", size = 0, path = relative } : Listed(path, relative);
                });
            return Results.Json(entries);
        });

        // Model host, file: GET {owner}/{repository}/resolve/{revision}/{path}, with Range.
        app.MapGet("/{owner}/{repository}/resolve/{revision}/{**path}", (string owner, string repository, string revision, string path) =>
            Inside(models, $"{owner}/{repository}/{revision}/{path}") is { } file && File.Exists(file)
                ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
                : Results.Json(new { error = "Entry not found" }, statusCode: 404));

        // Feedback: each JSON object body is stored as <id>.json; the answer carries that id.
        app.MapPost("/v1/feedback", async (HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            try
            {
                using var doc = JsonDocument.Parse(body.ToArray());
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
            }
            catch (JsonException) { return Results.Json(new { error = "invalid_body" }, statusCode: 400); }
            var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
            await File.WriteAllBytesAsync(Path.Combine(feedback, id + ".json"), body.ToArray());
            return Results.Json(new { id }, statusCode: 201);
        });

        // Licence server: every call is refused, with the code the client knows for that call.
        app.Map("/v1/{**call}", (string call) => Results.Json(new
        {
            error = call switch
            {
                "activate" => "invalid_key",
                "validate" or "deactivate" => "invalid_token",
                "trial" => "trial_already_used",
                "beta" => "beta_ended",
                _ => "not_eligible",
            },
        }, statusCode: 403));

        return app;

        // The listing entry as the model host gives it: size, the git blob id of the LFS pointer, and
        // the content's SHA-256 under "lfs".
        object Listed(string path, string relative)
        {
            var info = new FileInfo(path);
            var known = hashes.GetValueOrDefault(path);
            if (known.Length != info.Length || known.Written != info.LastWriteTimeUtc || known.Sha256 is null)
            {
                using var stream = File.OpenRead(path);
                known = (info.Length, info.LastWriteTimeUtc, Convert.ToHexStringLower(SHA256.HashData(stream)));
                hashes[path] = known;
            }
            var pointer = $"version https://git-lfs.github.com/spec/v1\noid sha256:{known.Sha256}\nsize {info.Length}\n";
            var blob = Convert.ToHexStringLower(SHA1.HashData(Encoding.ASCII.GetBytes($"blob {pointer.Length}\0{pointer}")));
            return new { type = "file", oid = blob, size = info.Length, path = relative, lfs = new { oid = known.Sha256, size = info.Length, pointerSize = pointer.Length } };
        }
    }

    /// <summary>The full path under root, or null when the relative path would leave it.</summary>
    static string? Inside(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }
}

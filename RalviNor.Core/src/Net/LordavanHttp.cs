using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RalviNor.Core.Net;

/// <summary>
/// The only way RalviNor's own code talks to the network.
/// Fixed User-Agent, normalised Accept-Language, nothing random — and a handler that refuses
/// to leave the allowlist at all, so a typo in a URL cannot send a recording somewhere it
/// was not meant to go.
/// </summary>
public static class LordavanHttp
{
    /// <summary>
    /// <paramref name="audit"/> records host + request headers on every call so <c>GET /diagnostics/network</c>
    /// can show them. Headers, never content: a transcription request's body is audio.
    ///
    /// <paramref name="testOrigin"/> allows one extra origin for integration tests, which point the
    /// app at a fixture server on localhost. It is a constructor parameter, not an
    /// environment variable, because those are trivially visible to other processes; production
    /// passes nothing and keeps the strict <see cref="Endpoints.AllowedHosts"/> guard.
    /// </summary>
    public static HttpClient Create(string appVersion, Action<string>? audit = null, HttpMessageHandler? inner = null,
        TimeSpan? timeout = null, Uri? testOrigin = null)
    {
        // The guard sits outermost, so every request is checked and its headers rewritten before
        // the inner handler sees it.
        var guard = new Guard(appVersion, audit, testOrigin)
        {
            InnerHandler = inner ?? new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                UseCookies = false,
            },
        };
        // With no timeout given, a request is cancelled after 30 seconds.
        return new HttpClient(guard) { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
    }

    public sealed class BlockedHostException(Uri uri) : HttpRequestException("Blocked host: " + uri.Host)
    {
        public Uri Uri { get; } = uri;
    }

    /// <summary>
    /// Match against testOrigin compares scheme, host and port only, ignoring case; any path on
    /// that origin passes.
    /// </summary>
    private sealed class Guard(string appVersion, Action<string>? audit, Uri? testOrigin) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            var allowed = uri is not null && (Endpoints.IsAllowed(uri)
                || testOrigin is not null && Uri.Compare(uri, testOrigin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
            // A request without a URI is refused too, audited with an empty target and reported as
            // about:blank.
            if (uri is null || !allowed)
            {
                audit?.Invoke($"BLOCKED {request.Method} {request.RequestUri}");
                throw new BlockedHostException(request.RequestUri ?? new Uri("about:blank"));
            }

            // Any User-Agent or Accept-Language the caller set is replaced, so every request
            // carries the same two values.
            request.Headers.UserAgent.Clear();
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("RalviNor", appVersion));
            request.Headers.AcceptLanguage.Clear();
            request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("*"));

            if (audit is not null)
            {
                // Only header names are logged, sorted case-insensitively, never values or body;
                // content headers are included when there is content.
                var names = request.Headers.Select(h => h.Key).Concat(request.Content?.Headers.Select(h => h.Key) ?? []).Order(StringComparer.OrdinalIgnoreCase);
                audit($"{request.Method} {uri.Host} {uri.AbsolutePath} | User-Agent: {request.Headers.UserAgent} | Accept-Language: {request.Headers.AcceptLanguage} | Header: {string.Join(", ", names)}");
            }

            // The URI check happens before sending, so a blocked host never sees a connection
            // attempt.
            return base.SendAsync(request, cancellationToken);
        }
    }
}

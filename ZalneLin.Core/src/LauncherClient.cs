using System.Net;

namespace ZalneLin.Core;

/// <summary>
/// Talks to the update server: the manifest, the news feed and the server status, all small
/// documents read through one shared HTTP client.
/// </summary>
public sealed class LauncherClient
{
    /// <summary>
    /// Applies per request to the small documents only; the shared client itself has no timeout.
    /// </summary>
    private static readonly TimeSpan SmallRequestTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient http;
    private readonly UrlPolicy policy;

    public LauncherClient(HttpClient http, UrlPolicy policy)
    {
        this.http = http;
        this.policy = policy;
    }

    /// <summary>The shared client, also used for file downloads.</summary>
    public HttpClient Http => http;

    /// <summary>
    /// Creates the shared client. Redirects are followed, at most three; where they lead is checked
    /// again against the URL policy once the response arrives.
    /// </summary>
    public static HttpClient CreateHttpClient(string launcherVersion)
    {
        // Redirects are followed automatically, so the final address is known only after the
        // response arrives and is checked then.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            AutomaticDecompression = DecompressionMethods.None, // the packages are already zstd
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            // The file downloader applies its own overall timeout; HttpClient's default of 100 s
            // would abort legitimate multi-gigabyte transfers on any slow connection.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // Every request carries the launcher version in its User-Agent.
        http.DefaultRequestHeaders.UserAgent.Add(new("ZalneLin", launcherVersion));
        return http;
    }

    /// <summary>
    /// Fetches and verifies the manifest. No-store: this is the one document whose content changes
    /// while its URL does not, and a stale copy of it would hide an update.
    /// </summary>
    public async Task<GameManifest> GetManifestAsync(Uri manifestUri, CancellationToken cancel)
    {
        var json = await GetTextAsync(manifestUri, noCache: true, cancel).ConfigureAwait(false);
        return GameManifest.Parse(json, manifestUri, policy);
    }

    /// <summary>Latest announcements, at most ten.</summary>
    public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(Uri newsUri, CancellationToken cancel)
    {
        var json = await GetNewsJsonAsync(newsUri, cancel).ConfigureAwait(false);
        return Feeds.ParseNews(json, policy, Feeds.NewsShown);
    }

    /// <summary>The raw news index, verbatim — for the game-side cache.</summary>
    public Task<string> GetNewsJsonAsync(Uri newsUri, CancellationToken cancel) =>
        GetTextAsync(newsUri, noCache: false, cancel);

    /// <summary>The Test server's live players. No-store: this answer changes every minute.</summary>
    public async Task<IReadOnlyList<ServerRow>> GetServersAsync(Uri statusUri, CancellationToken cancel) =>
        Feeds.ParseServers(await GetTextAsync(statusUri, noCache: true, cancel).ConfigureAwait(false));

    /// <summary>The Test server's live state. No-store, like the server list.</summary>
    public async Task<ServerStatus> GetStatusAsync(Uri statusUri, CancellationToken cancel)
    {
        var json = await GetTextAsync(statusUri, noCache: true, cancel).ConfigureAwait(false);
        return Feeds.ParseStatus(json, "test");
    }

    /// <exception cref="UpdateException">Bad status, bad URL, bad certificate or redirect.</exception>
    private async Task<string> GetTextAsync(Uri uri, bool noCache, CancellationToken cancel)
    {
        // Refused before any connection is opened, so a disallowed address never receives a
        // request.
        if (!policy.IsAllowed(uri))
        {
            // Defence in depth behind the manifest's own validation.
            throw new UpdateException("Adres GALDETRA'nin değil.");
        }

        // Linked to the caller's token, so either the caller or the 20-second limit can end the
        // request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(SmallRequestTimeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (noCache)
        {
            // Asks any cache on the way to revalidate instead of serving a stored copy.
            request.Headers.CacheControl = new() { NoCache = true };
        }

        try
        {
            // Headers-only completion lets the body be read in chunks and the size limit enforced
            // as it arrives.
            using var response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            // Re-validated after redirects, same reason as the file downloader.
            if (response.RequestMessage?.RequestUri is { } final && !policy.IsAllowed(final))
            {
                throw new UpdateException("Sunucu başka bir adrese yönlendirdi.");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateException($"Sunucudan beklenen dosya alınamadı (HTTP {(int)response.StatusCode}).");
            }

            // Bounded read: every document here is a few KiB; anything past the limit would mean
            // something is very wrong, and the launcher has no business buffering it.
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so the buffer never exceeds MaxDocument (2 MiB =
                // 2,097,152 bytes).
                if (buffer.Length + read > MaxDocument)
                {
                    throw new UpdateException("Sunucunun yanıtı beklenenden büyük.");
                }

                buffer.Write(chunk, 0, read);
            }

            // Decoded as UTF-8 whatever charset the response declares.
            return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("Sunucuya ulaşılamadı. İnternet bağlantını kontrol et.", e);
        }
        catch (OperationCanceledException e) when (!cancel.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for counts as a timeout; the caller's own
            // cancellation propagates unchanged.
            throw new UpdateException("Sunucu zamanında yanıt vermedi.", e);
        }
    }

    private const int MaxDocument = 2 * 1024 * 1024;
}

namespace ZalneLin.Core;

/// <summary>
/// The hosts the launcher may talk to: an address passes only over https, on one of these hosts,
/// with no user name or password in it.
/// </summary>
public sealed class UrlPolicy(params string[] hosts)
{
    /// <summary>The game's site, which serves the manifest, the feeds and the files.</summary>
    public static UrlPolicy Galdetra { get; } = new("oyunsitesi.example");

    /// <summary>The download mirror that a manifest entry's mirrorUrl may name.</summary>
    public static UrlPolicy Mirror { get; } = new("ayna.oyunsitesi.example");

    public bool IsAllowed(Uri uri) =>
        uri.IsAbsoluteUri
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0
        && hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The address that <paramref name="raw"/> names, a relative one taken against
    /// <paramref name="baseUri"/>; null when it is no address or the policy refuses it.
    /// </summary>
    public Uri? Resolve(Uri baseUri, string raw) =>
        Uri.TryCreate(baseUri, raw, out var uri) && IsAllowed(uri) ? uri : null;
}

namespace ZalneLin.Core;

/// <summary>GALDETRA'nın sitesindeki sayfalar ve başlatıcının okuduğu belgeler.</summary>
public static class Endpoints
{
    public static Uri Website { get; } = new("https://oyunsitesi.example/");
    public static Uri NewsPage { get; } = new(Website, "/haberler");
    public static Uri Account { get; } = new(Website, "/hesap");
    public static Uri Support { get; } = new(Website, "/destek");
    public static Uri DownloadPage { get; } = new(Website, "/indir");
    public static Uri Discord { get; } = new("https://discord.gg/galdetra");

    public static Uri Manifest { get; } = new(Website, "/launcher/manifest.json");
    public static Uri News { get; } = new(Website, "/launcher/feed.json");
    public static Uri Status { get; } = new(Website, "/launcher/status.json");

    /// <summary>Durum panelinde gösterilen sunucu örnekleri, gösterildikleri sırayla.</summary>
    public static string[] ShownInstances { get; } = ["test", "dev"];

    /// <summary>
    /// Only the game's own site and the Discord invite are opened in the browser.
    /// </summary>
    public static bool MayOpen(Uri uri) =>
        UrlPolicy.Galdetra.IsAllowed(uri)
        || uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps
                            && uri.Host.Equals(Discord.Host, StringComparison.OrdinalIgnoreCase);
}

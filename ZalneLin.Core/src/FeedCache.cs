using System.IO;
using System.Text.Json;

namespace ZalneLin.Core;

/// <summary>Duyuru beslemesinin ve kurulan sürümün yayın notlarının diske kaydı; ağ yokken son bilinen
/// veriyle başlamak için. Okunan duyurular yeniden <see cref="Feeds.ParseNews"/> denetiminden geçer.</summary>
public sealed class FeedCache(string dir)
{
    public string NewsPath => Path.Combine(dir, "launcher-news.json");
    public string NotesPath => Path.Combine(dir, "launcher-notes.json");

    /// <summary>
    /// A new instance on each access; all share the same install folder.
    /// </summary>
    public static FeedCache Default => new(LauncherSettings.DefaultInstallDir);

    public void SaveNews(string json) => Write(NewsPath, json);

    /// <summary>Boyut sınırı ve ayrıştırma hataları boş liste sayılır.</summary>
    public IReadOnlyList<NewsItem> LoadNews(UrlPolicy policy)
    {
        var json = Read(NewsPath);
        // Cached news is parsed again through the same URL policy, so a policy change also applies
        // to old cache contents.
        return json is null ? [] : Feeds.ParseNews(json, policy);
    }

    /// <summary>Kurulan sürümün yayın notlarını (sürüm, yayın tarihi, notlar) kaydeder; yazma hatası yok sayılır,
    /// yalnız bir sonraki açılışın önbelleği olmaz.</summary>
    public void SaveNotes(GameManifest manifest)
    {
        Write(NotesPath, JsonSerializer.Serialize(new NotesFile(manifest.Version.ToString(), manifest.PublishedAt, manifest.Notes)));
    }

    public NewsItem? LoadNotes()
    {
        try
        {
            var json = Read(NotesPath);
            // A file holding the JSON literal null deserializes to null and gives no notes item.
            var file = json is not null ? JsonSerializer.Deserialize<NotesFile>(json) : null;
            // A missing version becomes an empty string; FromReleaseNotes then returns null if
            // there are no note lines either.
            return file is null ? null : Feeds.FromReleaseNotes(file.Version ?? "", file.PublishedAt, file.Notes);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Yazma/okuma hatalarında önbellekten vazgeçilir — kalıcı depolama kurucu akışını asla çökertmez.</summary>
    private static void Write(string path, string text)
    {
        try
        {
            // Creating the folder first lets the first save succeed on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Files of 1 MiB or more are ignored as if missing, so a bloated cache cannot be read
            // whole into memory.
            return info.Exists && info.Length < 1_048_576 ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed record NotesFile(string? Version, DateTimeOffset? PublishedAt, string? Notes);
}

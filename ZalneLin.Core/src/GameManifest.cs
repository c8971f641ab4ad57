using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalneLin.Core;

/// <summary>
/// The update server's description of one game version: its files, the patches that rebuild a
/// file from an older copy, and the launcher's own release.
/// </summary>
public sealed partial class GameManifest
{
    public required GameVersion Version { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
    public string? Notes { get; init; }
    public required IReadOnlyList<ManifestFile> Files { get; init; }
    public IReadOnlyList<ManifestPatch> Patches { get; init; } = [];
    public LauncherRelease? Launcher { get; init; }

    /// <summary>
    /// Reads and checks the manifest. Every address is resolved against the manifest's own and
    /// must pass the policy; a mirror address is kept as given and checked by the downloader.
    /// </summary>
    /// <exception cref="ManifestException">The document cannot be read or fails a check.</exception>
    public static GameManifest Parse(string json, Uri manifestUri, UrlPolicy policy)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new ManifestException("Güncelleme bilgisi bir JSON nesnesi değil.");
            if (!GameVersion.TryParse(Optional(root, "version")?.GetString(), out var version))
                throw new ManifestException("Güncelleme bilgisinde geçerli bir sürüm yok.");
            if (Optional(root, "files") is not { ValueKind: JsonValueKind.Array } fileList)
                throw new ManifestException("Güncelleme bilgisinde dosya listesi yok.");

            // Paths differing only in case would land on the same file on Windows, and the
            // planner keys paths the same way.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<ManifestFile>();
            foreach (var element in fileList.EnumerateArray())
            {
                var file = ReadFile(element, manifestUri, policy);
                if (!paths.Add(file.Path))
                    throw new ManifestException($"{file.Path} dosya listesinde iki kez geçiyor.");
                files.Add(file);
            }

            var patches = new List<ManifestPatch>();
            if (Optional(root, "patches") is { } patchList)
            {
                foreach (var element in patchList.EnumerateArray())
                {
                    patches.Add(new ManifestPatch(Hash(element, "fromSha256"), Hash(element, "toSha256"),
                        Address(element, manifestUri, policy, "yama"), Size(element, "size"), Hash(element, "sha256"))
                    {
                        MirrorUrl = MirrorAddress(element),
                    });
                }
            }

            LauncherRelease? launcher = null;
            if (Optional(root, "launcher") is { } release)
            {
                if (!LauncherVersion.TryParse(release.GetProperty("version").GetString() ?? "", out var launcherVersion))
                    throw new ManifestException("Güncelleme bilgisinde başlatıcının sürümü geçersiz.");
                launcher = new LauncherRelease(launcherVersion, ReadFile(release.GetProperty("file"), manifestUri, policy));
            }

            return new GameManifest
            {
                Version = version,
                PublishedAt = Optional(root, "publishedAt")?.GetDateTimeOffset(),
                Notes = Optional(root, "notes")?.GetString(),
                Files = files,
                Patches = patches,
                Launcher = launcher,
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                       or FormatException)
        {
            throw new ManifestException("Güncelleme bilgisi okunamadı.");
        }
    }

    /// <summary>
    /// A relative path with forward slashes whose every segment names something: no empty,
    /// <c>.</c> or <c>..</c> segment, no backslash and no drive colon.
    /// </summary>
    public static bool IsSafePath(string? path) =>
        !string.IsNullOrEmpty(path)
        && !path.Contains('\\')
        && !path.Contains(':')
        && path.Split('/').All(static segment => segment is not ("" or "." or ".."));

    [GeneratedRegex(@"^[0-9a-f]{64}\z")]
    public static partial Regex Sha256Pattern();

    private static ManifestFile ReadFile(JsonElement element, Uri manifestUri, UrlPolicy policy)
    {
        var path = element.GetProperty("path").GetString();
        if (!IsSafePath(path))
            throw new ManifestException($"Güncelleme bilgisinde güvensiz dosya yolu: {path}");
        return new ManifestFile(path!, Size(element, "size"), Hash(element, "sha256"),
            Address(element, manifestUri, policy, path!), Size(element, "downloadSize"),
            Optional(element, "compressed")?.GetBoolean() ?? false)
        {
            MirrorUrl = MirrorAddress(element),
        };
    }

    private static string Hash(JsonElement element, string name)
    {
        var hash = element.GetProperty(name).GetString();
        return hash is not null && Sha256Pattern().IsMatch(hash)
            ? hash
            : throw new ManifestException($"Güncelleme bilgisinde geçersiz SHA-256: {hash}");
    }

    private static long Size(JsonElement element, string name)
    {
        var size = element.GetProperty(name).GetInt64();
        return size >= 0 ? size : throw new ManifestException($"Güncelleme bilgisinde eksi boyut: {size}");
    }

    private static Uri Address(JsonElement element, Uri manifestUri, UrlPolicy policy, string what) =>
        policy.Resolve(manifestUri, element.GetProperty("url").GetString()!)
        ?? throw new ManifestException($"{what}: indirme adresi GALDETRA'nin değil.");

    private static Uri? MirrorAddress(JsonElement element) =>
        Optional(element, "mirrorUrl")?.GetString() is { } raw ? new Uri(raw, UriKind.Absolute) : null;

    /// <summary>The property, or null when it is missing or JSON null.</summary>
    private static JsonElement? Optional(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;
}

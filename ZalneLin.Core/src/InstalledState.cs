/*
 * Records which version and files make up an installed game as an indented JSON file inside the
 * game folder, and reads it back. From builds the record from a manifest, and ToJson serializes
 * it. Read parses it and returns null instead of throwing when the file is absent, malformed or
 * holds a bad entry. GameInstaller writes this record last when building the next folder, and
 * reads it to decide whether a folder holds a usable copy.
 */
using System.Text;
using System.Text.Json;

namespace ZalneLin.Core;

public sealed record InstalledFile(string Path, long Size, string Sha256);

/// <summary>
/// The version and files of an installed copy, recorded next to the game files.
/// </summary>
public sealed record InstalledState(GameVersion Version, IReadOnlyList<InstalledFile> Files)
{
    public const string FileName = ".galdetra-install.json";

    public static InstalledState From(GameManifest manifest) =>
        new(manifest.Version, manifest.Files.Select(static file => new InstalledFile(file.Path, file.Size, file.Sha256)).ToList());

    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("version", Version.ToString());
            writer.WriteStartArray("files");
            foreach (var (path, size, sha256) in Files)
            {
                writer.WriteStartObject();
                writer.WriteString("path", path);
                writer.WriteNumber("size", size);
                writer.WriteString("sha256", sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The writer's using block has already ended, which flushes it, so the buffer now holds
        // the whole document.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the record from a game folder. Null when there is no record, or when it cannot be
    /// read or holds an invalid version, path, hash, or size.
    /// </summary>
    public static InstalledState? Read(string gameDir)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDir, FileName)));
            var root = document.RootElement;

            if (!GameVersion.TryParse(root.GetProperty("version").GetString(), out var version))
                return null;

            var files = new List<InstalledFile>();
            foreach (var element in root.GetProperty("files").EnumerateArray())
            {
                string? path = element.GetProperty("path").GetString();
                string? sha256 = element.GetProperty("sha256").GetString();
                long size = element.GetProperty("size").GetInt64();
                // One bad entry rejects the whole record rather than dropping just that file, so a
                // partly valid record never counts as an installed copy.
                if (!GameManifest.IsSafePath(path) || sha256 == null
                    || !GameManifest.Sha256Pattern().IsMatch(sha256)
                    || size < 0)
                    return null;
                files.Add(new InstalledFile(path!, size, sha256));
            }

            return new InstalledState(version, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or KeyNotFoundException or InvalidOperationException
                                       or FormatException)
        {
            // A missing key (KeyNotFoundException from GetProperty), a value of the wrong JSON
            // kind (InvalidOperationException) or a size that is not an integer (FormatException
            // from GetInt64) all end here as null.
            return null;
        }
    }
}

using System.Text.Json;

namespace ZalneLin.Core;

/// <summary>
/// <c>%LOCALAPPDATA%\GALDETRA\launcher-settings.json</c> — the two choices that have to outlive a
/// single run of the launcher.
/// </summary>
public sealed record LauncherSettings(
    /// <summary>Where the game lives. Created on demand; no registry, no install program.</summary>
    string InstallDir,
    OnGameStart OnGameStart)
{
    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALDETRA");

    public static string DefaultPath => Path.Combine(DefaultInstallDir, "launcher-settings.json");

    public static LauncherSettings Default => new(DefaultInstallDir, OnGameStart.Close);

    /// <summary>
    /// A missing or corrupt file gives the defaults rather than an error — the launcher must get
    /// its players into the game, and settings can be chosen again.
    /// </summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // Any non-string installDir counts as absent and falls back to the default folder.
            string? dir = root.TryGetProperty("installDir", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
            // Only a literal true selects Minimize; missing, false or any other type gives Close.
            var minimize = root.TryGetProperty("minimizeOnStart", out var m) && m.ValueKind == JsonValueKind.True;
            return new(
                IsUsableFolder(dir) ? Path.GetFullPath(dir!) : DefaultInstallDir,
                minimize ? OnGameStart.Minimize : OnGameStart.Close);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Other exception types, such as a path argument error, are not caught here and reach
            // the caller.
            return Default;
        }
    }

    public void Save(string path)
    {
        // Creates the settings folder on first save so the temporary file has somewhere to go.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["installDir"] = InstallDir,
            ["minimizeOnStart"] = OnGameStart == OnGameStart.Minimize,
        }, new JsonSerializerOptions { WriteIndented = true });
        // Written whole through a rename: a launch killed mid-write must leave the previous
        // settings, not a half-file that reads back as the defaults.
        var tmp = path + ".tmp";
        // A leftover .tmp from a killed save is simply overwritten on the next one.
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Refuses what an install folder must not be: empty, relative (which would resolve against
    /// whatever the working directory happens to be), a UNC path, or a drive root — pointing the
    /// updater at <c>C:\</c> would hand it every file on the machine.
    /// </summary>
    public static bool IsUsableFolder(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)
            || !Path.IsPathFullyQualified(dir)
            || dir.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        // Normalised first so forms like "C:\x\.." are recognised as the drive root.
        string full = Path.GetFullPath(dir);
        var root = Path.GetPathRoot(full);
        // Trailing separators are trimmed from both sides, so "C:\" and "C:" compare equal and are
        // refused.
        return root is not null && !string.Equals(
            full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }
}

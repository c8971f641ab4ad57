/*
 * Tests for launcher settings. They save and reload the settings, fall back to the defaults on a
 * corrupt file, and check which install folders count as usable.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class SettingsTests : InTempFolder
{
    /// <summary>
    /// The ayarlar folder is never created before Save, so Save has to create it.
    /// </summary>
    string SettingsPath => Path.Combine(Dir, "ayarlar", "launcher-settings.json");

    [Fact]
    public void Saved_settings_load_back()
    {
        var settings = new LauncherSettings(Path.Combine(Dir, "Oyunlar", "GALDETRA"), OnGameStart.Minimize);

        settings.Save(SettingsPath);

        Assert.Equal(settings, LauncherSettings.Load(SettingsPath));
    }

    [Fact]
    public void A_corrupt_file_gives_the_defaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(SettingsPath, "{ \"installDir\": ");

        Assert.Equal(LauncherSettings.Default, LauncherSettings.Load(SettingsPath));
    }

    /// <summary>
    /// "/tmp/.." is refused as well, because it resolves to the root.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Oyunlar/GALDETRA")]
    [InlineData("/")]
    [InlineData("/tmp/..")]
    public void An_empty_relative_or_root_folder_is_refused(string folder) =>
        Assert.False(LauncherSettings.IsUsableFolder(folder));
}

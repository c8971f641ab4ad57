/*
 * Runs GameInstaller end to end against FakeServer, following each step: publish a version, fetch
 * the manifest, plan, install. Each test then checks GameDir, the recorded version, PreviousDir or
 * the request log. Publish68 and Publish69 share Pack unchanged, and Publish69 also publishes a
 * zstd patch that rebuilds the v0.69 exe from the v0.68 one, so an update has one changed file.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

/// <summary>Install, update, verify and roll back, joined as MainViewModel joins them.</summary>
public sealed class InstallerTests : InTempFolder
{
    static readonly byte[] Exe68 = FakeServer.Data(1, 64 * 1024);
    /// <summary>
    /// Exe68 with 100 bytes inserted at offset 40,000, so most of it matches the old exe and a
    /// patch can rebuild it.
    /// </summary>
    static readonly byte[] Exe69 = [.. Exe68[..40_000], .. FakeServer.Data(2, 100), .. Exe68[40_000..]];
    static readonly byte[] Pack = FakeServer.Data(3, 20_000);

    readonly FakeServer server = new();
    readonly GameInstaller installer;

    public InstallerTests()
    {
        installer = new GameInstaller(Dir, new Downloader(server.Client().Http, UrlPolicy.Galdetra, null));
    }

    /// <summary>
    /// The plan is made from the current install and the fetched manifest. Deep asks PlanAsync to
    /// re-check the installed files.
    /// </summary>
    async Task UpdateAsync(bool deep = false)
    {
        var manifest = await server.Client().GetManifestAsync(Endpoints.Manifest, default);
        var plan = await installer.PlanAsync(manifest, deep);
        await installer.InstallAsync(plan, null, default);
    }

    void Publish68() => server.Publish("v0.68", [("GALDETRA.exe", Exe68), ("data/main.pak", Pack)]);
    void Publish69() => server.Publish("v0.69", [("GALDETRA.exe", Exe69), ("data/main.pak", Pack)], (Exe68, Exe69));

    byte[] GameFile(string path) => File.ReadAllBytes(Path.Combine(installer.GameDir, path));

    [Fact]
    public async Task Install_into_an_empty_folder_places_the_files_and_records_the_version()
    {
        Publish68();
        await UpdateAsync();

        Assert.Equal(Exe68, GameFile("GALDETRA.exe"));
        Assert.Equal(Pack, GameFile("data/main.pak"));
        Assert.Equal("v0.68", installer.Installed?.Version.ToString());
    }

    [Fact]
    public async Task Update_fetches_the_patch_not_the_file_and_keeps_the_old_version_aside()
    {
        Publish68();
        await UpdateAsync();
        Publish69();
        server.Log.Clear();

        await UpdateAsync();

        Assert.Equal(Exe69, GameFile("GALDETRA.exe"));
        Assert.Equal("v0.69", installer.Installed?.Version.ToString());
        // The log is cleared after the v0.68 install, so only the v0.69 update's requests remain.
        // The test expects the manifest and one patch, with no files/ request, because Pack is
        // unchanged and the exe is rebuilt from the patch.
        Assert.Equal([Endpoints.Manifest.AbsoluteUri, "patches/"],
            server.Log.Select(line => line.Contains("/patches/") ? "patches/" : line.TrimEnd()));
        // After the swap, the v0.68 copy sits in PreviousDir, and its recorded state still reads
        // v0.68.
        Assert.Equal("v0.68", InstalledState.Read(installer.PreviousDir)?.Version.ToString());
    }

    [Fact]
    public async Task Deep_verify_downloads_only_the_damaged_file()
    {
        Publish68();
        await UpdateAsync();
        var damaged = (byte[])Pack.Clone();
        // Flipping one byte keeps the file's size, so the damage shows only in its content. The
        // deep pass is expected to request exactly one blob, Pack's.
        damaged[10] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(installer.GameDir, "data", "main.pak"), damaged);
        server.Log.Clear();

        await UpdateAsync(deep: true);

        Assert.Equal(Pack, GameFile("data/main.pak"));
        Assert.Equal($"{FakeServer.Launcher}files/{FakeServer.Sha(Pack)}.gz", Assert.Single(server.Log, line => line.Contains("/files/")).TrimEnd());
    }

    [Fact]
    public async Task Rollback_brings_the_previous_version_back_and_says_false_without_one()
    {
        Publish68();
        await UpdateAsync();
        // No previous copy exists after a first install, so Rollback returns false. After the
        // v0.69 update it returns true once, and a second call right after returns false.
        Assert.False(installer.Rollback());
        Publish69();
        await UpdateAsync();

        Assert.True(installer.Rollback());

        Assert.Equal(Exe68, GameFile("GALDETRA.exe"));
        Assert.Equal("v0.68", installer.Installed?.Version.ToString());
        Assert.False(installer.Rollback());
    }

    [Fact]
    public async Task A_failed_check_after_the_swap_puts_the_old_copy_back()
    {
        Publish68();
        await UpdateAsync();
        Publish69();
        // A check that always refuses the new folder makes the update throw, and the test expects
        // the v0.68 exe and recorded version back in GameDir.
        installer.AfterSwapCheck = _ => false;

        await Assert.ThrowsAsync<UpdateException>(() => UpdateAsync());

        Assert.Equal(Exe68, GameFile("GALDETRA.exe"));
        Assert.Equal("v0.68", installer.Installed?.Version.ToString());
    }
}

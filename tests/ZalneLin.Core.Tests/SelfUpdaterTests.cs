/*
 * Tests for the launcher's self-update. Decide compares the running version with the published
 * launcher release. ApplyAsync downloads the release from a fake server and swaps it in for the
 * exe. CleanUp then clears what the swap left in the folder.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class SelfUpdaterTests : InTempFolder
{
    /// <summary>
    /// The running launcher is 1.3.0. No release, the same version or an older one gives None,
    /// 1.4.0 gives Available, and a new major version gives Blocked.
    /// </summary>
    [Theory]
    [InlineData(null, SelfUpdateDecision.None)]
    [InlineData("1.3.0", SelfUpdateDecision.None)]
    [InlineData("1.2.9", SelfUpdateDecision.None)]
    [InlineData("1.4.0", SelfUpdateDecision.Available)]
    [InlineData("2.0.0", SelfUpdateDecision.Blocked)]
    public void Decide_offers_only_a_newer_launcher_of_the_same_major_version(string? published, SelfUpdateDecision expected)
    {
        // Every case uses the same file entry, so only the published version differs between them.
        var file = new ManifestFile("ZalneLin.exe", 1, new string('0', 64), Endpoints.Website, 1, false);
        var manifest = new GameManifest
        {
            Version = new GameVersion(0, 69),
            Files = [],
            Launcher = published is null ? null : new LauncherRelease(Version.Parse(published), file),
        };

        Assert.Equal(expected, SelfUpdater.Decide(new Version(1, 3, 0), manifest));
    }

    [Fact]
    public async Task Apply_replaces_the_exe_with_the_published_one_and_CleanUp_removes_what_is_left()
    {
        var server = new FakeServer();
        var published = FakeServer.Data(6, 30_000);
        server.Bodies[FakeServer.Launcher + "ZalneLin-1.4.0.exe"] = published;
        // Size and hash are taken from the served bytes, so the download matches what the release
        // declares.
        var release = new LauncherRelease(new Version(1, 4, 0), new ManifestFile("ZalneLin.exe", published.Length,
            FakeServer.Sha(published), new Uri(FakeServer.Launcher + "ZalneLin-1.4.0.exe"), published.Length, false));
        var exe = Path.Combine(Dir, "ZalneLin.exe");
        File.WriteAllBytes(exe, [1, 2, 3]);

        await SelfUpdater.ApplyAsync(release, exe, new Downloader(server.Client().Http, UrlPolicy.Galdetra), null, default);

        Assert.Equal(published, File.ReadAllBytes(exe));
        // The replaced exe is kept beside the new one with an .old suffix.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(exe + ".old"));
        SelfUpdater.CleanUp(exe);
        // Only the exe may remain, so CleanUp must remove the .old copy and anything else the
        // update wrote.
        Assert.Equal([exe], Directory.GetFileSystemEntries(Dir));
    }
}

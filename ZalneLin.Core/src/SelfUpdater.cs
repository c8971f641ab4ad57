namespace ZalneLin.Core;

/// <summary>
/// Replaces the running launcher with the one the manifest publishes. Windows lets a running exe be
/// renamed but not overwritten, so the old one steps aside as <c>.old</c> and is deleted at the
/// next start.
/// </summary>
public static class SelfUpdater
{
    /// <summary>
    /// A launcher one major version ahead is not installed in place: the player takes it from the
    /// download page.
    /// </summary>
    public static SelfUpdateDecision Decide(Version running, GameManifest manifest)
    {
        if (manifest.Launcher is not { } release || release.Version <= running)
            return SelfUpdateDecision.None;
        return release.Version.Major > running.Major ? SelfUpdateDecision.Blocked : SelfUpdateDecision.Available;
    }

    /// <exception cref="UpdateException">The download failed, or the new exe could not be put in place.</exception>
    public static async Task ApplyAsync(LauncherRelease release, string exePath, Downloader downloader,
                                        IProgress<long>? progress, CancellationToken cancel)
    {
        // Fetched like every game file, so its hash is checked before anything is replaced.
        var fetched = await downloader.FetchAsync(release.File, DownloadDir(exePath), progress, cancel)
                                      .ConfigureAwait(false);
        File.Move(exePath, OldPath(exePath), overwrite: true);
        try
        {
            File.Move(fetched, exePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            File.Move(OldPath(exePath), exePath);
            throw new UpdateException("Yeni başlatıcı yerine konamadı.", ex);
        }
    }

    /// <summary>Removes what the last update left; a file still in use waits for a later start.</summary>
    public static void CleanUp(string exePath)
    {
        try
        {
            File.Delete(OldPath(exePath));
            if (Directory.Exists(DownloadDir(exePath)))
                Directory.Delete(DownloadDir(exePath), recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string OldPath(string exePath) => exePath + ".old";

    private static string DownloadDir(string exePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exePath))!, "launcher-update");
}

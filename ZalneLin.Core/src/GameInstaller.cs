namespace ZalneLin.Core;

/// <summary>
/// Installs and updates the game in one folder, and puts the previous copy back on request.
/// </summary>
/// <remarks>
/// The new copy is built to match the manifest exactly, so a file the folder had but the manifest
/// does not is left out of it.
/// </remarks>
public sealed partial class GameInstaller(string installDir, Downloader downloader)
{
    private readonly Downloader downloader = downloader;

    public string InstallDir { get; } = Path.GetFullPath(installDir);

    internal Func<string, bool>? AfterSwapCheck { get; set; }

    public string GameDir => Path.Combine(InstallDir, "game");
    public string PreviousDir => Path.Combine(InstallDir, "game.previous");
    public string StagingDir => Path.Combine(InstallDir, "staging");
    public string BlobDir => Path.Combine(StagingDir, "blobs");
    public string NextDir => Path.Combine(StagingDir, "next");
    public string GameExe => Path.Combine(GameDir, "GALDETRA.exe");

    public InstalledState? Installed => File.Exists(GameExe) ? InstalledState.Read(GameDir) : null;

    public Task<UpdatePlan> PlanAsync(GameManifest target, bool deep, IProgress<(int Done, int Total)>? progress = null,
                                      CancellationToken cancel = default) =>
        UpdatePlanner.PlanAsync(target, GameDir, deep, progress, cancel);

    public async Task InstallAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken cancel)
    {
        if (plan.NothingToDo)
            return;

        Directory.CreateDirectory(InstallDir);
        // Held until the install finishes or fails; a second updater on the same folder fails here
        // instead of racing this one.
        var installLock = AcquireLock();

        try
        {
            EnsureGameNotRunning();
            await DownloadAsync(plan, progress, cancel).ConfigureAwait(false);

            progress?.Report(new UpdateProgress("Dosyalar yerleştiriliyor", null, 1, 1, 0));
            BuildNext(plan);
            // Last point where cancelling is honoured: once the swap starts the folder must not be
            // left half-moved.
            cancel.ThrowIfCancellationRequested();
            Swap();
            TryDelete(StagingDir);

            progress?.Report(new UpdateProgress("Güncel", null, 1, 1, 0));
        }
        finally
        {
            installLock.Dispose();
        }
    }

    private async Task DownloadAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken cancel)
    {
        // One transfer per distinct source, whatever the path it lands under.
        // The plan already counted them once: a source in two places is moved once and copied.
        var sources = plan.Download.DistinctBy(static row => row.Sha256).ToList();
        // At least 1 so the overall fraction never divides by zero when nothing is downloaded.
        var total   = Math.Max(1L, plan.DownloadBytes);
        var done    = 0L;
        var clock   = System.Diagnostics.Stopwatch.StartNew();

        foreach (var file in sources)
        {
            var started = done;
            plan.Patches.TryGetValue(file.Sha256, out var patch);
            // What this file costs on the wire: its patch when one was planned, the whole file otherwise.
            var expected = patch?.Patch.Size ?? file.DownloadSize;
            var lastReport = TimeSpan.Zero;
            (TimeSpan Mark, long Bytes) speedMark = (clock.Elapsed, 0);
            var speed = 0.0;
            var fileProgress = new SyncProgress<long>(bytes =>
            {
                var now = clock.Elapsed;
                // Speed is measured over windows of at least half a second; a shorter window would
                // make the figure jump.
                if (now - speedMark.Mark >= TimeSpan.FromMilliseconds(500))
                {
                    speed = (bytes - speedMark.Bytes) / (now - speedMark.Mark).TotalSeconds;
                    speedMark = (now, bytes);
                }

                // Reports are throttled to one per 100 ms, but the final byte count always gets
                // through so each file's bar reaches 100%.
                if (now - lastReport >= TimeSpan.FromMilliseconds(100) || bytes == expected)
                {
                    lastReport = now;
                    // A zero-byte file counts as complete rather than dividing by zero.
                    progress?.Report(new("İndiriliyor", file.Path, expected == 0 ? 1 : (double)bytes / expected,
                        Math.Min(1d, (double)(started + bytes) / total), Math.Max(0, speed)));
                }
            });

            if (patch is not null && await TryPatchAsync(file, patch, fileProgress, cancel).ConfigureAwait(false))
            {
                // TryPatchAsync reported progress at its own pace; settle at the truth.
                done = started + patch.Patch.Size;
                continue;
            }

            if (patch is not null)
            {
                // The patch failed (network, hash, or zstd) and the full file must be fetched
                // instead: put its full size back into the total and restart this file's bar,
                // or the overall figure comes up short and stalls before 100%.
                total += file.DownloadSize - patch.Patch.Size;
                expected = file.DownloadSize;
                speedMark = (clock.Elapsed, 0);
            }

            await downloader.FetchAsync(file, BlobDir, fileProgress, cancel).ConfigureAwait(false);
            done = started + file.DownloadSize;
        }
    }

    /// <returns><c>false</c> when the file is already in the blob folder, or when the patch could
    /// not be downloaded or applied, or did not rebuild the expected file; the caller then fetches
    /// the full file.</returns>
    private async Task<bool> TryPatchAsync(ManifestFile file, PlannedPatch planned, IProgress<long>? progress,
                                           CancellationToken cancel)
    {
        var existing = Downloader.BlobPath(BlobDir, file.Sha256);
        if (File.Exists(existing) && new FileInfo(existing).Length == file.Size)
            return false; // a copy of the same file is already in hand

        var patch     = planned.Patch;
        var patchFile = new ManifestFile($"{file.Path} yaması", patch.Size, patch.Sha256, patch.Url,
                                         patch.Size, false) { MirrorUrl = patch.MirrorUrl };
        // The patch is rebuilt beside the blob and only moved into place once its hash matches, so
        // a failed patch never leaves a wrong file under the expected name.
        var temp = existing + ".patched";
        string? patchBlob = null;

        try
        {
            patchBlob = await downloader.FetchAsync(patchFile, BlobDir, progress, cancel).ConfigureAwait(false);

            await Task.Run(() => ZstdPatch.Apply(planned.BasePath, patchBlob, temp, file.Size), cancel)
                      .ConfigureAwait(false);

            // A patch that applies cleanly but rebuilds different content is treated as a failure,
            // and the full file is fetched instead.
            if (await Hashing.Sha256OfFileAsync(temp, cancel).ConfigureAwait(false) != file.Sha256)
                return false;

            File.Move(temp, existing, true);
            return true;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or InvalidDataException
                                       or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // The patch blob and any half-written result are removed whatever happened; a failed
            // delete is ignored.
            TryDeleteFile(temp);
            if (patchBlob is not null)
                TryDeleteFile(patchBlob);
        }
    }

    /// <summary>
    /// The game folder as the manifest says it should be: changed files replaced, unchanged
    /// files reused from the current folder without being re-downloaded, removed files left out.
    /// </summary>
    private void BuildNext(UpdatePlan plan)
    {
        TryDelete(NextDir);
        Directory.CreateDirectory(NextDir);

        // Case-insensitive, so a kept path matches whatever casing the manifest uses.
        var keep = plan.Keep.Select(static row => row.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // How many paths still need each downloaded blob: the last one takes it, the others copy it.
        var remaining = plan.Download.GroupBy(static row => row.Sha256)
                                     .ToDictionary(static group => group.Key, static group => group.Count());

        // Every manifest file is placed, so the new folder holds exactly the target's files and
        // nothing else.
        foreach (var file in plan.Target.Files)
        {
            var destination = LocalPath(NextDir, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            if (keep.Contains(file.Path))
            {
                // Unchanged files are copied rather than moved, so the current game stays whole
                // until the swap.
                File.Copy(LocalPath(GameDir, file.Path), destination);
            }
            else
            {
                var blob = Downloader.BlobPath(BlobDir, file.Sha256);
                // Example: a blob needed by three paths is copied twice and moved the third time,
                // leaving nothing behind in the blob folder.
                if (--remaining[file.Sha256] == 0)
                    File.Move(blob, destination);
                else
                    File.Copy(blob, destination);
            }

            // The size is checked after placing, so a short or truncated file stops the install
            // before the swap.
            if (new FileInfo(destination).Length != file.Size)
                throw new UpdateException($"{file.Path} yerleştirilirken bozuldu.");
        }
        // The record is written last, so a folder without it was never finished; Read then returns
        // null for it.
        File.WriteAllText(Path.Combine(NextDir, InstalledState.FileName),
            InstalledState.From(plan.Target).ToJson());
    }

    /// <summary>
    /// Puts the previous game back. Returns false when there is nothing to restore.
    /// </summary>
    public bool Rollback()
    {
        // A previous folder without a readable record is not restored, since it might be
        // incomplete.
        if (!Directory.Exists(PreviousDir) || InstalledState.Read(PreviousDir) is null)
            return false;

        using var _ = AcquireLock();
        EnsureGameNotRunning();
        RestorePrevious();
        return true;
    }

    private void RestorePrevious()
    {
        // With no current game folder the previous copy is moved straight into place.
        if (Directory.Exists(GameDir))
        {
            // Move the current copy aside first so the game folder is free even if deleting it fails.
            var broken = Path.Combine(StagingDir, "broken");
            TryDelete(broken);
            Directory.CreateDirectory(StagingDir);
            Directory.Move(GameDir, broken);
            TryDelete(broken);
        }

        Directory.Move(PreviousDir, GameDir);
    }

    private void EnsureGameNotRunning()
    {
        if (!File.Exists(GameExe))
            return;

        try
        {
            // A running executable cannot be opened exclusively, so if this succeeds the game is closed.
            using var _ = new FileStream(GameExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new UpdateException("Oyun açık. Güncellemek için oyunu kapat.", ex);
        }
    }

    private FileStream AcquireLock()
    {
        try
        {
            // DeleteOnClose removes the file once no process holds it, including after a crash,
            // so the lock never outlives the updater that took it.
            return new FileStream(Path.Combine(InstallDir, ".galdetra-lock"), FileMode.OpenOrCreate,
                                  FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new UpdateException("Başka bir GALDETRA başlatıcısı bu klasörü güncelliyor.", ex);
        }
    }

    /// <summary>
    /// Resolves a manifest path to a location and refuses anything that would land outside the
    /// game folder. A traversal path in the manifest must not become a file write alongside the
    /// game, and <c>Path.GetFullPath</c> alone does not enforce that -- it normalizes <c>..</c>
    /// away rather than rejecting it.
    /// </summary>
    internal static string LocalPath(string root, string manifestPath)
    {
        // Forward slashes in manifest paths become the local separator before resolving.
        var filePath = Path.GetFullPath(Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder such as "game2" from passing as inside
        // "game".
        var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return filePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
            ? filePath
            : throw new UpdateException($"{manifestPath} oyun klasörünün dışına çıkıyor.");
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover working folder is harmless and gets cleaned up on the next run.
        }
    }
}

/// <summary>
/// Calls the callback on the reporting thread itself, unlike Progress&lt;T&gt;, which posts to a
/// captured context; the download loop depends on its counters being updated in order.
/// </summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

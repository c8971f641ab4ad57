namespace ZalneLin.Core;

/// <summary>
/// What an update has to do, and how little it may download. A file goes to the download list only
/// when the cache cannot already provide it: it is missing, or its size is wrong. When the size
/// matches and <c>deep</c> is false, the recorded digest stands — rechecking two gigabytes on every
/// launch would defeat the point of packages.
/// </summary>
public sealed record UpdatePlan(
    GameManifest Target,
    IReadOnlyList<ManifestFile> Download,
    IReadOnlyList<ManifestFile> Keep,
    bool NothingToDo)
{
    /// <summary>Bytes the player will download — patches are smaller, so when one exists for a file, that is what counts.</summary>
    public long DownloadBytes =>
        Download.DistinctBy(f => f.Sha256)
            .Sum(f => Patches.TryGetValue(f.Sha256, out var p) ? p.Patch.Size : f.DownloadSize);

    /// <summary>
    /// Patches worth using, keyed by the digest of the file a patch produces. Planned once when the
    /// plan is made.
    /// </summary>
    public IReadOnlyDictionary<string, PlannedPatch> Patches { get; init; } =
        new Dictionary<string, PlannedPatch>();
}

/// <summary>Splits a manifest into what must be downloaded and what is already good.</summary>
public static class UpdatePlanner
{
    /// <summary>
    /// Plans patches for the files that must be downloaded. Only files with a known good installed
    /// copy at the right size can be a patch's starting point.
    ///
    /// <para>A patch must beat the file it replaces; several may qualify, so the smallest wins and
    /// an unusable one — missing, wrong size on disk, unknown base — is simply skipped.</para>
    /// </summary>
    private static Dictionary<string, PlannedPatch> PlanPatches(
        GameManifest target, List<ManifestFile> download, string gameDir, InstalledState? installed)
    {
        // Keyed by the digest of the file each patch produces; stays empty when there is no
        // install record, since no base copy can be trusted.
        Dictionary<string, PlannedPatch> patches = new();
        if (installed is null)
        {
            return patches;
        }

        Dictionary<string, string> bases = new();
        foreach (var file in installed.Files)
        {
            // Manifest paths use forward slashes; they are turned into local separators before
            // touching the disk.
            var path = Path.Combine(gameDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            // A base must exist at its recorded size, and empty files are never used as bases. Its
            // digest is taken from the record, not re-read.
            if (info.Exists && info.Length == file.Size && file.Size > 0)
            {
                // TryAdd keeps the first path when two installed files share a digest; either copy
                // holds the same bytes.
                bases.TryAdd(file.Sha256, path);
            }
        }

        // Files with identical content need one patch, so duplicates by digest are planned once.
        foreach (var file in download.DistinctBy(f => f.Sha256))
        {
            var best = target.Patches
                .Where(p => p.ToSha256 == file.Sha256 && bases.ContainsKey(p.FromSha256))
                .MinBy(p => p.Size);
            // A patch only replaces the full download when strictly smaller: a 40 MB patch for a
            // 30 MB file is dropped.
            if (best is not null && best.Size < file.DownloadSize)
            {
                patches[file.Sha256] = new PlannedPatch(best, bases[best.FromSha256]);
            }
        }

        return patches;
    }

    /// <summary>
    /// Plans the update. In fast mode a file whose size matches the record is trusted; deep mode
    /// re-reads every byte.
    /// </summary>
    public static async Task<UpdatePlan> PlanAsync(
        GameManifest target, string gameDir, bool deep,
        IProgress<(int done, int total)>? progress = null, CancellationToken cancel = default)
    {
        var installed = InstalledState.Read(gameDir);
        // Keys ignore case, so "Data/A.pak" and "data/a.pak" match. Two recorded paths differing
        // only in case would make ToDictionary throw.
        var recorded = installed?.Files.ToDictionary(
            f => f.Path, StringComparer.OrdinalIgnoreCase) ?? new(StringComparer.OrdinalIgnoreCase);

        List<ManifestFile> download = [];
        List<ManifestFile> keep = [];
        var done = 0;
        foreach (var file in target.Files)
        {
            cancel.ThrowIfCancellationRequested();
            if (await IsGoodAsync(file, gameDir, recorded, deep, cancel).ConfigureAwait(false))
            {
                keep.Add(file);
            }
            else
            {
                download.Add(file);
            }

            // Reported after every file, kept or not, so done reaches total exactly once the loop
            // ends.
            progress?.Report((++done, target.Files.Count));
        }

        // Nothing to do only when the files *and* the recorded version already match the target:
        // identical bytes under a different version is still an update.
        var nothingToDo = installed is not null
            && installed.Files.Count == target.Files.Count
            && target.Files.All(f => recorded.TryGetValue(f.Path, out var r) && r.Sha256 == f.Sha256);

        // Even a matching record counts as work when a file on disk fails its check or the version
        // differs.
        return new UpdatePlan(target, download, keep, nothingToDo &&
                              installed!.Version == target.Version && download.Count == 0)
        {
            Patches = PlanPatches(target, download, gameDir, installed)
        };
    }

    private static async Task<bool> IsGoodAsync(
        ManifestFile file,
        string gameDir,
        Dictionary<string, InstalledFile> recorded,
        bool deep,
        CancellationToken cancel)
    {
        var path = Path.Combine(gameDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
        var info = new FileInfo(path);
        // A missing file or wrong length is decided without reading any bytes, in either mode.
        if (!info.Exists || info.Length != file.Size)
        {
            return false;
        }

        if (deep)
        {
            try
            {
                return await Hashing.Sha256OfFileAsync(path, cancel).ConfigureAwait(false) == file.Sha256;
            }
            catch (IOException)
            {
                // An unreadable file is treated as bad and downloaded again rather than failing
                // the whole plan.
                return false;
            }
        }

        // Fast mode trusts the record only when its digest and size both agree with the target
        // entry.
        return recorded.TryGetValue(file.Path, out var r) && r.Sha256 == file.Sha256 && r.Size == file.Size;
    }
}

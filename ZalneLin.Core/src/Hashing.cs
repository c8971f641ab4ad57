/*
 * Hashes a file with SHA-256 as lowercase hex, reading it asynchronously through a 1 MiB buffer.
 */
using System.Security.Cryptography;

namespace ZalneLin.Core;

/// <summary>
/// SHA-256 of files on disk, as lowercase hex.
/// </summary>
public static class Hashing
{
    public static async Task<string> Sha256OfFileAsync(string path, CancellationToken cancel = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                1024 * 1024, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false);
        // TryPatchAsync compares this to a manifest hash with !=, so casing must match.
        return Convert.ToHexStringLower(hash);
    }
}

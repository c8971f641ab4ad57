/*
 * Immutable record of a file's path, sizes, SHA-256, URL, compression flag and optional mirror.
 */
namespace ZalneLin.Core;

public sealed record ManifestFile(string Path, long Size, string Sha256, Uri Url, long DownloadSize, bool Compressed)
{
    public Uri? MirrorUrl { get; init; }
}

/*
 * Immutable record linking from/to SHA-256 values to a patch URL, size, hash and optional mirror.
 */
namespace ZalneLin.Core;

public sealed record ManifestPatch(string FromSha256, string ToSha256, Uri Url, long Size, string Sha256)
{
    public Uri? MirrorUrl { get; init; }
}

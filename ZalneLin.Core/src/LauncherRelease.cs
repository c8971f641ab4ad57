/*
 * Immutable value-equal record pairing a Version with one ManifestFile.
 */
namespace ZalneLin.Core;

public sealed record LauncherRelease(Version Version, ManifestFile File);

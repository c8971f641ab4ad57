/*
 * Pairs a manifest patch with the local file it patches.
 */
namespace ZalneLin.Core;

public sealed record PlannedPatch(ManifestPatch Patch, string BasePath);

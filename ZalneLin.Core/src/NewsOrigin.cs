namespace ZalneLin.Core
{
    // where the news shown came from: the live feed, a cached copy, the notes the
    // manifest carries, or nothing at all
    public enum NewsOrigin { Online, Cache, ManifestNotes, None }
}

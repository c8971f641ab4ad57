/*
 * Tests for parsing the game manifest, which checks a JSON document and resolves its download
 * addresses. Each case goes through GameManifest.Parse with the same manifest address and URL
 * policy. Refusal cases expect a ManifestException. The accepting case checks the parsed version,
 * the resolved addresses and the compressed flags.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class ManifestTests
{
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Builds a manifest with one file entry. Arguments are spliced into the JSON raw, so version
    /// carries its own quotes and size is a bare number. The text in more goes inside the files
    /// array after the first entry, so it must begin with a comma.
    /// </summary>
    static string Document(string version = "\"v0.69\"", string path = "GALDETRA.exe", string sha = Hash,
                           string size = "4", string url = "files/a.gz", string more = "") =>
        $$"""
        { "version": {{version}}, "files": [
          { "path": "{{path}}", "size": {{size}}, "sha256": "{{sha}}", "url": "{{url}}", "downloadSize": 3 }{{more}} ] }
        """;

    /// <summary>
    /// In order: a root that is not an object, truncated JSON, no version, a version without its
    /// leading v, no files, paths that climb, hold empty or dot segments, use backslashes, name a
    /// drive or start at the root, a path repeated with only case changed, uppercase or short
    /// hashes, a negative size, another host, plain http.
    /// </summary>
    public static TheoryData<string> Refused => new()
    {
        "[1, 2]",
        "{ \"version\": \"v0.69\"",
        "{ \"files\": [] }",
        Document(version: "\"0.69\""),
        "{ \"version\": \"v0.69\" }",
        Document(path: "../GALDETRA.exe"),
        Document(path: "data//a.pak"),
        Document(path: "data/./a.pak"),
        Document(path: @"data\\a.pak"),
        Document(path: "C:/a.pak"),
        Document(path: "/a.pak"),
        Document(more: $$""", { "path": "galdetra.EXE", "size": 4, "sha256": "{{Hash}}", "url": "files/b.gz", "downloadSize": 3 }"""),
        Document(sha: Hash.ToUpperInvariant()),
        Document(sha: Hash[..63]),
        Document(size: "-1"),
        Document(url: "https://baska.example/a.gz"),
        Document(url: "http://oyunsitesi.example/a.gz"),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void Refuses_a_bad_document_or_file_entry(string json) =>
        Assert.Throws<ManifestException>(() => GameManifest.Parse(json, Endpoints.Manifest, UrlPolicy.Galdetra));

    [Fact]
    public void Resolves_addresses_against_the_manifest_and_keeps_the_mirror_as_given()
    {
        var json = Document(more: $$"""
            , { "path": "data/b.pak", "size": 4, "sha256": "{{Hash}}", "url": "/b.gz", "downloadSize": 3,
                "compressed": true, "mirrorUrl": "https://ayna.oyunsitesi.example/b.gz" }
            """);

        var manifest = GameManifest.Parse(json, Endpoints.Manifest, UrlPolicy.Galdetra);

        Assert.Equal(new GameVersion(0, 69), manifest.Version);
        // The relative url files/a.gz is resolved under the manifest's folder, while /b.gz below
        // starts from the host root.
        Assert.Equal("https://oyunsitesi.example/launcher/files/a.gz", manifest.Files[0].Url.AbsoluteUri);
        // Leaving compressed out of an entry reads as false.
        Assert.False(manifest.Files[0].Compressed);
        Assert.Equal("https://oyunsitesi.example/b.gz", manifest.Files[1].Url.AbsoluteUri);
        Assert.Equal("https://ayna.oyunsitesi.example/b.gz", manifest.Files[1].MirrorUrl?.AbsoluteUri);
        Assert.True(manifest.Files[1].Compressed);
    }
}

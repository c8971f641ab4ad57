using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class DownloaderTests : InTempFolder
{
    static readonly byte[] Content = FakeServer.Data(4, 50_000);
    static readonly byte[] Packed = FakeServer.Gzip(Content);
    const string Address = FakeServer.Launcher + "files/a.gz";

    readonly FakeServer server = new();
    readonly Downloader downloader;

    public DownloaderTests()
    {
        downloader = new Downloader(server.Client().Http, UrlPolicy.Galdetra, null);
        server.Bodies[Address] = Packed;
    }

    static ManifestFile Entry(string url = Address, byte[]? content = null) =>
        new("data/a.pak", Content.Length, FakeServer.Sha(content ?? Content), new Uri(url), Packed.Length, true);

    string BlobDir => Path.Combine(Dir, "blobs");

    [Fact]
    public async Task Resumes_a_part_from_where_it_stopped()
    {
        Directory.CreateDirectory(BlobDir);
        File.WriteAllBytes(Downloader.PartPath(BlobDir, FakeServer.Sha(Content)), Packed[..1000]);

        var blob = await downloader.FetchAsync(Entry(), BlobDir, null, default);

        Assert.Equal(Content, File.ReadAllBytes(blob));
        Assert.Equal($"{Address} bytes=1000-", Assert.Single(server.Log));
    }

    [Fact]
    public async Task A_failing_mirror_falls_back_to_the_main_address()
    {
        var file = Entry() with { MirrorUrl = new Uri("https://ayna.oyunsitesi.example/a.gz") };

        var blob = await downloader.FetchAsync(file, BlobDir, null, default);

        Assert.Equal(Content, File.ReadAllBytes(blob));
        Assert.True(downloader.MirrorFailed);
        Assert.Equal(["https://ayna.oyunsitesi.example/a.gz", Address], server.Log.Select(line => line.TrimEnd()));
    }

    [Fact]
    public async Task A_bad_hash_fails_after_a_second_try_and_leaves_no_blob()
    {
        var file = Entry(content: FakeServer.Data(5, 50_000));

        await Assert.ThrowsAsync<UpdateException>(() => downloader.FetchAsync(file, BlobDir, null, default));

        Assert.Equal(2, server.Log.Count);
        Assert.Empty(Directory.GetFiles(BlobDir));
    }

    [Fact]
    public async Task An_address_the_policy_refuses_is_never_requested()
    {
        await Assert.ThrowsAsync<UpdateException>(
            () => downloader.FetchAsync(Entry("https://baska.example/a.gz"), BlobDir, null, default));

        Assert.Empty(server.Log);
    }
}

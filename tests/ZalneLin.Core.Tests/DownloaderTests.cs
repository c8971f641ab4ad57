/*
 * Tests for the Downloader, run against FakeServer: resuming a partial download with a Range
 * request, falling back from a failing mirror to the main address, refusing a blob whose hash is
 * wrong, and refusing an address outside the policy before sending anything. Each test gets a
 * fresh temporary folder from InTempFolder. The server holds one gzip-packed body at Address, and
 * each test reads server.Log to see which requests were sent.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class DownloaderTests : InTempFolder
{
    /// <summary>
    /// Seeded random bytes, so every run serves the same 50,000 bytes. Packed is their gzip form,
    /// which is what the server returns.
    /// </summary>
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

    /// <summary>
    /// The content argument changes only the hash. With other content, the entry names a hash that
    /// the served bytes cannot match, while the sizes still describe Content and Packed.
    /// </summary>
    static ManifestFile Entry(string url = Address, byte[]? content = null) =>
        new("data/a.pak", Content.Length, FakeServer.Sha(content ?? Content), new Uri(url), Packed.Length, true);

    string BlobDir => Path.Combine(Dir, "blobs");

    [Fact]
    public async Task Resumes_a_part_from_where_it_stopped()
    {
        Directory.CreateDirectory(BlobDir);
        // The part file holds the first 1000 packed bytes under the unpacked content's hash. The
        // test expects a single request with range bytes=1000- and the full unpacked content at
        // the end.
        File.WriteAllBytes(Downloader.PartPath(BlobDir, FakeServer.Sha(Content)), Packed[..1000]);

        var blob = await downloader.FetchAsync(Entry(), BlobDir, null, default);

        Assert.Equal(Content, File.ReadAllBytes(blob));
        Assert.Equal($"{Address} bytes=1000-", Assert.Single(server.Log));
    }

    /// <summary>Content whose stream cannot be opened, as when the connection drops right after the headers.</summary>
    sealed class BrokenContent : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            throw new IOException("bağlantı koptu");

        /// <summary>
        /// Returning false leaves the content length unknown, so no Content-Length goes with the
        /// broken body.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }

    [Theory]
    [InlineData("not found")]
    [InlineData("connect timeout")]
    [InlineData("broken stream")]
    public async Task A_failing_mirror_falls_back_to_the_main_address(string failure)
    {
        const string mirror = "https://ayna.oyunsitesi.example/a.gz";
        // The mirror lies on the host that UrlPolicy.Mirror allows. The not-found case needs no
        // fault, because FakeServer answers 404 for any address without a body.
        var file = Entry() with { MirrorUrl = new Uri(mirror) };
        // A connect timeout surfaces from the handler as a TaskCanceledException around a TimeoutException.
        if (failure == "connect timeout")
            server.Faults[mirror] = () => throw new TaskCanceledException("zaman aşımı", new TimeoutException());
        if (failure == "broken stream")
            server.Faults[mirror] = () => new(System.Net.HttpStatusCode.OK) { Content = new BrokenContent() };

        var blob = await downloader.FetchAsync(file, BlobDir, null, default);

        Assert.Equal(Content, File.ReadAllBytes(blob));
        Assert.True(downloader.MirrorFailed);
        // TrimEnd removes the trailing space FakeServer logs when there is no Range header. The
        // test expects exactly one mirror request followed by one main-address request.
        Assert.Equal([mirror, Address], server.Log.Select(line => line.TrimEnd()));
    }

    [Fact]
    public async Task A_bad_hash_fails_after_a_second_try_and_leaves_no_blob()
    {
        // Seed 5 gives a hash that the seed-4 bytes served at Address never match. The test
        // expects two requests, then UpdateException, with no file left in the blob folder.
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

        // An empty log shows the policy refusal happens before any request is sent.
        Assert.Empty(server.Log);
    }
}

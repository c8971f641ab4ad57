using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ZalneLin.Core;
using ZstdSharp.Unsafe;

namespace ZalneLin.Core.Tests;

/// <summary>
/// Stands in for the update server: answers from a table of addresses (404 for any other),
/// honours Range requests, and logs each request as "address range". An address in Faults answers
/// with what its function gives or throws instead.
/// </summary>
sealed class FakeServer : HttpMessageHandler
{
    public const string Launcher = "https://oyunsitesi.example/launcher/";

    public Dictionary<string, byte[]> Bodies { get; } = new();
    public List<string> Log { get; } = new();
    public Dictionary<string, Func<HttpResponseMessage>> Faults { get; } = new();

    public LauncherClient Client() => new(new HttpClient(this, disposeHandler: false), UrlPolicy.Galdetra);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var address = request.RequestUri!.AbsoluteUri;
        var from = request.Headers.Range?.Ranges.Single().From;
        Log.Add($"{address} {request.Headers.Range}");
        HttpResponseMessage response;
        if (Faults.TryGetValue(address, out var fault))
            return Task.FromResult(fault());
        if (!Bodies.TryGetValue(address, out var body))
            response = new(HttpStatusCode.NotFound);
        else if (from is { } start)
        {
            response = new(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body[(int)start..]) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, body.Length - 1, body.Length);
        }
        else
            response = new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        response.RequestMessage = request;
        return Task.FromResult(response);
    }

    /// <summary>
    /// Publishes a game version as the manifest: each file gzip-compressed under files/, and for
    /// each (old, new) pair a zstd patch under patches/ that rebuilds new from old.
    /// </summary>
    public void Publish(string version, (string Path, byte[] Data)[] files, params (byte[] From, byte[] To)[] patches)
    {
        var fileEntries = files.Select(file =>
        {
            var (packed, sha) = (Gzip(file.Data), Sha(file.Data));
            Bodies[$"{Launcher}files/{sha}.gz"] = packed;
            return new { path = file.Path, size = file.Data.Length, sha256 = sha,
                         url = $"files/{sha}.gz", downloadSize = packed.Length, compressed = true };
        }).ToList();
        var patchEntries = patches.Select(pair =>
        {
            var patch = Delta(pair.From, pair.To);
            var sha = Sha(patch);
            Bodies[$"{Launcher}patches/{sha}.zst"] = patch;
            return new { fromSha256 = Sha(pair.From), toSha256 = Sha(pair.To), url = $"patches/{sha}.zst",
                         size = patch.Length, sha256 = sha };
        }).ToList();
        Bodies[Endpoints.Manifest.AbsoluteUri] =
            JsonSerializer.SerializeToUtf8Bytes(new { version, files = fileEntries, patches = patchEntries });
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static byte[] Data(int seed, int size)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    public static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(data);
        return output.ToArray();
    }

    /// <summary>A zstd frame of <paramref name="next"/> made with <paramref name="old"/> as its prefix.</summary>
    static unsafe byte[] Delta(byte[] old, byte[] next)
    {
        var context = Methods.ZSTD_createCCtx();
        try
        {
            var output = new byte[Methods.ZSTD_compressBound((nuint)next.Length)];
            fixed (byte* oldPointer = old, nextPointer = next, outputPointer = output)
            {
                Methods.ZSTD_CCtx_refPrefix(context, oldPointer, (nuint)old.Length);
                var written = Methods.ZSTD_compress2(context, outputPointer, (nuint)output.Length, nextPointer, (nuint)next.Length);
                Assert.False(Methods.ZSTD_isError(written));
                return output[..(int)written];
            }
        }
        finally
        {
            Methods.ZSTD_freeCCtx(context);
        }
    }
}

/// <summary>A fresh temporary folder for each test, removed afterwards.</summary>
public abstract class InTempFolder : IDisposable
{
    protected string Dir { get; } = Directory.CreateTempSubdirectory("zalnelin-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

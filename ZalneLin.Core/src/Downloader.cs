/*
 * Fetches one manifest file into a blob directory where each file is stored under its SHA-256
 * name. FetchAsync checks the address, returns a blob already on disk when its size matches, and
 * otherwise tries the mirror before the primary address. FetchFromAsync alternates two steps.
 * DownloadPartAsync writes the raw network bytes to a ".part" file and resumes it with a Range
 * request. UnpackAndVerifyAsync decompresses that file into a ".tmp" file, hashes it and renames
 * it to the blob. The _mirrorFailed flag is shared across calls, so one mirror failure sends every
 * later file straight to the primary address.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO.Compression;

namespace ZalneLin.Core;

/// <summary>Manifest dosyalarını CAS'a indirir; atomik yazar, parça devam eder, doğrular.</summary>
public sealed class Downloader {
    private HttpClient _http;
    private UrlPolicy _policy;
    /// <summary>
    /// 128 KiB (131072 bytes), used both as the FileStream buffer and as the size of each read
    /// buffer.
    /// </summary>
    private const int BufferSize = 128 * 1024;

    private readonly UrlPolicy _mirrorPolicy;

    /// <summary>
    /// Ayna bir kez başarısız olduysa true olur; sonraki dosyalar aynayı
    /// denemeden doğrudan birincil adresten iner.
    /// </summary>
    private volatile bool _mirrorFailed;

    public Downloader(HttpClient http, UrlPolicy policy, UrlPolicy? mirrorPolicy = null) {
        _http = http;
        _policy = policy;
        // When no mirror policy is given, the shared UrlPolicy.Mirror is used.
        _mirrorPolicy = mirrorPolicy ?? UrlPolicy.Mirror;
    }

    /// <summary>Bu kurulum aynanın erişilemez olduğunu öğrendi mi.</summary>
    public bool MirrorFailed => _mirrorFailed;

    /// <summary>
    /// The hash itself is the file name, so "ab12…" becomes blobDir/ab12… and its partial download
    /// becomes blobDir/ab12….part.
    /// </summary>
    public static string BlobPath(string blobDir, string sha256) => Path.Combine(blobDir, sha256);
    public static string PartPath(string blobDir, string sha256) => Path.Combine(blobDir, sha256 + ".part");

    /// <summary>
    /// İndirilen dosya blobdur; sıkıştırma yalnız ağ kısmında vardır ve
    /// sha256 açılmış üzerinden sınanır.
    /// </summary>
    public async Task<string> FetchAsync(ManifestFile file, string blobDir,
            IProgress<long>? progress, CancellationToken cancel) {
        // The address is checked before any directory or file is touched.
        if (!_policy.IsAllowed(file.Url))
            throw new UpdateException($"{file.Path}: indirme adresi GALDETRA'nin değil.");
        Directory.CreateDirectory(blobDir);
        string blob = BlobPath(blobDir, file.Sha256);
        // An existing blob is trusted by length alone and is not rehashed. Progress reports
        // DownloadSize so totals stay in network bytes.
        if (File.Exists(blob) && new FileInfo(blob).Length == file.Size) {
            progress?.Report(file.DownloadSize);
            return blob;
        }

        // The mirror is used only when the file has one, no earlier mirror attempt failed, and the
        // mirror policy allows the address.
        if (file.MirrorUrl is { } mirror && !_mirrorFailed && _mirrorPolicy.IsAllowed(mirror)) {
            try {
                return await FetchFromAsync(file, mirror, _mirrorPolicy,
                    blob, blobDir, progress, cancel).ConfigureAwait(false);
            } catch (UpdateException) when (!cancel.IsCancellationRequested) {
                // A cancellation requested by the caller skips this handler and propagates. A
                // mirror's partial file shares the same .part name, so the primary attempt may
                // resume from its bytes.
                _mirrorFailed = true;
                // Ayna olmadı; birincil adresten dene.
            }
        }
        return await FetchFromAsync(file, file.Url, _policy,
            blob, blobDir, progress, cancel).ConfigureAwait(false);
    }

    private async Task<string> FetchFromAsync(ManifestFile file, Uri url, UrlPolicy allowed,
            string blob, string blobDir, IProgress<long>? progress, CancellationToken cancel) {
        string part = PartPath(blobDir, file.Sha256);
        // A hash failure deletes the part, so the second attempt starts from zero. After two bad
        // results it gives up. Exceptions from the download step are not retried here.
        for (int attempt = 1; ; attempt++) {
            await DownloadPartAsync(file, url, allowed, part, progress, cancel).ConfigureAwait(false);
            if (await UnpackAndVerifyAsync(file, part, blob, cancel).ConfigureAwait(false)) {
                File.Delete(part);
                return blob;
            }
            File.Delete(part);
            if (attempt >= 2)
                throw new UpdateException($"{file.Path} bozuk indi (SHA-256 tutmuyor). Sonra tekrar dene.");
        }
    }

    /// <summary>
    /// Parçayı indirir; parça varsa Range ile kaldığı yerden devam eder.
    /// İlerleme ağdan gelen (sıkıştırılmış) bayt üzerinden raporlanır.
    /// </summary>
    private async Task DownloadPartAsync(ManifestFile file, Uri url, UrlPolicy allowed,
            string part, IProgress<long>? progress, CancellationToken cancel) {
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than expected cannot be resumed, so it is discarded. A complete, non-empty
        // part skips the network.
        if (existing > file.DownloadSize) { File.Delete(part); existing = 0; }
        if (existing == file.DownloadSize && existing > 0) { progress?.Report(existing); return; }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // This sends "bytes=existing-", for example bytes=1000- after 1000 bytes are on disk.
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        HttpResponseMessage response;
        try {
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
        } catch (Exception error) when (error is HttpRequestException
                || error is OperationCanceledException && !cancel.IsCancellationRequested) {
            // A connect or request timeout arrives as a cancellation that the caller did not ask for.
            throw new UpdateException("İndirme sunucusuna ulaşılamadı. İnternet bağlantını kontrol et.", error);
        }
        using (response) {
            // HttpClient yönlendirmeleri kendi izler; son adres izinli değilse reddet.
            if (response.RequestMessage?.RequestUri is { } targetUri && !allowed.IsAllowed(targetUri))
                throw new UpdateException($"{file.Path}: indirme başka bir adrese yönlendirildi.");

            bool append = false;
            // A 206 is accepted only for a resume request. A 206 with nothing on disk falls
            // through to the non-OK error.
            if (response.StatusCode == HttpStatusCode.PartialContent && existing > 0) {
                // Sunucu tam olarak istenen yerden başlamalı.
                if (response.Content.Headers.ContentRange?.From != existing)
                    throw new UpdateException($"{file.Path}: sunucu yanlış parçayı gönderdi.");
                append = true;
            } else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
                File.Delete(part);
                await DownloadPartAsync(file, url, allowed, part, progress, cancel).ConfigureAwait(false);
                return;
            } else if (response.StatusCode != HttpStatusCode.OK) {
                throw new UpdateException($"{file.Path} indirilemedi (HTTP {(int)response.StatusCode}).");
            }

            // A plain 200 carries the whole body, so the count restarts at 0 and FileMode.Create
            // truncates the old part.
            long received = append ? existing : 0;
            progress?.Report(received);
            await using var output = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
            var buffer = new byte[BufferSize];
            try {
                // Opening the body can fail like reading it, so it sits inside the same try.
                await using Stream source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                while (true) {
                    int read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false);
                    if (read == 0)
                        break; // akış bitti
                    // The bound is checked before writing, so the part never grows past
                    // DownloadSize.
                    if (received + read > file.DownloadSize)
                        throw new UpdateException($"{file.Path}: sunucu beklenenden fazla veri gönderdi.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    received += read;
                    progress?.Report(received);
                }
            } catch (Exception error) when (error is IOException or HttpRequestException) {
                throw new UpdateException("Bağlantı koptu; tekrar denediğinde indirme kaldığı yerden devam eder.", error);
            }
            if (received != file.DownloadSize)
                throw new UpdateException($"{file.Path} yarım indi; tekrar denendiğinde kaldığı yerden devam eder.");
        }
    }

    /// <summary>
    /// Parçayı geçici dosyaya açıp sha256'ını sınar; tutarsa blobun adına taşır.
    /// </summary>
    private static async Task<bool> UnpackAndVerifyAsync(ManifestFile file, string part,
            string blob, CancellationToken cancel) {
        // The temp file sits beside the blob, so the final rename stays in the same directory.
        string temp = blob + ".tmp";
        try {
            await using (var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true)) {
                // When Compressed is set, the size and hash are checked on the decompressed bytes,
                // not on the downloaded ones.
                Stream source = file.Compressed ? new GZipStream(input, CompressionMode.Decompress) : input;
                await using (source.ConfigureAwait(false)) {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[BufferSize];
                    long total = 0;
                    while (true) {
                        int read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false);
                        if (read == 0) break;
                        total += read;
                        // Reading stops as soon as the output exceeds Size, which bounds how much
                        // a bad stream can write.
                        if (total > file.Size) return false;
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    }
                    // The hash is compared as lowercase hex, so the manifest's Sha256 must be
                    // lowercase to match.
                    if (total != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                        return false;
                }
            }
            // overwrite replaces any blob of the wrong length that FetchAsync skipped earlier.
            File.Move(temp, blob, overwrite: true);
            return true;
        } catch (InvalidDataException) {
            // A corrupt gzip stream counts as a failed check, so FetchFromAsync deletes the part
            // and retries.
            return false; // sıkıştırma akışı bozuk
        } finally {
            // This runs on every exit, including the early false returns. After a successful move
            // the temp file is already gone.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

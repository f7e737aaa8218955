using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvafen.Launcher.Core;

/// <summary>The packed client on the web host, read over HTTP.</summary>
public sealed class HttpContentSource : IContentSource
{
    private readonly HttpClient _http;
    private readonly Uri _manifestUri;
    private readonly Uri _baseUri;

    public HttpContentSource(HttpClient http, Uri manifestUri)
    {
        _http = http;
        _manifestUri = manifestUri;
        // Resolving "." against the manifest URI drops its file name, so object paths are fetched
        // from the manifest's folder. For a manifest at /client/manifest.json the base is
        // /client/.
        _baseUri = new Uri(manifestUri, ".");
    }

    public string Description => _manifestUri.ToString();

    /// <summary>No timeout for requests; a download that stops sending is ended by the stall timer instead.</summary>
    public static HttpClient CreateClient(string userAgent)
    {
        HttpClient client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        {
            // Only the infinite timeout lets a long download run; a fixed timeout would cut off
            // large files that are still arriving.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);

        return client;
    }

    /// <summary>The host caches what it sends, so the query and the no cache headers are what keep this fresh.</summary>
    public async Task<byte[]> GetManifestAsync(CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));

        // The query changes on every call, so a cache keyed on the full URI cannot hand back an
        // older manifest.
        Uri uri = new UriBuilder(_manifestUri)
        {
            Query = "t=" + DateTime.UtcNow.Ticks,
        }.Uri;

        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using HttpResponseMessage response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The message names the manifest URI without the query.
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} for {_manifestUri}.");
        }

        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A connection that opens but never sends is the one failure the per file retry cannot catch,
    /// because the request never returns.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    public async Task DownloadAsync(string objectPath, long size, string partFile, Action<long> onBytes, CancellationToken ct)
    {
        Uri uri = new Uri(_baseUri, objectPath);

        bool hasPart = File.Exists(partFile);
        long existing = hasPart ? new FileInfo(partFile).Length : 0;
        // A part file that exists and is as long as the object is taken as finished and reported in
        // full; with none, even an empty object is requested. One longer than the object cannot be
        // resumed and is started again from zero.
        if (hasPart && existing >= size)
        {
            if (existing == size)
            {
                onBytes(existing);
                return;
            }

            File.Delete(partFile);
            existing = 0;
        }

        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer restarts after every chunk, so it only fires after 60 seconds with no data,
        // not after 60 seconds in total.
        stall.CancelAfter(StallTimeout);

        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0)
        {
            // An open ended range asks for everything after the bytes already on disk. For 1,000
            // bytes on disk this sends "bytes=1000-".
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using HttpResponseMessage response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} for {uri}.");
        }

        // 200 replaces the bytes we had, 206 continues after them.
        bool resume = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (resume)
        {
            // Bytes kept from an earlier run are reported once here, so progress adds up to the
            // full size. On a 200 nothing is reported, because the file is truncated and
            // rewritten.
            onBytes(existing);
        }

        using CancellationTokenRegistration closeOnStall = stall.Token.Register(response.Dispose);

        using Stream incoming = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using FileStream output = new FileStream(partFile, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        byte[] buffer = new byte[80 * 1024];
        while (true)
        {
            int read;
            try
            {
                read = await incoming.ReadAsync(buffer, 0, buffer.Length, stall.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (stall.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new TimeoutException($"No data arrived for {StallTimeout.TotalSeconds:0} s from {uri}.", ex);
            }

            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            onBytes(read);
            // Bytes have arrived, so the stall window starts again.
            stall.CancelAfter(StallTimeout);
        }

        // The read can also end because the timer closed the response.
        if (stall.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new TimeoutException($"No data arrived for {StallTimeout.TotalSeconds:0} s from {uri}.");
        }
    }
}

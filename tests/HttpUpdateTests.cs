/*
 * Runs the updater over real HTTP: an HttpListener on a loopback port serves the published folder,
 * and HttpContentSource fetches the manifest and objects through one shared HttpClient. The
 * serving loop runs in the background for the life of the test instance and ends when Dispose
 * closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lorvafen.Launcher.Core;
using Xunit;

namespace Lorvafen.Launcher.Tests;

public sealed class HttpUpdateTests : IDisposable
{
    private readonly TestFolder _client = new TestFolder();
    private readonly TestFolder _published = new TestFolder();
    private readonly TestFolder _install = new TestFolder();
    private readonly HttpListener _listener = new HttpListener();
    private readonly HttpClient _http = HttpContentSource.CreateClient("tests");
    private readonly Uri _manifestUrl;

    public HttpUpdateTests()
    {
        // Binding port 0 lets the system pick a free port; the probe is stopped at once so the
        // listener can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _manifestUrl = new Uri($"http://127.0.0.1:{port}/client/manifest.json");
        _listener.Start();
        // The task is discarded; serving goes on until the listener closes.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _http.Dispose();
        // Closing makes the pending GetContextAsync throw, which ServeAsync catches to end its
        // loop.
        _listener.Close();
        _client.Dispose();
        _published.Dispose();
        _install.Dispose();
    }

    private ClientUpdater Updater() => new ClientUpdater(_install.Root, new HttpContentSource(_http, _manifestUrl), _ => { });

    /// <summary>Serves the published folder under /client/, and 404 for what it does not hold.</summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // Strips /client/ from the request path and maps the rest onto the published folder,
            // where object paths sit beside manifest.json.
            string file = _published.PathOf(context.Request.Url!.AbsolutePath.Substring("/client/".Length));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing sends the response, including a bare 404 with no body.
            context.Response.Close();
        }
    }

    [Fact]
    public async Task InstallsAnEmptyFileAndAnOrdinaryOneOverHttp()
    {
        _client.Write("Main.exe", "game 1");
        // An empty file gives a zero-length object, which the download must still install.
        _client.Write("data/empty.txt", "");
        Publisher.Publish(_client.Root, _published.Root);

        await Publisher.UpdateAsync(Updater());

        Assert.Equal("game 1", _install.Read("Main.exe"));
        Assert.Equal("", _install.Read("data/empty.txt"));
        Assert.Equal(2, Updater().LoadLastManifest()!.Files.Count);
    }

    [Fact]
    public async Task AMissingObjectEndsInHttpRequestException()
    {
        _client.Write("Main.exe", "game 1");
        ClientManifest manifest = Publisher.Publish(_client.Root, _published.Root);
        // Deleting the object makes the server answer 404, which surfaces as HttpRequestException
        // and leaves nothing installed.
        File.Delete(_published.PathOf(manifest.Files[0].ObjectPath));

        await Assert.ThrowsAsync<HttpRequestException>(() => Publisher.UpdateAsync(Updater()));

        Assert.False(_install.Exists("Main.exe"));
    }
}

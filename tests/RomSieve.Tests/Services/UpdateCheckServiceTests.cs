/*
 * Runs UpdateCheckService against a real HTTP listener on the loopback address. CheckAsync starts
 * the listener, lets the service make one request, records the path it asked for, and returns the
 * result. Json builds the responders, and the tests cover a newer release, an equal version, three
 * error answers and a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Services;

public class UpdateCheckServiceTests
{
    private const string Release = """
        { "tag_name": "v1.4.0", "name": "1.4", "body": "notes", "html_url": "http://x/r/v1.4.0",
          "published_at": "2025-06-01T12:00:00Z", "prerelease": false }
        """;

    /// <summary>Runs one check against a loopback server that answers with <paramref name="respond"/>.</summary>
    private static async Task<(UpdateCheckResult Result, string? Path)> CheckAsync(
        Func<HttpListenerResponse, Task> respond, string current, TimeSpan? timeout = null)
    {
        // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        // The prefix and the client base address both end in "/api/", so the service's relative
        // request lands under it, as the path assertion in the first test shows.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        listener.Start();
        string? path = null;
        // The background task serves exactly one request and then ends.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            path = context.Request.Url!.AbsolutePath;
            // If the client has already timed out and closed the connection, writing or closing
            // throws, and that is ignored here.
            try { await respond(context.Response); context.Response.Close(); }
            catch (Exception) { /* the client gave up first */ }
        });

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };
        var result = await new UpdateCheckService(http, "owner", "repo", timeout).CheckForUpdatesAsync(current);
        // Waits up to five seconds for the server task so the listener is not disposed in the
        // middle of a response, without hanging if no request ever came.
        await Task.WhenAny(serve, Task.Delay(5000));
        return (result, path);
    }

    /// <summary>
    /// Sets the status and writes the UTF-8 body. CheckAsync closes the response afterwards.
    /// </summary>
    private static Func<HttpListenerResponse, Task> Json(string body, int status = 200) => async response =>
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        await response.OutputStream.WriteAsync(bytes);
    };

    [Fact]
    public async Task A_newer_release_is_reported_from_the_base_address()
    {
        var (result, path) = await CheckAsync(Json(Release), "1.3.9");
        Assert.Equal("/api/repos/owner/repo/releases/latest", path);
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal("1.4.0", result.LatestRelease!.Version);
        Assert.Equal("v1.4.0", result.LatestRelease.TagName);
        Assert.Equal("http://x/r/v1.4.0", result.LatestRelease.HtmlUrl);
        Assert.Null(result.Error);
    }

    [Fact]
    public async Task The_same_version_is_up_to_date()
    {
        var (result, _) = await CheckAsync(Json(Release), "1.4.0");
        Assert.False(result.IsUpdateAvailable);
        Assert.NotNull(result.LatestRelease);
        Assert.Null(result.Error);
    }

    [Theory]
    [InlineData(404, "{}", "update.error_not_found")]
    [InlineData(500, "{}", "update.error_http")]
    [InlineData(200, """{ "name": "no tag" }""", "update.error_invalid_response")]
    public async Task Bad_answers_fail_with_their_reason(int status, string body, string key)
    {
        var (result, _) = await CheckAsync(Json(body, status), "1.0.0");
        Assert.False(result.IsUpdateAvailable);
        Assert.Equal(key, result.Error?.Key);
    }

    [Fact]
    public async Task A_silent_server_times_out()
    {
        // The server waits 1500 ms, well past the 200 ms timeout the service is given.
        var (result, _) = await CheckAsync(async _ => await Task.Delay(1500), "1.0.0", TimeSpan.FromMilliseconds(200));
        Assert.Equal("update.error_timeout", result.Error?.Key);
    }
}

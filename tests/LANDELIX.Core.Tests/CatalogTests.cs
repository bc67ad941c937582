/*
 * Tests HttpServerSource against a fake HTTP handler that answers by request path, with the
 * backend endpoint set to a test host. The first test walks the read calls in turn: the server
 * list, one server's detail for a user, its notice text and the launcher config. The second test
 * checks metadata caching. A metadata request carries an extra query flag. A repeat request sends
 * the earlier ETag in If-None-Match, and a 304 answer still yields the parsed detail. It also
 * checks that a notice request answered with a server error comes back as an empty string rather
 * than an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Detail body shared by both tests: access allowed, maintenance on with a message, launcher
    /// info that includes the start version, and a manifest holding one file.
    /// </summary>
    private const string Detail = """
        {"allowed":true,"isOperator":false,"maintenance":true,"maintenanceMessage":"점검",
         "launcher":{"name":"free","displayName":"프리서버","gameServerIp":"127.0.0.1:25570","startVersion":"1.0"},
         "files":{"hashAlgorithm":"sha1","files":[{"path":"mods/a.jar","url":"http://backend.test/files/free/mods/a.jar","hash":"ab","size":3}]}}
        """;

    /// <summary>
    /// The endpoint ends in a slash, and the assertions below show every call landing under /api on
    /// that host.
    /// </summary>
    private static HttpServerSource Source(TestHttp http) => new(http, Options.Create(new BackendConfig { Endpoint = "http://backend.test/" }));

    [Fact]
    public async Task Catalog_ListsServers_GivesDetailAndNotice()
    {
        // Routes match on path plus query, so the detail route answers only when the query is
        // exactly userId=u1. Any other request gets 404, which would make the matching call fail
        // or return nothing.
        var http = new TestHttp(request => request.RequestUri!.PathAndQuery switch
        {
            "/api/servers" => TestHttp.Text("""[{"id":"free","displayName":"프리서버","gameServerIp":"127.0.0.1:25570","order":1},{"id":"hidden","visible":false}]"""),
            "/api/servers/free?userId=u1" => TestHttp.Text(Detail),
            "/api/notices/free" => TestHttp.Text("### 공지"),
            "/api/config" => TestHttp.Text("""{"donationUrl":"http://donate.test"}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var source = Source(http);

        var servers = await source.GetServersAsync();
        // Both entries come back, so the list is not filtered by visibility. The first entry has
        // no "visible" field yet reads as visible, so a missing field means visible.
        Assert.Equal(["free", "hidden"], servers.Select(s => s.Id));
        Assert.True(servers[0].Visible);
        Assert.False(servers[1].Visible);
        Assert.Equal("127.0.0.1:25570", servers[0].GameServerIp);

        var detail = await source.GetServerDetailAsync("free", "u1");
        Assert.True(detail!.Allowed);
        Assert.Equal("점검", detail.MaintenanceMessage);
        Assert.Equal("1.0", detail.Launcher.StartVersion);
        Assert.Equal("mods/a.jar", Assert.Single(detail.Files.Files).Path);

        Assert.Equal("### 공지", await source.GetNoticeAsync("free"));
        Assert.Equal("http://donate.test", (await source.GetConfigAsync()).DonationUrl);
    }

    [Fact]
    public async Task Metadata_IsAnsweredFromCacheOn304_AndAFailedNoticeIsEmpty()
    {
        // Notices always fail with 500. Any request carrying the ETag "v1" gets a bodyless 304.
        // Every other request gets the full detail plus that ETag.
        var http = new TestHttp(request =>
        {
            if (request.RequestUri!.AbsolutePath.StartsWith("/api/notices/")) return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            if (request.Headers.IfNoneMatch.Contains(new EntityTagHeaderValue("\"v1\""))) return new HttpResponseMessage(HttpStatusCode.NotModified);
            var response = TestHttp.Text(Detail);
            response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            return response;
        });
        var source = Source(http);

        var first = await source.GetServerMetadataAsync("free", "u1");
        var second = await source.GetServerMetadataAsync("free", "u1");

        // The metadata flag is appended after the user id. The first request has no cached ETag,
        // so it sends no If-None-Match header.
        Assert.Equal("/api/servers/free?userId=u1&metadata=1", http.Requests.First().Request.RequestUri!.PathAndQuery);
        Assert.False(http.Requests.First().Request.Headers.Contains("If-None-Match"));
        Assert.Equal("\"v1\"", http.Requests.ElementAt(1).Request.Headers.IfNoneMatch.Single().Tag);
        Assert.Equal("프리서버", first!.Launcher.DisplayName);
        Assert.Equal("프리서버", second!.Launcher.DisplayName);
        // A failed notice becomes an empty string rather than a thrown error.
        Assert.Equal("", await source.GetNoticeAsync("free"));
    }
}

/*
 * Tests HttpOperatorService against a fake backend that answers by path and, for two paths, by
 * method. The first test calls every operator action once, in order. It checks each request's
 * method, path, query and JSON body, the multipart upload, that the download is written to disk,
 * and that every request carries the session's bearer token. It then checks that an environment
 * variable overrides that token. The second test checks failures: a JSON error reason becomes the
 * exception message, a non-JSON error body gives a message with the HTTP status, and
 * GetMyServersAsync returns an empty list instead of throwing.
 */
using System.Net;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

public class OperatorTests
{
    private static HttpOperatorService Service(TestHttp http, ISessionService session)
        => new(http, session, Options.Create(new BackendConfig { Endpoint = "http://backend.test/" }));

    /// <summary>
    /// Routes by absolute path. GET guards on files and whitelist let a POST to the same path fall
    /// through, so both whitelist POSTs receive the "added" answer. Anything unmatched gets
    /// {"ok":true}.
    /// </summary>
    private static HttpResponseMessage Answer(HttpRequestMessage request) => TestHttp.Text(request.RequestUri!.AbsolutePath switch
    {
        "/api/op/servers/free/files" when request.Method == HttpMethod.Get => """{"ok":true,"files":[{"path":"mods/a.jar","size":3}]}""",
        "/api/op/servers/free/manifest" => """{"ok":true,"files":7}""",
        "/api/op/servers/free/mods/update" => """{"ok":true,"updated":1,"total":4}""",
        "/api/op/servers/free/mods/search" => """{"ok":true,"results":[{"slug":"sodium","title":"Sodium"}]}""",
        "/api/op/servers/free/whitelist" when request.Method == HttpMethod.Get => """{"ok":true,"users":[{"uuid":"u1","username":"Kestrelfin"}]}""",
        "/api/op/servers/free/whitelist" => """{"ok":true,"added":{"uuid":"u2","username":"Steve"}}""",
        "/files/free/mods/a%20b.jar" => "jar",
        _ => """{"ok":true}""",
    });

    [Fact]
    public async Task Operator_SendsEachCallToItsPath_WithItsBodyAndToken()
    {
        using var temp = new TempLauncher();
        var session = new MockSessionService();
        await session.AuthenticateInteractivelyAsync();
        var http = new TestHttp(Answer);
        var op = Service(http, session);
        var upload = Path.Combine(temp.Root, "a.jar");
        File.WriteAllText(upload, "jar");

        Assert.Equal("mods/a.jar", Assert.Single(await op.GetFilesAsync("free")).Path);
        await op.UploadFileAsync("free", "mods/a.jar", upload);
        await op.DeleteFileAsync("free", "mods/a.jar");
        await op.DownloadFileAsync("free", "mods/a b.jar", Path.Combine(temp.Root, "down", "a.jar"));
        Assert.Equal(7, await op.RegenerateManifestAsync("free"));
        Assert.Equal((1, 4), await op.UpdateModsAsync("free"));
        Assert.Equal("Sodium", Assert.Single(await op.SearchModsAsync("free", "sod ium")).Title);
        await op.AddModAsync("free", "sodium");
        Assert.Equal("Kestrelfin", Assert.Single(await op.GetWhitelistAsync("free")).Username);
        Assert.Equal("u2", (await op.AddWhitelistAsync("free", "Steve")).Uuid);
        await op.RemoveWhitelistAsync("free", "u2");
        // A null maintenance message goes out as an empty string in the body.
        await op.SetMaintenanceAsync("free", true, null!);

        // Each request is reduced to method, path with query, and body. Multipart bodies are
        // replaced by a word because their boundary changes each run, and GET lines end in a space
        // because their body is empty.
        var sent = http.Requests.Select(r => $"{r.Request.Method} {r.Request.RequestUri!.PathAndQuery} {(r.Request.Content is MultipartFormDataContent ? "multipart" : r.Body)}").ToList();
        Assert.Equal([
            "GET /api/op/servers/free/files ",
            "POST /api/op/servers/free/files multipart",
            """POST /api/op/servers/free/files/delete {"path":"mods/a.jar"}""",
            "GET /files/free/mods/a%20b.jar ",
            "POST /api/op/servers/free/manifest ",
            "POST /api/op/servers/free/mods/update ",
            "GET /api/op/servers/free/mods/search?q=sod%20ium ",
            """POST /api/op/servers/free/mods/add {"slug":"sodium"}""",
            "GET /api/op/servers/free/whitelist ",
            """POST /api/op/servers/free/whitelist {"action":"add","nickOrUuid":"Steve"}""",
            """POST /api/op/servers/free/whitelist {"action":"remove","nickOrUuid":"u2"}""",
            """POST /api/op/servers/free/maintenance {"enabled":true,"message":""}""",
        ], sent);
        // The upload's multipart form includes a part named path.
        Assert.Contains("name=path", http.Requests.ElementAt(1).Body);
        Assert.Equal("jar", File.ReadAllText(Path.Combine(temp.Root, "down", "a.jar")));
        // Every request, including the plain file download, carries the mock session's token.
        Assert.All(http.Requests, r => Assert.Equal("Bearer access_token", r.Request.Headers.Authorization!.ToString()));

        // The environment variable is process-wide, so it is cleared in finally to keep it from
        // leaking into other tests.
        Environment.SetEnvironmentVariable("PRILEVIA_OP_TOKEN", "env-token");
        try
        {
            await op.GetFilesAsync("free");
            Assert.Equal("Bearer env-token", http.Requests.Last().Request.Headers.Authorization!.ToString());
        }
        finally { Environment.SetEnvironmentVariable("PRILEVIA_OP_TOKEN", null); }
    }

    [Fact]
    public async Task Operator_Failures_CarryTheBackendsReason_OrTheHttpStatus()
    {
        // GET answers 403 with a JSON reason, and every other method answers 502 with an HTML
        // body. The session is never signed in.
        var op = Service(new TestHttp(request => request.Method == HttpMethod.Get
            ? TestHttp.Text("""{"ok":false,"error":"권한이 없습니다"}""", HttpStatusCode.Forbidden)
            : TestHttp.Text("<html>bad gateway</html>", HttpStatusCode.BadGateway)), new MockSessionService());

        Assert.Equal("권한이 없습니다", (await Assert.ThrowsAsync<InvalidOperationException>(() => op.GetFilesAsync("free"))).Message);
        // With no readable reason, the message falls back to a generic text that carries the
        // status code.
        Assert.Equal("요청 실패 (HTTP 502)", (await Assert.ThrowsAsync<InvalidOperationException>(() => op.RegenerateManifestAsync("free"))).Message);
        Assert.Empty(await op.GetMyServersAsync());
    }
}

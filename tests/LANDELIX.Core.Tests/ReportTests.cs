/*
 * Tests HttpReportService, whose reports are sent without the caller awaiting them, so the tests
 * poll the fake's request list. A launch report carries success, the configured launcher version,
 * the server id and the install id from user settings. An error report keeps the full message but
 * cuts the detail to 8000 characters. Turning ReportError off drops error reports but not launch
 * reports.
 */
using System.Text.Json;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

public class ReportTests
{
    private static (HttpReportService Reports, TestHttp Http, JsonUserSettingService Settings) Service(TempLauncher temp)
    {
        var http = new TestHttp(_ => TestHttp.Text("{}"));
        var settings = new JsonUserSettingService(temp.Path);
        var reports = new HttpReportService(http, Options.Create(new BackendConfig { Endpoint = "http://backend.test/" }),
            Options.Create(new LauncherConfig { LauncherVersion = "2026092001" }), settings);
        return (reports, http, settings);
    }

    private static async Task<(HttpRequestMessage Request, JsonElement Body)> NextPost(TestHttp http, int count)
    {
        // Polls up to 100 times at 50 ms, about 5 seconds, for the count-th request to arrive.
        for (var i = 0; i < 100 && http.Requests.Count < count; i++) await Task.Delay(50);
        var (request, body) = http.Requests.ElementAt(count - 1);
        return (request, JsonDocument.Parse(body!).RootElement);
    }

    [Fact]
    public async Task Launch_IsPostedWithVersionAndInstallId()
    {
        using var temp = new TempLauncher();
        var (reports, http, settings) = Service(temp);

        reports.ReportLaunch("free", true);

        var (request, body) = await NextPost(http, 1);
        Assert.Equal("http://backend.test/api/report/launch", request.RequestUri!.ToString());
        Assert.True(body.GetProperty("success").GetBoolean());
        Assert.Equal("2026092001", body.GetProperty("version").GetString());
        Assert.Equal("free", body.GetProperty("serverId").GetString());
        Assert.Equal(settings.Value.InstallId, body.GetProperty("installId").GetString());
    }

    [Fact]
    public async Task Error_IsCutAt8000_AndNotSentWhenTurnedOff()
    {
        using var temp = new TempLauncher();
        var (reports, http, settings) = Service(temp);

        reports.ReportError("free", new InvalidOperationException(new string('x', 9000)));
        var (request, body) = await NextPost(http, 1);
        Assert.Equal("/api/report/error", request.RequestUri!.AbsolutePath);
        Assert.Equal(9000, body.GetProperty("message").GetString()!.Length);
        // The 9000-character message makes the detail exceed the limit, and it is cut to exactly
        // 8000.
        Assert.Equal(8000, body.GetProperty("detail").GetString()!.Length);

        // This mutates the very settings object the service holds, and the result shows the flag
        // is read per report.
        settings.Value.ReportError = false;
        reports.ReportError("free", new InvalidOperationException("quiet"));
        reports.ReportLaunch("free", false);
        var (last, _) = await NextPost(http, 2);
        Assert.Equal("/api/report/launch", last.RequestUri!.AbsolutePath);
        // The pause gives a wrongly sent error report time to arrive, so the count of 2 proves it
        // was dropped.
        await Task.Delay(200);
        Assert.Equal(2, http.Requests.Count);
    }
}

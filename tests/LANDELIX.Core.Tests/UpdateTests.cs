/*
 * Checks UpdateService against a canned backend. CheckAsync must offer an update only for a newer
 * server version that comes with a download link. DownloadAsync must write the exact bytes while
 * reporting non-decreasing progress that ends at 1.
 */
using System.Net;
using LANDELIX.Core.Configs;
using LANDELIX.Core.Services;
using Microsoft.Extensions.Options;

namespace LANDELIX.Core.Tests;

public class UpdateTests
{
    private static UpdateService Service(TestHttp http, string current = "2026092001")
        => new(http, Options.Create(new BackendConfig { Endpoint = "http://backend.test/" }), Options.Create(new LauncherConfig { LauncherVersion = current }));

    private static Task<UpdateInfo?> Check(string json, HttpStatusCode status = HttpStatusCode.OK, string current = "2026092001")
        => Service(new TestHttp(_ => TestHttp.Text(json, status)), current).CheckAsync();

    [Fact]
    public async Task Check_OffersOnlyANewerVersion_ComparingEightDigitsAsTen()
    {
        // An eight-digit version counts as ten digits ending in 00: 20260921 becomes 2026092100,
        // above the current 2026092001, so it is offered, while 20260920 becomes 2026092000 and is
        // not.
        var info = await Check("""{"version":"20260921","url":"http://backend.test/setup.exe","notes":"n","mandatory":true}""");
        Assert.Equal(new UpdateInfo("20260921", "http://backend.test/setup.exe", "n", true), info);

        Assert.Null(await Check("""{"version":"20260920","url":"http://backend.test/setup.exe"}"""));
        Assert.Null(await Check("""{"version":"2026092001","url":"http://backend.test/setup.exe"}"""));
        // With current 20260713, the same padding makes 2026071300 equal, not newer.
        Assert.Null(await Check("""{"version":"2026071300","url":"http://backend.test/setup.exe"}""", current: "20260713"));
        // The link is also accepted under exe; with no link, or a 500 reply, the result is null.
        Assert.NotNull(await Check("""{"version":"2026092002","exe":"http://backend.test/setup.exe"}"""));
        Assert.Null(await Check("""{"version":"2026092002"}"""));
        Assert.Null(await Check("""{"version":"2026092002","url":"x"}""", HttpStatusCode.InternalServerError));
    }

    [Fact]
    public async Task Download_WritesFile_AndReportsProgressUpToOne()
    {
        using var temp = new TempLauncher();
        var body = new byte[200_000];
        Random.Shared.NextBytes(body);
        var http = new TestHttp(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        var reports = new List<double>();
        var dest = Path.Combine(temp.Root, "update", "setup.exe");

        await Service(http).DownloadAsync("http://backend.test/setup.exe", dest, new SyncProgress(reports));

        Assert.Equal(body, File.ReadAllBytes(dest));
        Assert.Equal(1, reports[^1]);
        Assert.True(reports.Count > 2);
        // Sorting leaves the list unchanged only if no report decreased.
        Assert.Equal(reports.Order(), reports);
    }

    /// <summary>
    /// Records synchronously, unlike Progress&lt;T&gt;, so every report is in the list when
    /// DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}

/*
 * Sends launch and error reports to the backend in the background. Each public method builds a
 * small payload tagged with the launcher version and the install id, and Post fires it without
 * waiting, so callers never block or see a failure.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using LANDELIX.Core.Configs;
using LANDELIX.Core.UserSettings;

namespace LANDELIX.Core.Services;

public sealed class HttpReportService : IReportService
{
    private readonly IHttpClientFactory _factory;
    private readonly IUserSettingService _settings;
    private readonly string _baseUrl;
    private readonly string _version;

    public HttpReportService(IHttpClientFactory factory, IOptions<BackendConfig> backend, IOptions<LauncherConfig> launcher, IUserSettingService settings)
    {
        _factory = factory;
        _settings = settings;
        _baseUrl = backend.Value.Endpoint.TrimEnd('/');
        _version = launcher.Value.LauncherVersion;
    }

    public void ReportLaunch(string serverId, bool success)
        => Post("launch", new { success, version = _version, serverId, installId = _settings.Value.InstallId });

    public void ReportError(string serverId, Exception ex)
    {
        // Error reports honour the user's opt-out setting; launch reports are sent regardless.
        if (!_settings.Value.ReportError) return;
        var detail = ex.ToString();
        // The exception text is capped at 8000 characters, e.g. a 12000-character trace keeps only
        // its first 8000.
        if (detail.Length > 8000) detail = detail[..8000];
        Post("error", new { version = _version, serverId, installId = _settings.Value.InstallId, message = ex.Message, detail });
    }

    private void Post(string kind, object payload)
    {
        // The task is discarded and has no cancellation token. The response status is never
        // inspected, and any exception is swallowed inside the task.
        _ = Task.Run(async () =>
        {
            try
            {
                var http = _factory.CreateClient("report");
                http.Timeout = TimeSpan.FromSeconds(10);
                await http.PostAsJsonAsync(_baseUrl + "/api/report/" + kind, payload);
            }
            catch
            {
                // 보고 실패는 조용히 버린다.
            }
        });
    }
}

/*
 * Checks for a nullable UpdateInfo and downloads a URL to a file path.
 */
namespace LANDELIX.Core.Services;

public interface IUpdateService
{
    Task<UpdateInfo?> CheckAsync(CancellationToken ct = default);
    Task DownloadAsync(string url, string destPath, IProgress<double>? progress, CancellationToken ct = default);
}

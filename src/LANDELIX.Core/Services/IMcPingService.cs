/*
 * Pings a server by hostPort string; SRV lookup is off by default.
 */
using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

public interface IMcPingService
{
    Task<ServerStatus?> PingAsync(string hostPort, bool enableSrv = false, CancellationToken ct = default);
}

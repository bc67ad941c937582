using System.Diagnostics;
using System.Text.Json;

namespace LANDELIX.Core.Game;

/// <summary>
/// 게임 JVM에 넘기는 인증 복구 환경 변수 계약.
/// 게임 측 계약(코드 수정 금지)과 값이 일치해야 한다.
/// </summary>
public static class AuthenticationRecovery
{
    public const string NonceVariable = "PRILEVIA_AUTH_RECOVERY_NONCE";

    public static string RequestPath(string gameDirectory, string nonce)
        => Path.Combine(gameDirectory, ".prilevia-auth-recovery", nonce + ".json");

    /// <summary>
    /// A fresh nonce is made on every call, so each launch attempt gets its own request file under
    /// RequestPath.
    /// </summary>
    public static void Prepare(Process process, int retry)
    {
        process.StartInfo.Environment[NonceVariable] = Guid.NewGuid().ToString("N");
        // The retry count passes through unchanged, so the game side can tell a first launch from
        // a recovery relaunch.
        process.StartInfo.Environment["PRILEVIA_AUTH_RECOVERY_ATTEMPT"] = retry.ToString();
        process.StartInfo.Environment["PRILEVIA_LAUNCHER_PID"] = Environment.ProcessId.ToString();
    }

    /// <summary>
    /// Reads and deletes the game's request file for this nonce. True only when the request names
    /// this launch's process and was made no later than <paramref name="now"/>.
    /// </summary>
    public static bool Consume(string gameDirectory, string nonce, int pid, DateTimeOffset now)
    {
        var file = RequestPath(gameDirectory, nonce);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("pid", out var p) && p.TryGetInt32(out var requestPid) && requestPid == pid
                && root.TryGetProperty("createdAt", out var c) && c.TryGetDateTimeOffset(out var createdAt) && createdAt <= now;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }
}

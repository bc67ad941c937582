using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LANDELIX.Core.Services;

namespace LANDELIX.Core.Game;

/// <summary>
/// 게임 인스턴스별 실행 추적 + 중지. 메모리(런처가 직접 띄운 것과 PID 파일로 재부착한 것)에 더해 런처 DataDirectory 아래
/// <c>running/&lt;instanceId&gt;.json</c> 파일로 PID 를 영속 기록한다. 그래서 다른 인스턴스를 클릭하거나 재실행해
/// 런처 메모리의 Process 핸들이 바껴도 "실행 중" 표시와 중지 기능이 유지된다(재시작 직후 포함).
/// </summary>
public sealed class GameSessionTracker : IGameSessionTracker
{
    private readonly ILauncherPath _path;
    private readonly ILogger<GameSessionTracker> _logger;

    /// <summary>
    /// Keys compare case-insensitively, so "A" and "a" name the same instance, which matches a
    /// case-insensitive file system for the PID file name.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _live =
        new(StringComparer.OrdinalIgnoreCase);

    // 인스턴스별 창 추적 상태 — 게임 창이 한 번이라도 떴는지, 그 창이 사라진 시각(로딩 lingering 판정용).
    private readonly ConcurrentDictionary<string, WindowState> _windows =
        new(StringComparer.OrdinalIgnoreCase);

    public GameSessionTracker(ILauncherPath path, ILogger<GameSessionTracker> logger)
    {
        _path = path;
        _logger = logger;
    }

    public event EventHandler<string>? Changed;

    public void Track(string instanceId, Process process)
    {
        // A later Track for the same ID replaces the handle and resets window state, so the older
        // process is no longer watched through this map.
        _live[instanceId] = process;
        _windows[instanceId] = new WindowState();
        WritePidFile(instanceId, process);
        try
        {
            process.EnableRaisingEvents = true;
            // The Exited handler captures this exact process, so OnExited can tell a stale exit
            // from the one currently tracked.
            process.Exited += (_, _) => OnExited(instanceId, process);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "process exit hook failed ({Id})", instanceId); }

        // 이미 종료된 프로세스가 넘어왔으면 즉시 정리
        try { if (process.HasExited) OnExited(instanceId, process); } catch { }

        // Raised after the PID file write, so listeners that call IsRunning already find the
        // record on disk.
        Changed?.Invoke(this, instanceId);
    }

    public bool IsRunning(string instanceId) => GetLiveProcess(instanceId) is not null;

    private static readonly TimeSpan LingerAfterWindowClosed = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LingerWithoutWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Two clocks apply. Once a window has been seen and then lost, 30 seconds counts as lingering.
    /// If no window has ever appeared, 5 minutes from process start counts.
    /// </summary>
    public bool IsLingering(string instanceId)
    {
        Process? process = GetLiveProcess(instanceId);
        if (process is null) return false;
        // GetLiveProcess ran NoteWindow just before this, so the state reflects the current
        // window.
        WindowState state = _windows.GetOrAdd(instanceId, _ => new WindowState());
        if (state.GoneSinceUtc is { } goneSince)
            return DateTime.UtcNow - goneSince >= LingerAfterWindowClosed;
        if (state.Seen) return false;
        // StartTime can throw for processes owned by another user or that have just exited, and
        // that is treated as not lingering.
        try { return DateTime.UtcNow - process.StartTime.ToUniversalTime() >= LingerWithoutWindow; }
        catch { return false; }
    }

    public bool TryStop(string instanceId)
    {
        Process? process = GetLiveProcess(instanceId);
        // With no live process, the stale record is cleared and the stop counts as done.
        if (process is null) { Cleanup(instanceId); return true; }

        bool stopped;
        try
        {
            _logger.LogInformation("Stopping game process {Pid} ({Id})", process.Id, instanceId);
            // The whole tree is killed, and then we wait up to 10 seconds. HasExited is read
            // afterwards because Kill can throw on a process that is already exiting.
            process.Kill(entireProcessTree: true);   // Java + 자식 프로세스까지
            process.WaitForExit(10000);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "game process kill failed ({Id})", instanceId); }

        // If the state can't be read, the process is assumed gone, so a broken handle can't keep
        // the instance shown as running.
        try { stopped = process.HasExited; } catch { stopped = true; }
        if (stopped)
        {
            _live.TryRemove(instanceId, out _);
            Cleanup(instanceId);
        }
        // Raised even when the stop failed, so the UI can refresh either way.
        Changed?.Invoke(this, instanceId);
        return stopped;
    }

    /// <summary>메모리 핸들이 살아 있으면 반환, 아니면 PID 파일로 프로세스 재부착 시도.</summary>
    private Process? GetLiveProcess(string instanceId)
    {
        if (string.IsNullOrEmpty(instanceId)) return null;

        if (_live.TryGetValue(instanceId, out Process? cached))
        {
            try
            {
                if (!cached.HasExited)
                {
                    NoteWindow(instanceId, cached);
                    return cached;
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "process state check failed ({Id})", instanceId); }
            // Reached when the cached process has exited or its state can't be read. The entry and
            // files are dropped before falling back to the PID file.
            _live.TryRemove(instanceId, out _);
            Cleanup(instanceId);
        }

        return FindByPidFile(instanceId);
    }

    /// <summary>게임 창(메인 윈도우)이 이 프로세스에 생겼는지·사라졌는지 기록한다.</summary>
    private void NoteWindow(string instanceId, Process process)
    {
        WindowState state = _windows.GetOrAdd(instanceId, _ => new WindowState());
        try
        {
            // Without Refresh, MainWindowHandle keeps its first cached value and window close
            // would never be detected.
            process.Refresh();   // 캐시된 MainWindowHandle 이 stale일 수 있어 재조회
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                if (!state.Seen)
                {
                    state.Seen = true;
                    // Written only on the first sighting, so the file isn't rewritten on every
                    // poll.
                    WritePidFile(instanceId, process, windowSeen: true);   // 창이 생겼다는 사실을 영속화(재부착 판정용)
                }
                state.GoneSinceUtc = null;
            }
            else if (state.Seen)
            {
                // 창을 지나간 뒤 사라짐 → 로딩 단계(reload에서 창을 죽였다 다시 띄우는 구간)로 본다
                state.GoneSinceUtc ??= DateTime.UtcNow;
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "window state check failed ({Id})", instanceId); }
    }

    private void OnExited(string instanceId, Process process)
    {
        // Once the map holds another handle, this is the exit of a replaced process, and its
        // successor's entry, PID file and window state stay.
        if (_live.TryGetValue(instanceId, out Process? cur) && !ReferenceEquals(cur, process))
            return;
        _live.TryRemove(new KeyValuePair<string, Process>(instanceId, process));
        Cleanup(instanceId);
        Changed?.Invoke(this, instanceId);
    }

    private void Cleanup(string instanceId)
    {
        DeletePidFile(instanceId);
        _windows.TryRemove(instanceId, out _);
    }

    // ---- PID 파일 영속화 ----
    private string GetPidFile(string instanceId) =>
        Path.Combine(_path.GetDataDirectory(), "running", instanceId + ".json");

    private void WritePidFile(string instanceId, Process process, bool windowSeen = false)
    {
        try
        {
            string file = GetPidFile(instanceId);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Start time and name are stored so that a later attach can reject a reused PID that
            // now belongs to another program.
            var rec = new PidRecord(process.Id, SafeName(process), process.StartTime.ToUniversalTime().Ticks, windowSeen);
            File.WriteAllText(file, JsonSerializer.Serialize(rec));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "pid file write failed ({Id})", instanceId); }
    }

    private void DeletePidFile(string instanceId)
    {
        try
        {
            string file = GetPidFile(instanceId);
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "pid file delete failed ({Id})", instanceId); }
    }

    private Process? FindByPidFile(string instanceId)
    {
        string file = GetPidFile(instanceId);
        PidRecord? rec;
        try
        {
            if (!File.Exists(file)) return null;
            rec = JsonSerializer.Deserialize<PidRecord>(File.ReadAllText(file));
            // An unreadable record or a non-positive PID counts as not running, and the file is
            // deleted.
            if (rec is null || rec.Pid <= 0) { Cleanup(instanceId); return null; }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "pid file read failed ({Id})", instanceId); Cleanup(instanceId); return null; }

        Process? found = null;
        try
        {
            found = Process.GetProcessById(rec.Pid);
            // Start time must match to the tick. Only together with the name check does this
            // confirm it is the original process.
            bool sameStart = found.StartTime.ToUniversalTime().Ticks == rec.StartedAtUtcTicks;
            bool sameName = string.Equals(SafeName(found), rec.Name, StringComparison.OrdinalIgnoreCase);
            if (!found.HasExited && sameStart && sameName)
            {
                // Seen is restored from the file, so lingering after a restart uses the 30-second
                // rule instead of the 5-minute rule.
                WindowState state = _windows.GetOrAdd(instanceId, _ => new WindowState { Seen = rec.WindowSeen });
                if (rec.WindowSeen) state.Seen = true;
                NoteWindow(instanceId, found);
                // Cached so later polls reuse this handle instead of opening a new one each time.
                return _live.GetOrAdd(instanceId, found);
            }
        }
        catch (ArgumentException) { /* 프로세스 없음 */ }
        catch (Exception ex) { _logger.LogDebug(ex, "pid lookup failed ({Id})", instanceId); }

        // Dispose runs only on mismatch or failure. A match is cached in _live and returned.
        found?.Dispose();
        Cleanup(instanceId);
        return null;
    }

    private static string SafeName(Process process)
    {
        // Returns "" when the name can't be read, and that will not match a stored non-empty name.
        try { return process.ProcessName; }
        catch { return ""; }
    }

    private sealed record PidRecord(int Pid, string Name, long StartedAtUtcTicks, bool WindowSeen = false);

    private sealed class WindowState
    {
        public bool Seen;
        public DateTime? GoneSinceUtc;
    }
}

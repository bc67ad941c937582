namespace LANDELIX.Core.Game;

/// <summary>게임 인스턴스(instanceId)별 실행/중지 추적. UI 가 이 서비스만 보고 상태를 맞춘다.</summary>
public interface IGameSessionTracker
{
    /// <summary>
    /// True when a handle in memory or a matching PID file shows a live process.
    /// </summary>
    bool IsRunning(string instanceId);

    /// <summary>
    /// 실행은 살아 있지만 게임 창이 보이지 않는 "로딩" 구간이 길어졌는지.
    /// 창이 사라진 뒤 일정 시간이 지났거나, 창이 한 번도 뜨지 않은 채 오래 지난 경우를 말한다.
    /// </summary>
    bool IsLingering(string instanceId);

    /// <summary>실행 중인 프로세스를 강제 종료(+트리). 종료되었으면 true.</summary>
    bool TryStop(string instanceId);

    /// <summary>
    /// Also writes the PID file, and clears at once if the process has already exited.
    /// </summary>
    void Track(string instanceId, System.Diagnostics.Process process);

    /// <summary>실행 상태가 바뀌면(시작/종료/중지) 인스턴스 ID 로 통지.</summary>
    event EventHandler<string>? Changed;
}

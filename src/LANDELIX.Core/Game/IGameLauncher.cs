using LANDELIX.Core.Models;
using LANDELIX.Core.UserSettings;

namespace LANDELIX.Core.Game;

/// <summary>실행할 서버 인스턴스(프로필) 하나를 받아 마인크래프트를 띄운다.</summary>
public interface IGameLauncher
{
    /// <summary>
    /// 선택한 서버 인스턴스(프로필)의 게임을 실행한다.
    /// 성공 시 띄운 Process 를 반환한다.
    /// </summary>
    /// <param name="instanceId">이 인스턴스 ID — 설치·런타임을 인스턴스별 폴더(games/&lt;id&gt;)로 격리하고 동시 실행에 쓴다.</param>
    Task<System.Diagnostics.Process> LaunchAsync(
        string instanceId,
        ServerDetail detail,
        UserSetting setting,
        IProgress<string> status,
        IProgress<double> percent,
        CancellationToken ct = default,
        int authenticationRetry = 0);
}

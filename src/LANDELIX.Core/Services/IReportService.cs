namespace LANDELIX.Core.Services;

/// <summary>
/// 런처(클라이언트)가 백엔드로 보내는 보고. 호출부는 serverId·성공여부·오류만 넘긴다.
/// </summary>
public interface IReportService
{
    /// <summary>게임 시작 결과(성공/실패)를 백엔드에 보고한다.</summary>
    void ReportLaunch(string serverId, bool success);

    /// <summary>실행 오류를 오류 로그에 보고한다.</summary>
    void ReportError(string serverId, Exception ex);
}

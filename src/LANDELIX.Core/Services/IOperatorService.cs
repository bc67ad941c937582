using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

/// <summary>
/// 운영자 모드. 로그인한 유저가 본인 계정으로 운영하는 서버를 관리한다.
/// </summary>
public interface IOperatorService
{
    /// <summary>이 계정이 운영하는 서버 목록('my-servers').</summary>
    Task<IReadOnlyList<OpServerRef>> GetMyServersAsync(CancellationToken ct = default);

    /// <summary>서버의 파일 목록.</summary>
    Task<IReadOnlyList<OpFileEntry>> GetFilesAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// Overwrites the remote file, which is the path for returning locally edited files.
    /// </summary>
    Task UploadFileAsync(string serverId, string remotePath, string localFile, CancellationToken ct = default);
    Task DeleteFileAsync(string serverId, string remotePath, CancellationToken ct = default);

    /// <summary>파일을 로컬 경로로 다운로드한다(편집은 클라가 로컬에서 한 뒤 UploadFileAsync 로 되돌림).</summary>
    Task DownloadFileAsync(string serverId, string remotePath, string localFile, CancellationToken ct = default);

    /// <summary>files.json 을 현재 파일 상태로 재생성. 재생성된 항목 수(서버가 알려줄 때만, 아니면 -1).</summary>
    Task<int> RegenerateManifestAsync(string serverId, CancellationToken ct = default);

    /// <summary>'모드 일괄 갱신' — mods/*.jar 를 최신으로. (갱신 수, 검사한 수).</summary>
    Task<(int Updated, int Total)> UpdateModsAsync(string serverId, CancellationToken ct = default);

    /// <summary>Modrinth 모드 검색(모드 이름 입력 자동완성).</summary>
    Task<IReadOnlyList<ModSearchResult>> SearchModsAsync(string serverId, string query, CancellationToken ct = default);

    /// <summary>Modrinth에서 slug 로 모드를 찾아 mods/에 내려받는다.</summary>
    Task AddModAsync(string serverId, string slug, CancellationToken ct = default);

    /// <summary>서버의 화이트리스트 항목.</summary>
    Task<IReadOnlyList<WhitelistEntry>> GetWhitelistAsync(string serverId, CancellationToken ct = default);

    /// <summary>닉 또는 UUID 로 화이트리스트에 추가하고 추가된 항목을 돌려준다.</summary>
    Task<WhitelistEntry> AddWhitelistAsync(string serverId, string nickOrUuid, CancellationToken ct = default);

    /// <summary>
    /// Removes by UUID only, while adding accepts a nickname too.
    /// </summary>
    Task RemoveWhitelistAsync(string serverId, string uuid, CancellationToken ct = default);

    /// <summary>이 서버의 유지보수 토글. 메시지는 선택.</summary>
    Task SetMaintenanceAsync(string serverId, bool enabled, string message, CancellationToken ct = default);
}

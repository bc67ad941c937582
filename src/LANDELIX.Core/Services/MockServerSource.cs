/*
 * Implements IServerSource with fixed in-memory data, so the launcher's screens can run without a
 * backend. Lookups by id search the static Servers array and fall back to its first entry when
 * nothing matches. Every call returns an already completed task and ignores its cancellation
 * token.
 */
using LANDELIX.Core.Models;

namespace LANDELIX.Core.Services;

/// <summary>
/// 가짜 서버 데이터.
/// </summary>
public sealed class MockServerSource : IServerSource
{
    /// <summary>
    /// Shared by all instances. The list getter hands out this same array, so every caller sees one
    /// set of objects.
    /// </summary>
    private static readonly ServerSummary[] Servers =
    [
        new() { Id = "free", DisplayName = "프리서버", GameServerIp = "mc.example:39600", Order = 0 },
        new() { Id = "dungeon", DisplayName = "던전 RPG", GameServerIp = "mc.hypixel.net", Order = 1 },
        new() { Id = "create", DisplayName = "크리에이티브", GameServerIp = "mc.example:37300", Order = 2 },
        new() { Id = "sky", DisplayName = "스카이블록", GameServerIp = "127.0.0.1:39999", Order = 3 },
        new() { Id = "farm", DisplayName = "파밍 서버", GameServerIp = "mc.example:39600", Order = 4 },
        new() { Id = "event", DisplayName = "치지직 이벤트", GameServerIp = "mc.hypixel.net", Order = 5 }
    ];

    /// <summary>
    /// A new GlobalConfig is built on every call.
    /// </summary>
    public Task<GlobalConfig> GetConfigAsync(CancellationToken ct = default)
        => Task.FromResult(new GlobalConfig
        {
            DonationUrl = "https://toon.at/donate/example",
            LauncherVersion = "20260713"
        });

    public Task<IReadOnlyList<ServerSummary>> GetServersAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ServerSummary>>(Servers);

    public Task<ServerDetail> GetServerDetailAsync(
        string id, string? userId, CancellationToken ct = default)
    {
        // An unknown id, including null, resolves to the first server instead of failing.
        var server = Array.Find(Servers, x => x.Id == id) ?? Servers[0];
        // userId is not consulted. Every server reports Allowed and the same fixed launcher
        // settings; only the name, display name and address come from the summary.
        var detail = new ServerDetail
        {
            Allowed = true,
            Launcher = new LauncherInfo
            {
                Name = server.Id,
                DisplayName = server.DisplayName,
                Discord = "https://discord.gg/example",
                BroadcastUrl = "https://ch.sooplive.co.kr/kestrelfin",
                GameServerIp = server.GameServerIp,
                StartVersion = "1.21.1",
                Excludes = ["options.txt", "saves/**", "screenshots/**"],
                AlwaysUpdates = ["mods/**", "resourcepacks/**"]
            },
            Files = new ManifestInfo
            {
                LastUpdate = "2026-07-12T21:00:00+09:00",
                HashAlgorithm = "sha1"
            }
        };
        return Task.FromResult(detail);
    }

    public Task<ServerStatus> GetStatusAsync(string id, CancellationToken ct = default)
    {
        // 서버 목록에 저장된 더미 상태를 반환합니다.
        var server = Array.Find(Servers, x => x.Id == id) ?? Servers[0];
        // Online, Players and MaxPlayers are copied from the summary, whose initializers above do
        // not set them, so the result carries ServerSummary's defaults.
        return Task.FromResult(new ServerStatus
        {
            Online = server.Online,
            Players = server.Players,
            MaxPlayers = server.MaxPlayers
        });
    }

    /// <summary>
    /// Mock 공지사항 (Markdown 형식).
    /// </summary>
    public Task<string?> GetNoticeAsync(string id, CancellationToken ct = default)
        => Task.FromResult<string?>(
            "### 🌲 프리서버에 오신 걸 환영합니다\n\n" +
            "누구나 자유롭게 즐기는 생존/건축 서버입니다. " +
            "첫 접속 시 스폰 지역의 안내판을 꼭 확인해 주세요.\n\n" +
            "- 이번 주 이벤트: **주말 밤 9시 보스레이드**\n" +
            "- 디스코드에서 화이트리스트 신청 후 이용 가능\n" +
            "- 버전: 1.21.1 · 모드팩 자동 동기화 적용\n\n" +
            "_공지 업데이트: 2026-07-12 · 관리자 Kestrelfin_");
}

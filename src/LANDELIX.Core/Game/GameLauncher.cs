/*
 * Launches one game instance and returns its started process. LaunchAsync runs the steps in a
 * fixed order: it claims the instance, syncs the server's file manifest into the game directory,
 * optionally rewrites servers.dat, forces resource packs into options.txt, resolves the version id
 * (installing a mod loader when the server names one), then builds, prepares and starts the
 * process and hands it to the session tracker. The _launching dictionary is shared by concurrent
 * calls and keeps a second launch of the same instance out. A marker file per instance under the
 * data directory persists between launches so an installed loader is not reinstalled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;
using CmlLib.Core.Installers;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ProcessBuilder;
using FishSyncClient;
using FishSyncClient.Files;
using FishSyncClient.FileComparers;
using FishSyncClient.Progress;
using FishSyncClient.Syncer;
using Microsoft.Extensions.Logging;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;

namespace LANDELIX.Core.Game;

public sealed class GameLauncher : IGameLauncher
{
    // 로더 사용 시 서버 excludes 에 무엇이 있든 동기화 대상에서 뺀다. Fabric 등은 jar 외에 이 경로에 파일을 쓴다.
    private static readonly string[] LoaderPaths = ["versions", "libraries", "assets", ".fabric"];

    private readonly ILauncherPath _path;
    private readonly ISessionService _session;
    private readonly IHttpClientFactory _factory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IGameSessionTracker _sessions;
    private readonly ILogger<GameLauncher> _logger;
    // Instances whose launch is between the running check and process tracking.
    private readonly ConcurrentDictionary<string, byte> _launching = new(StringComparer.OrdinalIgnoreCase);

    public GameLauncher(
        ILauncherPath path,
        ISessionService session,
        IHttpClientFactory factory,
        ILoggerFactory loggerFactory,
        IGameSessionTracker sessions)
    {
        _path = path;
        _session = session;
        _factory = factory;
        _loggerFactory = loggerFactory;
        _sessions = sessions;
        _logger = loggerFactory.CreateLogger<GameLauncher>();
    }

    /// <summary>
    /// Throws InvalidOperationException when the instance is running or already launching, when no
    /// session is signed in, or when the server detail lacks launcher info or a StartVersion.
    /// authenticationRetry reaches the game only as an environment variable set by
    /// AuthenticationRecovery.Prepare.
    /// </summary>
    public async Task<Process> LaunchAsync(
        string instanceId,
        ServerDetail detail,
        UserSetting setting,
        IProgress<string> status,
        IProgress<double> percent,
        CancellationToken ct = default,
        int authenticationRetry = 0)
    {
        // Only one running process per instance is allowed; this is checked before any file is
        // touched, and a launch still in progress for the instance counts as running.
        if (_sessions.IsRunning(instanceId) || !_launching.TryAdd(instanceId, 0))
        {
            // Throwing before the claim is created leaves the dictionary untouched: either TryAdd
            // was skipped because the instance is running, or it failed because another call owns
            // the entry and will remove it itself.
            throw new InvalidOperationException("게임이 이미 실행 중입니다.\n게임을 종료한 뒤 다시 시도해주세요.");
        }
        // From here every exit, including exceptions, removes the claim; on success the process is
        // already tracked, so IsRunning covers the instance once the claim is gone.
        using var claim = new LaunchClaim(_launching, instanceId);

        var session = _session.Session ?? throw new InvalidOperationException("로그인이 필요합니다.");
        var info = detail.Launcher ?? throw new InvalidOperationException("서버 정보를 불러오지 못했습니다.");
        if (string.IsNullOrEmpty(info.StartVersion))
        {
            throw new InvalidOperationException("서버 실행 버전이 지정되지 않았습니다.");
        }

        var gameDir = _path.GetGameDirectory(instanceId);
        var nativeDirectory = System.IO.Path.Combine(_path.GetDataDirectory(), "native");
        var systemDirectory = MinecraftPath.GetOSDefaultPath();
        // Game files sit under the instance's own directory, while runtime, assets and log configs
        // point into the OS default Minecraft directory, so every instance shares them.
        var mcPath = new PrileviaMinecraftPath(gameDir, nativeDirectory, _loggerFactory.CreateLogger<PrileviaMinecraftPath>())
        {
            Runtime = System.IO.Path.Combine(systemDirectory, "runtime"),
            Assets = System.IO.Path.Combine(systemDirectory, "assets"),
            LogConfig = System.IO.Path.Combine(systemDirectory, "assets", "log_configs"),
        };
        mcPath.CreateDirs();

        // SyncAsync dereferences Files and Launcher with '!', which holds here because both were
        // checked just above.
        if (detail.Files != null)
        {
            status.Report("패치 설치 중…");
            await SyncAsync(gameDir, detail, percent, ct);
        }

        if (setting.PatchServerDat && !string.IsNullOrEmpty(info.GameServerIp))
        {
            // A blank display name falls back to the instance id as the server list entry name.
            var serverName = !string.IsNullOrWhiteSpace(info.DisplayName) ? info.DisplayName : instanceId;
            PatchServersDat(gameDir, serverName, info.GameServerIp);
        }

        ForceResourcePacks(gameDir, info.ForcedResourcePacks);

        status.Report("게임 실행 준비 중…");
        var launcher = new MinecraftLauncher(MinecraftLauncherParameters.CreateDefault(mcPath));
        var option = BuildLaunchOption(session, info, setting);
        // Install progress is turned into a percentage of tasks, e.g. 30 of 120 tasks gives 25; a
        // zero total is skipped so no NaN or infinity is reported.
        var fileProgress = new CbProgress<InstallerProgressChangedEventArgs>(e =>
        {
            if (e.TotalTasks > 0)
            {
                percent.Report(e.ProgressedTasks / (double)e.TotalTasks * 100);
            }
        });
        var version = await ResolveVersionAsync(launcher, mcPath, instanceId, info, status, ct);

        // CmlLib 5.x: InstallAndBuildProcessAsync(version, launchOption, fileProgress, byteProgress, cancellationToken)
        var process = await launcher.InstallAndBuildProcessAsync(version, option, fileProgress, null, ct);

        status.Report("게임 실행 중…");
        // Environment variables are read when the process starts, so Prepare must come before
        // Start; each launch gets a fresh nonce.
        AuthenticationRecovery.Prepare(process, authenticationRetry);
        process.Start();
        _sessions.Track(instanceId, process);
        _logger.LogInformation("Launched instance {Id} version {Version}", instanceId, info.StartVersion);
        return process;
    }

    /// <summary>
    /// 로더 플레이버 해석.
    /// 로더 또는 McVersion 미지정이면 지정된 StartVersion, vanilla 이면 McVersion.
    /// Fabric / Forge / NeoForge 이면 로더를 (내려)받아 설치하고 그 버전 id 로 실행한다.
    /// 한 번 설치한 게 loaders/{instance}.txt 에 기록되고, 그게 일치하면 재설치하지 않는다.
    /// </summary>
    private async Task<string> ResolveVersionAsync(
        MinecraftLauncher launcher,
        MinecraftPath mcPath,
        string instanceId,
        LauncherInfo info,
        IProgress<string> status,
        CancellationToken ct)
    {
        // Normalizes the loader name, e.g. " Fabric " becomes "fabric", so the comparisons below
        // are case-insensitive.
        var flavor = (info.Loader ?? "").Trim().ToLowerInvariant();
        var mcVersion = info.McVersion;
        if (string.IsNullOrEmpty(flavor) || string.IsNullOrEmpty(mcVersion))
        {
            // LaunchAsync has already rejected an empty StartVersion, so for its calls this
            // returns StartVersion.
            return info.StartVersion ?? mcVersion ?? throw new InvalidOperationException("실행 버전이 지정되지 않았습니다.");
        }

        if (flavor == "vanilla")
        {
            return mcVersion;
        }

        // The marker holds "flavor|mcVersion|installedId"; it is reused only when it splits into
        // exactly three parts, the first two match this launch, and the installed version's JSON
        // still exists.
        var markerFile = System.IO.Path.Combine(_path.GetDataDirectory(), "loaders", instanceId + ".txt");
        var key = flavor + "|" + mcVersion;
        try
        {
            if (File.Exists(markerFile))
            {
                var parts = File.ReadAllText(markerFile).Split('|');
                if (parts.Length == 3 && parts[0] + "|" + parts[1] == key && File.Exists(mcPath.GetVersionJsonPath(parts[2])))
                {
                    _logger.LogInformation("Loader already installed: {Version} (skip installer)", parts[2]);
                    return parts[2];
                }
            }
        }
        catch (Exception ex)
        {
            // An unreadable marker is only logged, and the loader is installed again below.
            _logger.LogWarning(ex, "loader marker read failed");
        }

        string installed;
        switch (flavor)
        {
            case "fabric":
                status.Report("Fabric 로더 설치 중…");
                installed = await new FabricInstaller(_factory.CreateClient("loader")).Install(mcVersion, mcPath);
                break;
            case "neoforge":
                status.Report("NeoForge 설치 중…");
                installed = await new NeoForgeInstaller(launcher).Install(mcVersion);
                break;
            case "forge":
                status.Report("Forge 설치 중…");
                installed = await new ForgeInstaller(launcher).Install(mcVersion);
                break;
            default:
                // An unrecognized loader name runs the plain Minecraft version and writes no
                // marker.
                return mcVersion;
        }

        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(markerFile)!);
            File.WriteAllText(markerFile, key + "|" + installed);
        }
        catch (Exception ex)
        {
            // A failed write is only logged; the next launch then runs the installer again.
            _logger.LogWarning(ex, "loader marker write failed");
        }

        return installed;
    }

    private async Task SyncAsync(string gameDir, ServerDetail detail, IProgress<double> percent, CancellationToken ct)
    {
        var info = detail.Launcher!;
        var manifest = detail.Files!;
        var http = _factory.CreateClient("sync");

        var pathOptions = new PathOptions();
        // One algorithm, sha1 when the manifest names none, applies to every file's hash.
        var alg = string.IsNullOrEmpty(manifest.HashAlgorithm) ? "sha1" : manifest.HashAlgorithm;
        // Entries with an empty path or URL are dropped; a malformed URL makes the Uri constructor
        // throw, which propagates out of LaunchAsync.
        var files = manifest.Files
            .Where(f => !string.IsNullOrEmpty(f.Path) && !string.IsNullOrEmpty(f.Url))
            .Select(f => (SyncFile)new ReadableHttpSyncFile(RootedPath.FromSubPath(f.Path, pathOptions), http)
            {
                Metadata = new SyncFileMetadata
                {
                    Size = f.Size,
                    Checksum = string.IsNullOrEmpty(f.Hash) ? null : new SyncFileChecksum(alg, f.Hash!),
                },
                Uploaded = DateTimeOffset.MinValue,
                Location = new Uri(f.Url),
            })
            .ToList();

        // Collects byte progress reported by files synced in parallel so the loop below can read
        // one combined ratio.
        var agg = new ConcurrentByteProgressAggregator();
        var options = new SyncerOptions
        {
            Excludes = BuildExcludes(info, info.Excludes),
            CancellationToken = ct,
            ByteProgress = new CbProgress<SyncFileByteProgress>(e => agg.Report(e.Progress)),
        };
        var comparer = new LocalFileComparerFactory().CreateFullComparer();
        var syncer = new LocalSyncer(gameDir, pathOptions, new ParallelSyncFilePairSyncer());
        // The sync task is kept unawaited so progress can be polled while it runs.
        var task = syncer.CompareAndSyncFiles(files, comparer, options);

        while (!task.IsCompleted)
        {
            // Polls every 200 ms; cancelling ct makes this delay throw, which ends the loop.
            await Task.Delay(200, ct);
            var aggregated = agg.AggregateProgress();
            if (aggregated.TotalBytes > 0)
            {
                percent.Report(aggregated.GetRatio() * 100);
            }
        }

        var result = await task;
        // Files the comparison marked as deleted are removed only after the whole sync has
        // finished.
        syncer.DeleteLocalFiles(result.DeletedFiles);
    }

    private static string[] BuildExcludes(LauncherInfo info, IEnumerable<string> serverExcludes)
    {
        var flavor = (info.Loader ?? "").Trim().ToLowerInvariant();
        if (flavor.Length == 0 || flavor == "vanilla")
        {
            return serverExcludes.ToArray();
        }

        var internalPaths = LoaderPaths.Select(p => p + "/**");
        return serverExcludes.Concat(internalPaths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// servers.dat 를 이 서버 한 개 항목으로 새로 써 둔다.
    /// </summary>
    private void PatchServersDat(string gameDir, string serverName, string serverIp)
    {
        // Replaces the whole file with a single entry; any failure is logged and the launch
        // continues.
        try
        {
            var doc = new Cyotek.Data.Nbt.NbtDocument();
            var servers = new Cyotek.Data.Nbt.TagList("servers");
            var entry = new Cyotek.Data.Nbt.TagCompound();
            entry.Value.Add("ip", serverIp);
            entry.Value.Add("name", serverName);
            entry.Value.Add("acceptTextures", true);
            servers.Value.Add(entry);
            doc.DocumentRoot.Value.Add(servers);

            var dest = System.IO.Path.Combine(gameDir, "servers.dat");
            Directory.CreateDirectory(gameDir);
            using var s = File.Create(dest);
            doc.Save(s);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "servers.dat patch failed");
        }
    }

    /// <summary>
    /// 빠른 접속이 켜져 있으면 서버 주소를 host 와 port 로 나눠 준다. port 가 없으면 25565.
    /// </summary>
    private static MLaunchOption BuildLaunchOption(MSession session, LauncherInfo info, UserSetting setting)
    {
        var option = new MLaunchOption
        {
            Session = session,
            MaximumRamMb = setting.Xmx,
            MinimumRamMb = setting.Xms,
            ScreenWidth = setting.ScreenWidth,
            ScreenHeight = setting.ScreenHeight,
            FullScreen = setting.Fullscreen,
        };
        // Quick connect is set only when the setting is on and a server address exists;
        // SplitServer supplies the port.
        if (setting.UseQuickMultiplay && !string.IsNullOrEmpty(info.GameServerIp))
        {
            var (host, port) = SplitServer(info.GameServerIp);
            option.ServerIp = host;
            option.ServerPort = port;
        }

        if (!string.IsNullOrWhiteSpace(setting.JVMArguments))
        {
            // The whole JVM argument string is parsed as one command line.
            option.JvmArgumentOverrides = [MArgument.FromCommandLine(setting.JVMArguments)];
        }

        return option;
    }

    /// <summary>
    /// options.txt 의 resourcePacks 에 서버가 강제하는 팩을 넣는다.
    /// </summary>
    private void ForceResourcePacks(string gameDir, IReadOnlyList<string>? forced)
    {
        // Null or empty input leaves options.txt untouched, so launches without forced packs never
        // create the file.
        if (forced == null || forced.Count == 0)
        {
            return;
        }

        // Trims, drops blanks, maps to options.txt form and dedupes case-insensitively, e.g. "
        // packs\My.zip" becomes "file/packs/My.zip".
        var entries = forced
            .Select(pack => (pack ?? "").Trim())
            .Where(pack => pack.Length > 0)
            .Select(ToPackEntry)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (entries.Count == 0)
        {
            return;
        }

        var optionsFile = System.IO.Path.Combine(gameDir, "options.txt");
        try
        {
            // A missing options.txt starts as an empty line list and is created on write.
            var lines = File.Exists(optionsFile) ? new List<string>(File.ReadAllLines(optionsFile)) : [];

            // 키가 없으면 기본값 vanilla 로 시작한다.
            var list = ReadOptionList(lines, "resourcePacks");
            // Only an absent key starts from "vanilla"; a malformed value comes back as an empty
            // list and stays empty.
            if (list == null)
            {
                list = ["vanilla"];
            }

            // 우리 팩을 맨 뒤로.
            list.RemoveAll(entry => entries.Contains(entry, StringComparer.OrdinalIgnoreCase));
            // Removing then appending moves the forced packs to the end in their given order, e.g.
            // ["vanilla","file/a.zip","file/b.zip"] with a.zip forced becomes
            // ["vanilla","file/b.zip","file/a.zip"].
            list.AddRange(entries);
            WriteOptionList(lines, "resourcePacks", list);

            // incompatibleResourcePacks 에서도 빼 둔다.
            var incompatible = ReadOptionList(lines, "incompatibleResourcePacks");
            // That line is rewritten only when something was actually removed from it.
            if (incompatible != null && incompatible.RemoveAll(entry => entries.Contains(entry, StringComparer.OrdinalIgnoreCase)) > 0)
            {
                WriteOptionList(lines, "incompatibleResourcePacks", incompatible);
            }

            // ReadAllLines drops the original line endings, so the file is always written back
            // with "\n" and a trailing newline.
            File.WriteAllText(optionsFile, string.Join("\n", lines) + "\n");
            _logger.LogInformation("Forced resource packs: {Packs}", string.Join(", ", entries));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "resource pack force failed");
        }
    }

    /// <summary>
    /// options.txt 에는 "file/&lt;이름&gt;" 형태로 들어간다.
    /// 이미 file/ 이 붙었거나 ':' 가 들어 있으면 그대로 둔다.
    /// </summary>
    private static string ToPackEntry(string name)
    {
        name = name.Replace('\\', '/').TrimStart('/');
        // Leading slashes are stripped first, e.g. "/file/x.zip" stays "file/x.zip" and "x.zip"
        // becomes "file/x.zip".
        return name.StartsWith("file/", StringComparison.OrdinalIgnoreCase) || name.Contains(':') ? name : "file/" + name;
    }

    private static List<string>? ReadOptionList(List<string> lines, string key)
    {
        var prefix = key + ":";
        // Matching is case-sensitive on "key:", so "resourcePacks:" never matches the
        // "incompatibleResourcePacks:" line; only the first match is read.
        var index = lines.FindIndex(line => line.StartsWith(prefix, StringComparison.Ordinal));
        if (index < 0)
        {
            return null;
        }

        var value = lines[index][prefix.Length..].Trim();
        try
        {
            // A JSON null or unparsable value yields an empty list, so callers can tell only an
            // absent key, which returns null, apart.
            return JsonSerializer.Deserialize<List<string>>(value) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static readonly JsonSerializerOptions OptionListJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Replaces the first "key:" line, matched the same way ReadOptionList matches, or appends one
    /// when none exists.
    /// </summary>
    private static void WriteOptionList(List<string> lines, string key, List<string> values)
    {
        var line = key + ":" + JsonSerializer.Serialize(values, OptionListJson);
        var index = lines.FindIndex(l => l.StartsWith(key + ":", StringComparison.Ordinal));
        if (index < 0)
        {
            lines.Add(line);
            return;
        }

        lines[index] = line;
    }

    private static (string Host, int Port) SplitServer(string input)
    {
        var parts = input.Split(':');
        // "host:25570" gives port 25570, while "host", "host:abc" and "a:b:c" all fall back to
        // 25565 with the text before the first colon as host.
        return parts.Length == 2 && int.TryParse(parts[1], out var port) ? (parts[0], port) : (parts[0], 25565);
    }

    /// <summary>CmlLib.Core 5.x는 IProgress&lt;T&gt; 를 받는다. 알림을 받은 스레드에서 그대로 콜백을 부른다.</summary>
    private sealed class CbProgress<T>(Action<T> cb) : IProgress<T>
    {
        public void Report(T value) => cb(value);
    }

    /// <summary>Releases an instance's launch claim when the launch returns or throws.</summary>
    private sealed class LaunchClaim(ConcurrentDictionary<string, byte> launching, string instanceId) : IDisposable
    {
        public void Dispose() => launching.TryRemove(instanceId, out _);
    }
}

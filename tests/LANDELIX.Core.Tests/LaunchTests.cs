using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LANDELIX.Core.Game;
using LANDELIX.Core.Models;
using LANDELIX.Core.Services;
using LANDELIX.Core.UserSettings;
using Microsoft.Extensions.Logging.Abstractions;

namespace LANDELIX.Core.Tests;

public sealed class LaunchTests : IDisposable
{
    /// <summary>
    /// Minimal version file whose placeholders the launcher fills in. The tests assert the
    /// substituted values for username, uuid, version name and game directory.
    /// </summary>
    private const string VersionJson = """
        {"id":"1.0","mainClass":"Game","arguments":{"jvm":["-cp","${classpath}"],
         "game":["--username","${auth_player_name}","--uuid","${auth_uuid}","--version","${version_name}","--gameDir","${game_directory}"]}}
        """;

    /// <summary>The game's process is a script standing where JAVA_HOME points: it runs until stopped.</summary>
    private static readonly string FakeJavaHome = CreateFakeJava();

    private readonly TempLauncher _temp = new();
    /// <summary>
    /// Maps a URL's absolute path to the body to serve. Remote() fills it, and any path not added
    /// gets 404.
    /// </summary>
    private readonly Dictionary<string, string> _remote = new();
    private readonly TestHttp _http;
    private readonly GameSessionTracker _tracker;
    private readonly MockSessionService _session = new();
    private readonly GameLauncher _launcher;

    public LaunchTests()
    {
        Environment.SetEnvironmentVariable("JAVA_HOME", FakeJavaHome);
        _http = new TestHttp(request => _remote.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
            ? TestHttp.Text(body)
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        // Tracker and launcher share _temp.Path, so the tracker's pid files land in the data
        // directory the tests inspect.
        _tracker = new GameSessionTracker(_temp.Path, NullLogger<GameSessionTracker>.Instance);
        _launcher = new GameLauncher(_temp.Path, _session, _http, NullLoggerFactory.Instance, _tracker);
    }

    public void Dispose()
    {
        // Stopping first keeps the sleeping script from outliving the test and keeps the tracker
        // from holding a pid file inside a directory being deleted.
        _tracker.TryStop("free");
        _temp.Dispose();
    }

    private static string CreateFakeJava()
    {
        var home = Directory.CreateTempSubdirectory("landelix-java-").FullName;
        var java = Path.Combine(home, "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(java)!);
        File.WriteAllText(java, "#!/bin/sh\nexec sleep 60\n");
        // The owner execute bit is what lets Process.Start run the script directly.
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return home;
    }

    /// <summary>
    /// Passing "" gives the game directory with a trailing separator, which the argument assertion
    /// trims off.
    /// </summary>
    private string GameFile(string subPath) => Path.Combine(_temp.Path.GetGameDirectory("free"), subPath);

    private void WriteGameFile(string subPath, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GameFile(subPath))!);
        File.WriteAllText(GameFile(subPath), content);
    }

    private ManifestFile Remote(string subPath, string content)
    {
        // The key is the path after the host, which is what the HTTP fake looks up.
        _remote["/files/free/" + subPath] = content;
        return new ManifestFile
        {
            Path = subPath,
            Url = "http://backend.test/files/free/" + subPath,
            Hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(content))),
            Size = Encoding.UTF8.GetByteCount(content),
        };
    }

    /// <summary>
    /// options.txt and everything under saves/ are excluded from sync, and packs/x.zip is a forced
    /// resource pack. With no files given, the manifest is left null, so those tests rely on
    /// InstallVersion.
    /// </summary>
    private static ServerDetail Detail(params ManifestFile[] files) => new()
    {
        Allowed = true,
        Launcher = new LauncherInfo
        {
            Name = "free",
            DisplayName = "프리서버",
            GameServerIp = "play.example:25570",
            StartVersion = "1.0",
            Excludes = ["options.txt", "saves/**"],
            ForcedResourcePacks = ["packs/x.zip"],
        },
        Files = files.Length == 0 ? null! : new ManifestInfo { HashAlgorithm = "sha1", Files = [.. files] },
    };

    private Task<Process> LaunchAsync(ServerDetail detail, UserSetting? setting = null)
        => _launcher.LaunchAsync("free", detail, setting ?? new UserSetting { Xmx = 2048, Xms = 1024, ScreenWidth = 800, ScreenHeight = 600 },
            new Progress<string>(), new Progress<double>());

    /// <summary>
    /// Puts the version json and jar on disk, so launches with an empty manifest still find version
    /// 1.0.
    /// </summary>
    private void InstallVersion(string id = "1.0")
    {
        WriteGameFile($"versions/{id}/{id}.json", VersionJson);
        WriteGameFile($"versions/{id}/{id}.jar", "jar");
    }

    [Fact]
    public async Task Launch_SyncsPatchesAndStartsTrackedGame()
    {
        // Signing in first matters, because without a session LaunchAsync throws, as the refusal
        // test shows.
        await _session.AuthenticateInteractivelyAsync();
        // Local state before sync: the json is identical to the remote copy, a.jar is stale, and
        // stray.jar is not in the manifest. The saves and options.txt files are covered by
        // excludes.
        WriteGameFile("versions/1.0/1.0.json", VersionJson);
        WriteGameFile("mods/a.jar", "old");
        WriteGameFile("mods/stray.jar", "stray");
        WriteGameFile("saves/w/level.dat", "world");
        WriteGameFile("options.txt", "lang:ko_kr\nresourcePacks:[\"vanilla\",\"file/packs/x.zip\",\"file/other.zip\"]");
        var detail = Detail(Remote("versions/1.0/1.0.json", VersionJson), Remote("versions/1.0/1.0.jar", "jar"), Remote("mods/a.jar", "new"));

        var process = await LaunchAsync(detail);

        // Two requests: the json matches by hash and is skipped, the jar is missing and a.jar
        // differs, so only those two are downloaded.
        Assert.Equal(2, _http.Requests.Count);
        Assert.Equal("new", File.ReadAllText(GameFile("mods/a.jar")));
        Assert.Equal("jar", File.ReadAllText(GameFile("versions/1.0/1.0.jar")));
        Assert.False(File.Exists(GameFile("mods/stray.jar")));
        Assert.True(File.Exists(GameFile("saves/w/level.dat")));

        var nbt = File.ReadAllBytes(GameFile("servers.dat"));
        // servers.dat is compared slice by slice. Each string field is a tag byte, a two-byte name
        // length, the name, a two-byte value length and the value. So the ip field is 1+2+2+2+18 =
        // 25 bytes (18..43) and the name field is 1+2+4+2+12 = 21 bytes (43..64).
        Assert.Equal([10, 0, 0, 9, 0, 7, .. "servers"u8, 10, 0, 0, 0, 1], nbt[..18]);
        Assert.Equal([8, 0, 2, .. "ip"u8, 0, 18, .. "play.example:25570"u8], nbt[18..43]);
        Assert.Equal([8, 0, 4, .. "name"u8, 0, 12, .. "프리서버"u8], nbt[43..64]);
        Assert.Equal([1, 0, 14, .. "acceptTextures"u8, 1, 0, 0], nbt[64..]);

        // The forced pack is moved to the end of resourcePacks while the other entries keep their
        // order, and the file gains a trailing newline.
        Assert.Equal("lang:ko_kr\nresourcePacks:[\"vanilla\",\"file/other.zip\",\"file/packs/x.zip\"]\n", File.ReadAllText(GameFile("options.txt")));

        var args = process.StartInfo.ArgumentList;
        Assert.Equal(Path.Combine(FakeJavaHome, "bin", "java"), process.StartInfo.FileName);
        Assert.Equal(["-Xmx2048m", "-Xms1024m"], args.Take(2));
        // Placeholders are replaced by the session's username and uuid, the version id, and the
        // game directory without a trailing slash.
        Assert.Equal(["--username", "Kestrelfin", "--uuid", _session.Uuid!, "--version", "1.0", "--gameDir", GameFile("").TrimEnd('/')],
            args.SkipWhile(a => a != "--username").Take(8));
        // The last eight arguments are the window size, then the host and port split out of
        // GameServerIp.
        Assert.Equal(["--width", "800", "--height", "600", "--server", "play.example", "--port", "25570"], args.TakeLast(8));
        // The game process receives a 32-character recovery nonce and a recovery attempt counter
        // of "0" on a first launch.
        Assert.Equal(32, process.StartInfo.Environment[AuthenticationRecovery.NonceVariable]!.Length);
        Assert.Equal("0", process.StartInfo.Environment["PRILEVIA_AUTH_RECOVERY_ATTEMPT"]);
        Assert.True(_tracker.IsRunning("free"));
        // Tracking writes running/<id>.json under the data directory.
        Assert.True(File.Exists(Path.Combine(_temp.Path.GetDataDirectory(), "running", "free.json")));
    }

    [Fact]
    public async Task Launch_RefusesWithoutSessionOrStartVersion_OrWhileRunning()
    {
        InstallVersion();
        var detail = Detail();
        // The session check fails first. Only after sign-in does the empty start version produce
        // its own error.
        var noSession = await Assert.ThrowsAsync<InvalidOperationException>(() => LaunchAsync(detail));
        Assert.Equal("로그인이 필요합니다.", noSession.Message);

        await _session.AuthenticateInteractivelyAsync();
        detail.Launcher.StartVersion = "";
        var noVersion = await Assert.ThrowsAsync<InvalidOperationException>(() => LaunchAsync(detail));
        Assert.Equal("서버 실행 버전이 지정되지 않았습니다.", noVersion.Message);

        detail.Launcher.StartVersion = "1.0";
        await LaunchAsync(detail);
        // A tracked running game blocks a second launch. The message only starts with the expected
        // text, so it may carry more after it.
        var running = await Assert.ThrowsAsync<InvalidOperationException>(() => LaunchAsync(detail));
        Assert.StartsWith("게임이 이미 실행 중입니다.", running.Message);
    }

    [Fact]
    public async Task Launch_WithoutQuickMultiplay_LeavesServerOut()
    {
        await _session.AuthenticateInteractivelyAsync();
        InstallVersion();

        // The quoted JVM argument stays one argument with its quotes removed, so the string is
        // split shell-style, not on every space.
        var process = await LaunchAsync(Detail(), new UserSetting { UseQuickMultiplay = false, JVMArguments = "-Da=1 \"-Db=two words\"" });

        Assert.DoesNotContain("--server", process.StartInfo.ArgumentList);
        Assert.Contains("-Db=two words", process.StartInfo.ArgumentList);
    }

    [Fact]
    public async Task Launch_InstallsLoaderOnce_ThenReusesItsMarker()
    {
        await _session.AuthenticateInteractivelyAsync();
        InstallVersion();
        var detail = Detail();
        detail.Launcher.Loader = " Fabric ";
        detail.Launcher.McVersion = "1.0";

        var first = await LaunchAsync(detail);
        Assert.Contains("fabric-1.0", first.StartInfo.ArgumentList);
        var marker = Path.Combine(_temp.Path.GetDataDirectory(), "loaders", "free.txt");
        // The marker is loader|mcVersion|versionId, stored per server under data/loaders.
        Assert.Equal("fabric|1.0|fabric-1.0", File.ReadAllText(marker));
        // Stops the game so the second launch is not refused as already running.
        _tracker.TryStop("free");

        var loaderJson = GameFile("versions/fabric-1.0/fabric-1.0.json");
        // Overwrites the installed loader json. Seeing "Kept" as the main class on the next launch
        // shows the matching marker skipped a reinstall.
        File.WriteAllText(loaderJson, """{"id":"fabric-1.0","inheritsFrom":"1.0","mainClass":"Kept"}""");
        var second = await LaunchAsync(detail);
        Assert.Contains("Kept", second.StartInfo.ArgumentList);
    }
}

// Stand-in for CmlLib.Core's MinecraftLauncher (not served by any registry). It installs nothing
// from Mojang: it checks the version's files in the game folder, fetches a missing one only when
// the version JSON gives its URL, and builds the java process that starts the game.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core.Installers
{
    public class InstallerProgressChangedEventArgs(int totalTasks, int progressedTasks) : EventArgs
    {
        public int TotalTasks { get; } = totalTasks;
        public int ProgressedTasks { get; } = progressedTasks;
    }
}

namespace CmlLib.Core
{
    public class MinecraftLauncherParameters
    {
        public required MinecraftPath MinecraftPath { get; init; }
        public required HttpClient HttpClient { get; init; }

        public static MinecraftLauncherParameters CreateDefault(MinecraftPath path)
            => new() { MinecraftPath = path, HttpClient = new HttpClient() };
    }

    public class MinecraftLauncher(MinecraftLauncherParameters parameters)
    {
        public MinecraftPath MinecraftPath => parameters.MinecraftPath;

        /// <summary>Returns the game process, not started.</summary>
        public async Task<Process> InstallAndBuildProcessAsync(
            string versionName,
            MLaunchOption option,
            IProgress<InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<long>? byteProgress,
            CancellationToken cancellationToken = default)
        {
            var path = MinecraftPath;
            var version = LoadVersion(versionName);

            var files = new List<(string File, string? Url)>();
            foreach (var library in version.Libraries)
            {
                if (!RulesAllow(library?["rules"])) continue;
                var artifact = library?["downloads"]?["artifact"];
                var relative = (string?)artifact?["path"] ?? MavenPath((string?)library?["name"]);
                if (relative is null) continue;
                var url = (string?)artifact?["url"] ?? ((string?)library?["url"] is { } repository ? repository.TrimEnd('/') + "/" + relative : null);
                files.Add((Path.Combine(path.Libraries, relative), url));
            }
            var jar = path.GetVersionJarPath(version.JarId);
            files.Add((jar, version.ClientUrl));

            for (var i = 0; i < files.Count; i++)
            {
                var (file, url) = files[i];
                // Only whether the file exists is checked here. CmlLib also compares an existing
                // file's SHA-1 with the hash given in the version JSON, and downloads the file
                // again when they differ.
                if (!File.Exists(file))
                {
                    if (string.IsNullOrEmpty(url)) throw new FileNotFoundException("게임 파일이 없습니다: " + file, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    var bytes = await parameters.HttpClient.GetByteArrayAsync(url, cancellationToken);
                    await File.WriteAllBytesAsync(file, bytes, cancellationToken);
                    byteProgress?.Report(bytes.Length);
                }
                fileProgress?.Report(new InstallerProgressChangedEventArgs(files.Count, i + 1));
            }

            var classpath = string.Join(Path.PathSeparator, files.Select(f => f.File));
            var session = option.Session;
            var values = new Dictionary<string, string>
            {
                ["auth_player_name"] = session?.Username ?? "",
                ["auth_uuid"] = session?.UUID ?? "",
                ["auth_access_token"] = session?.AccessToken ?? "",
                ["version_name"] = versionName,
                ["game_directory"] = path.BasePath,
                ["assets_root"] = path.Assets,
                ["assets_index_name"] = version.AssetIndex ?? "",
                ["natives_directory"] = path.GetNativePath(versionName),
                ["library_directory"] = path.Libraries,
                ["classpath"] = classpath,
                ["classpath_separator"] = Path.PathSeparator.ToString(),
                ["launcher_name"] = "PRILEVIA",
                ["launcher_version"] = "1",
            };
            string Fill(string arg) => Regex.Replace(arg, @"\$\{([^}]*)\}", m => values.GetValueOrDefault(m.Groups[1].Value, ""));

            var args = new List<string>();
            if (option.MaximumRamMb > 0) args.Add($"-Xmx{option.MaximumRamMb}m");
            if (option.MinimumRamMb > 0) args.Add($"-Xms{option.MinimumRamMb}m");
            // In this stub nothing is extracted into this natives folder. CmlLib unpacks the
            // native libraries of versions that ship them as separate jars into this folder before
            // launch.
            args.Add("-Djava.library.path=" + path.GetNativePath(versionName));
            if (version.LogConfigId is { Length: > 0 } logConfig)
                args.Add("-Dlog4j.configurationFile=" + path.GetLogConfigFilePath(logConfig));
            var jvm = option.JvmArgumentOverrides?.SelectMany(a => a.Values).ToList()
                      ?? version.JvmArguments.Select(Fill).ToList();
            args.AddRange(jvm);
            if (!jvm.Any(a => a is "-cp" or "-classpath")) args.AddRange(["-cp", classpath]);
            args.Add(version.MainClass ?? throw new InvalidDataException("mainClass가 없는 버전입니다: " + versionName));
            args.AddRange(version.GameArguments.Select(Fill));
            if (option.ScreenWidth > 0 && option.ScreenHeight > 0)
                args.AddRange(["--width", option.ScreenWidth.ToString(), "--height", option.ScreenHeight.ToString()]);
            if (option.FullScreen) args.Add("--fullscreen");
            if (!string.IsNullOrEmpty(option.ServerIp))
                args.AddRange(["--server", option.ServerIp, "--port", option.ServerPort.ToString()]);

            // FindJava only searches for a java it can use, and never installs one. CmlLib instead
            // installs the Java runtime that the version JSON asks for under the runtime folder.
            var start = new ProcessStartInfo(FindJava(path.Runtime))
            {
                WorkingDirectory = path.BasePath,
                UseShellExecute = false,
            };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            return new Process { StartInfo = start };
        }

        private sealed record VersionInfo(
            string JarId, string? MainClass, List<JsonNode?> Libraries, List<string> JvmArguments,
            List<string> GameArguments, string? AssetIndex, string? LogConfigId, string? ClientUrl);

        /// <summary>Reads versions/&lt;id&gt;/&lt;id&gt;.json, merged over the version it inherits from.</summary>
        private VersionInfo LoadVersion(string id)
        {
            var file = MinecraftPath.GetVersionJsonPath(id);
            if (!File.Exists(file)) throw new InvalidOperationException("설치되지 않은 버전입니다: " + id);
            var json = JsonNode.Parse(File.ReadAllText(file))!;
            var parent = (string?)json["inheritsFrom"] is { Length: > 0 } parentId ? LoadVersion(parentId) : null;

            var libraries = (json["libraries"] as JsonArray)?.ToList() ?? [];
            if (parent is not null) libraries.AddRange(parent.Libraries);
            var arguments = json["arguments"];
            List<string>? game = null, jvm = null;
            if (arguments is not null)
            {
                game = PlainStrings(arguments["game"]);
                jvm = PlainStrings(arguments["jvm"]);
            }
            else if ((string?)json["minecraftArguments"] is { } legacy)
            {
                game = legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            return new VersionInfo(
                parent?.JarId ?? id,
                (string?)json["mainClass"] ?? parent?.MainClass,
                libraries,
                jvm ?? parent?.JvmArguments ?? [],
                game ?? parent?.GameArguments ?? [],
                (string?)json["assetIndex"]?["id"] ?? (string?)json["assets"] ?? parent?.AssetIndex,
                (string?)json["logging"]?["client"]?["file"]?["id"] ?? parent?.LogConfigId,
                parent?.ClientUrl ?? (string?)json["downloads"]?["client"]?["url"]);
        }

        /// <summary>
        /// Every argument that carries rules is an object rather than a plain value, so it is
        /// dropped here whatever its rules say. CmlLib evaluates each argument's rules against the
        /// OS and launch options, and keeps the ones that apply.
        /// </summary>
        private static List<string> PlainStrings(JsonNode? node)
            => (node as JsonArray)?.Where(n => n is JsonValue).Select(n => (string)n!).ToList() ?? [];

        private static string CurrentOs => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

        /// <summary>The last rule that applies to this OS decides; a library with no rules is always used.</summary>
        private static bool RulesAllow(JsonNode? rules)
        {
            if (rules is not JsonArray list || list.Count == 0) return true;
            var allowed = false;
            foreach (var rule in list)
            {
                var os = (string?)rule?["os"]?["name"];
                if (os is null || os == CurrentOs) allowed = (string?)rule?["action"] == "allow";
            }
            return allowed;
        }

        /// <summary>"group:artifact:version[:classifier]" → group/path/artifact/version/artifact-version[-classifier].jar</summary>
        private static string? MavenPath(string? name)
        {
            var parts = name?.Split(':');
            if (parts is null || parts.Length < 3) return null;
            var file = parts[1] + "-" + parts[2] + (parts.Length > 3 ? "-" + parts[3] : "") + ".jar";
            return Path.Combine([.. parts[0].Split('.'), parts[1], parts[2], file]);
        }

        /// <summary>
        /// If the runtime folder has no bin/java, JAVA_HOME is tried next. If neither has one, the
        /// bare executable name is returned and left for the OS to find on PATH.
        /// </summary>
        private static string FindJava(string runtime)
        {
            var exe = OperatingSystem.IsWindows() ? "javaw.exe" : "java";
            if (Directory.Exists(runtime))
            {
                var found = Directory.EnumerateFiles(runtime, exe, SearchOption.AllDirectories)
                    .FirstOrDefault(f => Path.GetFileName(Path.GetDirectoryName(f)) == "bin");
                if (found is not null) return found;
            }
            var home = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(home) && File.Exists(Path.Combine(home, "bin", exe))) return Path.Combine(home, "bin", exe);
            return exe;
        }
    }
}

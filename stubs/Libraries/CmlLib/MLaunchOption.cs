// Stand-in for CmlLib.Core.ProcessBuilder's launch options (not served by any registry).
using System.Text;
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public class MLaunchOption
{
    public MSession? Session { get; set; }
    public int MaximumRamMb { get; set; }
    public int MinimumRamMb { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public bool FullScreen { get; set; }
    public string? ServerIp { get; set; }
    public int ServerPort { get; set; } = 25565;
    /// <summary>When set, these replace the version's own JVM arguments.</summary>
    public IEnumerable<MArgument>? JvmArgumentOverrides { get; set; }
}

public class MArgument
{
    public MArgument(IReadOnlyList<string> values) => Values = values;

    public IReadOnlyList<string> Values { get; }

    /// <summary>Splits on whitespace; a double-quoted part stays one argument, without its quotes.</summary>
    public static MArgument FromCommandLine(string commandLine)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in commandLine)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) values.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(ch); any = true; }
        }
        if (any) values.Add(current.ToString());
        return new MArgument(values);
    }
}

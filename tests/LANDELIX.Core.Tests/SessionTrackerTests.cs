/*
 * Checks GameSessionTracker with real sleep processes. Track writes running/<id>.json, and the
 * file is removed once the process exits. A new tracker over the same directory finds a live
 * process through that file. TryStop kills the process, raises Changed with the id and deletes the
 * file.
 */
using System.Diagnostics;
using LANDELIX.Core.Game;
using Microsoft.Extensions.Logging.Abstractions;

namespace LANDELIX.Core.Tests;

public class SessionTrackerTests
{
    private static GameSessionTracker Tracker(TempLauncher temp) => new(temp.Path, NullLogger<GameSessionTracker>.Instance);

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about 5 seconds.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
    }

    [Fact]
    public async Task Tracker_KeepsPidFile_FindsProcessAfterRestart_AndStopsIt()
    {
        using var temp = new TempLauncher();
        var pidFile = Path.Combine(temp.Path.GetDataDirectory(), "running", "free.json");
        var tracker = Tracker(temp);

        var shortLived = Process.Start("sleep", "0.3");
        tracker.Track("free", shortLived);
        Assert.True(File.Exists(pidFile));
        await WaitUntil(() => !File.Exists(pidFile));
        Assert.False(File.Exists(pidFile));
        Assert.False(tracker.IsRunning("free"));

        var game = Process.Start("sleep", "30");
        tracker.Track("free", game);
        // The new instance has nothing in memory, so finding the game depends on the pid file
        // alone.
        var restarted = Tracker(temp);
        Assert.True(restarted.IsRunning("free"));
        Assert.False(restarted.IsLingering("free"));

        var changed = new List<string>();
        restarted.Changed += (_, id) => changed.Add(id);
        Assert.True(restarted.TryStop("free"));
        Assert.True(game.HasExited);
        Assert.Equal(["free"], changed);
        Assert.False(File.Exists(pidFile));
        // The first tracker also reports not running once the process is gone and its file
        // deleted.
        Assert.False(tracker.IsRunning("free"));
    }
}

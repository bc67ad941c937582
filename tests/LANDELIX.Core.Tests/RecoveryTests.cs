/*
 * Checks AuthenticationRecovery.Consume, which reads a request file at RequestPath(root, nonce)
 * holding a pid and a creation time. It returns true only when the pid matches and the time is
 * earlier than the given now, and it deletes the file in every case. A missing file yields false.
 */
using LANDELIX.Core.Game;

namespace LANDELIX.Core.Tests;

public class RecoveryTests
{
    /// <summary>
    /// A fixed clock is passed to Consume, so the before/after comparison is deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    private static string Request(TempLauncher temp, int pid, DateTimeOffset createdAt)
    {
        var file = AuthenticationRecovery.RequestPath(temp.Root, "nonce");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The $$ raw string makes single braces literal JSON. The time uses the round-trip "O"
        // format.
        File.WriteAllText(file, $$"""{"pid":{{pid}},"createdAt":"{{createdAt:O}}"}""");
        return file;
    }

    [Fact]
    public void Consume_AcceptsOnlyThisLaunchsEarlierRequest_AndAlwaysDeletesIt()
    {
        using var temp = new TempLauncher();

        var file = Request(temp, 123, Now.AddSeconds(-1));
        Assert.True(AuthenticationRecovery.Consume(temp.Root, "nonce", 123, Now));
        Assert.False(File.Exists(file));

        Request(temp, 456, Now.AddSeconds(-1));
        Assert.False(AuthenticationRecovery.Consume(temp.Root, "nonce", 123, Now));
        Assert.False(File.Exists(file));

        Request(temp, 123, Now.AddSeconds(1));
        Assert.False(AuthenticationRecovery.Consume(temp.Root, "nonce", 123, Now));
        Assert.False(File.Exists(file));

        // The file was already deleted by the previous call, so this checks the missing-file case.
        Assert.False(AuthenticationRecovery.Consume(temp.Root, "nonce", 123, Now));
    }
}

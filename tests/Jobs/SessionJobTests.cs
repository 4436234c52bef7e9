/*
 * Tests game sessions from launch to end. The first test launches an installed game and checks the
 * session states and the arguments the launcher receives, including a session token. It also
 * checks that stop ends the session and records an exit, that a launch fails once the game folder
 * is deleted, and that a game whose launcher sleeps briefly ends its session by itself. The second
 * test runs legacy launches of a shell script and checks the token is appended unless the package
 * is in the blocklist flag.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class SessionJobTests
{
    [Fact]
    public async Task LaunchRunsTheLauncherWithATokenAndStopOrItsExitEndsTheSession()
    {
        await using var f = new AppFixture();
        f.Wpk("a1.wpk", "1.0");
        // The sleep option gives beta a launcher that exits after a short time, so its session is
        // expected to end with no stop command.
        f.Wpk("b1.wpk", "1.0", sleep: 1);
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", f.Version(1, "b1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        await f.Install("com.t.alpha");
        await f.Install("com.t.beta");

        await f.Do("launch com.t.alpha");
        await f.Next("com.t.alpha session: Starting");
        await f.Next("com.t.alpha session: Launching");
        await f.Next("com.t.alpha session: Launched");
        // Launch results and the last-launched stamp may print after the Launched state, so they
        // are polled instead of awaited in order.
        await AppFixture.Until(() => f.Printed.Contains("com.t.alpha: launch: Success"), "launch result");
        await AppFixture.Until(() => f.Printed.Any(line => line.StartsWith("com.t.alpha: installed last-launched ")),
            "last-launched stamped");
        string ran = Path.Combine(f.Games, "com.t.alpha", "ran.txt");
        await AppFixture.Until(() => File.Exists(ran), "launcher ran");
        // The launcher writes its arguments to ran.txt. The pattern requires the fullscreen and
        // version flags first, followed by a non-empty session token.
        Assert.Matches("^--fullscreen --v1.0 --g_session_token=.+", File.ReadAllText(ran));

        await f.Do("stop com.t.alpha");
        await f.Next("com.t.alpha session: gone");
        await AppFixture.Until(() => f.Printed.Contains("com.t.alpha: stop: True"), "stop result");
        await AppFixture.Until(() => f.DataFile("events.log").Contains("BssLaunchPcGameMaterialExit"), "exit recorded");

        // Without its files no session token is issued: the launch fails and the failure is recorded.
        Directory.Delete(Path.Combine(f.Games, "com.t.alpha"), true);
        await f.Do("launch com.t.alpha");
        await f.Next("com.t.alpha: launch: FailurePrepareLaunchRequestFailed");
        await AppFixture.Until(() => f.DataFile("events.log").Contains("\"BssLaunchPcGameFailure\""), "launch failure recorded");

        await f.Do("launch com.t.beta");
        await f.Next("com.t.beta session: Launched");
        await f.Next("com.t.beta session: gone");
    }

    [Fact]
    public async Task LegacyLaunchPassesATokenUnlessThePackageIsBlocklisted()
    {
        await using var f = new AppFixture();
        // The blocklist flag holds two comma-separated packages. com.t.blocked is one of them and
        // com.t.game is not.
        f.Flags("""{"pmiClientFeature":{"enablePmiLibrary":true},"dynastyGameSessionFeature":{"prepareLaunchRpcPackageBlocklist":"com.t.other,com.t.blocked"}}""");
        string exe = Path.Combine(f.Files, "legacy.sh");
        // The script echoes all its arguments into the file named by its first argument, so that
        // file records exactly what the legacy launch passed.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$1\"\n");
        // The service needs execute permission to run the script. SetUnixFileMode throws on
        // Windows, so this test needs a Unix-like system.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string given = Path.Combine(f.Files, "given.txt"), blocked = Path.Combine(f.Files, "blocked.txt");
        await f.StartAsync();
        await f.Do("library a@t.com");

        await f.Do($"legacy com.t.game {exe} {given} --x");
        await f.Next("com.t.game: legacy launch: Success");
        await AppFixture.Until(() => File.Exists(given), "legacy game ran");
        // The pattern allows any path before given.txt, then the passed --x, then a non-empty
        // token appended after the game's own arguments.
        Assert.Matches("^.*given.txt --x --g_session_token=.+", File.ReadAllText(given));

        await f.Do($"legacy com.t.blocked {exe} {blocked} --x");
        await f.Next("com.t.blocked: legacy launch: Success");
        await AppFixture.Until(() => File.Exists(blocked), "blocklisted game ran");
        // For the blocklisted package the same script must run, but with no token argument at all.
        Assert.DoesNotContain("--g_session_token", File.ReadAllText(blocked));
    }
}

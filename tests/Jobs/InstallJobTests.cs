/*
 * Runs two installs in one fixture. com.t.alpha is served normally and must pass through Pending,
 * Downloading, Installing and Finished Success. com.t.beta's package is marked missing, so its
 * install must end in an error dialog with the game removed. Besides the printed states, the test
 * checks the installed files and icons and the lines written to events.log and
 * waypoint_events.log.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class InstallJobTests
{
    [Fact]
    public async Task InstallDownloadsAndInstallsAndAnHttpErrorFailsIt()
    {
        await using var f = new AppFixture();
        f.Wpk("a1.wpk", "1.0");
        f.Wpk("b1.wpk", "1.0");
        // b1.wpk is built but then marked missing, so its download fails, which the test name
        // calls an HTTP error.
        f.Missing.Add("b1.wpk");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", f.Version(1, "b1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");

        await f.Do("install com.t.alpha");
        await f.Next("com.t.alpha: Pending, version 1.0 (1)");
        await f.Next("com.t.alpha: Downloading", "bytes");
        await f.Next("com.t.alpha: Installing");
        await f.Next("com.t.alpha: Finished Success, version 1.0 (1)");
        Assert.True(File.Exists(Path.Combine(f.Games, "com.t.alpha", "bin", "game.sh")));
        Assert.True(File.Exists(Path.Combine(f.Icons, "com.t.alpha.png")));
        Assert.True(File.Exists(Path.Combine(f.Icons, "com.t.alpha.ico")));
        // The log files may be written after the Finished line prints, so they are polled with
        // Until instead of read once.
        await AppFixture.Until(() => f.DataFile("events.log").Contains("GAME_INSTALL_SUCCESS"), "install metric");
        await AppFixture.Until(() => f.DataFile("waypoint_events.log").Contains("\"packageName\":\"com.t.alpha\""),
            "install waypoint event");

        await f.Do("install com.t.beta");
        await f.Next("dialog: the game could not be installed");
        await f.Next("com.t.beta: gone");
        Assert.False(Directory.Exists(Path.Combine(f.Games, "com.t.beta")));
        // The failed download and the cleanup that follows exited: neither counts as cancelled.
        await AppFixture.Until(() => f.DataFile("events.log").Split('\n').Any(line => line.Contains("COMMAND_SUCCEEDED")
            && line.Contains("PPM_COMMAND_TYPE_CLEANUP") && line.Contains("\"com.t.beta\"")), "cleanup after the failure");
        // This log is read only once. The Until above has already waited for the later cleanup
        // line, so the earlier failure line is expected to be there by then.
        Assert.Contains(f.DataFile("events.log").Split('\n'), line => line.Contains("COMMAND_FAILED") && line.Contains("com.t.beta"));
        Assert.DoesNotContain(f.DataFile("events.log").Split('\n'), line => line.Contains("COMMAND_CANCELLED") && line.Contains("com.t.beta"));
    }
}

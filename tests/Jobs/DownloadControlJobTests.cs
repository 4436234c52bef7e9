/*
 * Tests pausing, resuming and cancelling an install whose package is marked slow. Marking it slow
 * keeps each control command inside a download that is still running. A shared helper builds and
 * starts the fixture, begins installing com.t.alpha and returns once a progress line reports more
 * than zero bytes. Each test then sends its command and checks the printed state lines and the
 * files under the games folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

/// <summary>Pause, resume and cancel of a download that the server sends slowly.</summary>
public class DownloadControlJobTests
{
    /// <summary>
    /// Returns a started fixture with com.t.alpha mid-download. The caller owns it and must dispose
    /// it, as both tests do with await using.
    /// </summary>
    private static async Task<AppFixture> DownloadingAsync()
    {
        var f = new AppFixture();
        // The 640,000-byte payload and the slow marking together keep the download running long
        // enough for a pause or cancel to arrive before it finishes.
        f.Wpk("a1.wpk", "1.0", files: new() { ["data.bin"] = AppFixture.Bulk(640_000) });
        f.Slow.Add("a1.wpk");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        await f.Do("install com.t.alpha");
        // Waiting for a nonzero byte count means some data has arrived before the caller pauses or
        // cancels, so the progress kept by a pause is more than zero.
        await f.Next(line => line.StartsWith("com.t.alpha: Downloading") && AppFixture.Bytes(line) > 0, "progress");
        return f;
    }

    [Fact]
    public async Task PauseKeepsTheProgressAndResumeFinishesTheInstall()
    {
        await using var f = await DownloadingAsync();
        await f.Do("pause com.t.alpha");
        // The byte count on the Paused line is the progress that must survive: the partial file
        // may not be smaller and the resumed download may not report less.
        long kept = AppFixture.Bytes(await f.Next("com.t.alpha: Paused"));
        // This half-second wait gives a download that ignored the pause time to finish, which the
        // next assertion would then catch.
        await Task.Delay(500);
        Assert.DoesNotContain(f.Printed, line => line.StartsWith("com.t.alpha: Finished"));
        // Single() also fails the test unless there is exactly one partial file for the game.
        string part = Directory.GetFiles(Path.Combine(f.Games, "Downloads", "com.t.alpha"), "*.part").Single();
        Assert.True(new FileInfo(part).Length >= kept);

        await f.Do("resume com.t.alpha");
        string resumed = await f.Next(line => line.StartsWith("com.t.alpha: Downloading") && line.Contains("bytes"),
            "download resumed");
        // The line is passed as the failure message, so a resumed download that started below the
        // kept count shows its actual bytes.
        Assert.True(AppFixture.Bytes(resumed) >= kept, resumed);
        await f.Next("com.t.alpha: Finished Success, version 1.0 (1)");
        Assert.True(File.Exists(Path.Combine(f.Games, "com.t.alpha", "data.bin")));
    }

    [Fact]
    public async Task CancelStopsTheDownloadCleansItAndRemovesTheGame()
    {
        await using var f = await DownloadingAsync();
        await f.Do("cancel com.t.alpha");
        await f.Next("com.t.alpha: gone");
        // Cleanup counts as done either when the game's downloads folder is gone or when it is
        // left empty.
        await AppFixture.Until(() => !Directory.Exists(Path.Combine(f.Games, "Downloads", "com.t.alpha"))
            || !Directory.EnumerateFiles(Path.Combine(f.Games, "Downloads", "com.t.alpha")).Any(), "downloads cleaned");
        Assert.False(Directory.Exists(Path.Combine(f.Games, "com.t.alpha")));
        // The mark limits the check to lines printed by this state command, leaving out the
        // earlier progress lines that name the game.
        int mark = f.Printed.Count;
        await f.Do("state");
        Assert.DoesNotContain(f.Printed.Skip(mark), line => line.StartsWith("  com.t.alpha"));
    }
}

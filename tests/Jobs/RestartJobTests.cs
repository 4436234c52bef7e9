/*
 * Restarts the service with three games in different states: alpha installed, gamma paused
 * mid-download and beta still downloading. After the restart the library must be restored under
 * the same id. Beta must finish on its own, gamma must stay paused until resumed, and alpha must
 * still launch and stop.
 */
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class RestartJobTests
{
    [Fact]
    public async Task RestartRestoresTheLibraryResumesInterruptedInstallsAndKeepsPausedOnes()
    {
        await using var f = new AppFixture();
        f.Wpk("a1.wpk", "1.0");
        f.Wpk("b1.wpk", "1.0", files: new() { ["data.bin"] = AppFixture.Bulk(640_000) });
        f.Wpk("c1.wpk", "1.0", files: new() { ["data.bin"] = AppFixture.Bulk(640_000) });
        // Both large packages are slow, so neither finishes before the restart.
        f.Slow.Add("b1.wpk");
        f.Slow.Add("c1.wpk");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", f.Version(1, "b1.wpk")),
            f.Package("com.t.gamma", f.Version(1, "c1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        string id = (await f.Next("created for a@t.com")).Split(' ')[1];
        await f.Install("com.t.alpha");
        await f.Do("install com.t.gamma");
        await f.Next(line => line.StartsWith("com.t.gamma: Downloading") && AppFixture.Bytes(line) > 0, "gamma progress");
        await f.Do("pause com.t.gamma");
        await f.Next("com.t.gamma: Paused");
        // Beta is started after gamma is paused, so at restart time beta is the only running
        // download.
        await f.Do("install com.t.beta");
        await f.Next(line => line.StartsWith("com.t.beta: Downloading") && AppFixture.Bytes(line) > 0, "beta progress");

        // The restart comes while beta is mid-download, which is the interrupted install expected
        // to be resumed.
        await f.RestartAsync();
        await f.Next($"library {id} restored for a@t.com");
        await f.Next("com.t.beta: Finished Success");
        Assert.Contains(f.Printed, line => line.StartsWith("com.t.gamma: Paused"));
        // Together with the Paused check, this guards against the restart resuming gamma on its
        // own.
        Assert.DoesNotContain(f.Printed, line => line.StartsWith("com.t.gamma: Downloading 1"));
        await f.Do("launch com.t.alpha");
        await f.Next("com.t.alpha session: Launched");
        await f.Do("stop com.t.alpha");
        await f.Next("com.t.alpha session: gone");

        // Gamma finishes only after an explicit resume.
        await f.Do("resume com.t.gamma");
        await f.Next("com.t.gamma: Finished Success");
    }
}

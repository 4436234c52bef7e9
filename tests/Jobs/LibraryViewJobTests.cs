/*
 * Covers the library view in two tests. The first checks eviction of a game the catalog stops
 * granting, and that the other game is kept. The second checks what the state command lists: the
 * library, each game with its version or download progress, running sessions and per-device
 * entries.
 */
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class LibraryViewJobTests
{
    [Fact]
    public async Task EvictionRemovesAGameTheCatalogNoLongerEntitles()
    {
        await using var f = new AppFixture();
        // The one-second refresh, with proactive eviction on, lets the catalog change be picked up
        // within the test's waits.
        f.Flags("""{"pmiClientFeature":{"enablePmiLibrary":true},"appLibraryFeature":{"enablePmiProactiveEviction":true,"pmiLibraryRefreshTimeSeconds":1}}""");
        f.Wpk("a1.wpk", "1.0");
        f.Wpk("b1.wpk", "1.0");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", f.Version(1, "b1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        await f.Install("com.t.alpha");
        await f.Install("com.t.beta");

        // Beta is republished with false, which the test treats as no longer entitled. Alpha's
        // entry is unchanged and must stay installed.
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", false, f.Version(1, "b1.wpk")));
        await f.Next("com.t.beta: gone");
        // Waiting past a 1-second refresh gives a wrong eviction of alpha time to print before the
        // check.
        await Task.Delay(1500);
        // This overload compares whole lines for equality, so only a line equal to this string
        // fails it.
        Assert.DoesNotContain("com.t.alpha: gone", f.Printed);
    }

    [Fact]
    public async Task StateShowsLibraryGamesVersionsProgressSessionsAndDeviceState()
    {
        await using var f = new AppFixture();
        f.Wpk("a1.wpk", "1.0");
        f.Wpk("b1.wpk", "1.0", files: new() { ["data.bin"] = AppFixture.Bulk(640_000) });
        // Beta is large and slow, so it is still downloading when state is printed.
        f.Slow.Add("b1.wpk");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")), f.Package("com.t.beta", f.Version(1, "b1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        string id = (await f.Next("created for a@t.com")).Split(' ')[1];
        await f.Install("com.t.alpha");
        await f.Do("launch com.t.alpha");
        await f.Next("com.t.alpha session: Launched");
        await f.Do("install com.t.beta");
        await f.Next(line => line.StartsWith("com.t.beta: Downloading") && AppFixture.Bytes(line) > 0, "progress");

        // The test then awaits the listing in this order: library, alpha installed, beta progress,
        // alpha session, then the device entries.
        await f.Do("state");
        await f.Next($"library {id} (a@t.com): Active");
        await f.Next("  com.t.alpha: installed last-launched ", "version 1.0 (1)");
        await f.Next(line => line.StartsWith("  com.t.beta: Downloading ") && AppFixture.Bytes(line) > 0, "beta progress");
        await f.Next("com.t.alpha session: Launched");
        // The device entry for alpha is expected to name its launcher path ending in
        // com.t.alpha/bin/game.sh.
        await f.Next("device com.t.alpha: installed", "launcher ", "com.t.alpha/bin/game.sh");
        await f.Next("device com.t.beta: Downloading ");
        await f.Do("stop com.t.alpha");
        await f.Next("com.t.alpha session: gone");
    }
}

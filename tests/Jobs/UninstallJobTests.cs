/*
 * Checks that uninstalling a running game is refused with a dialog and leaves its files. Once the
 * session is stopped, the same command must remove the game folder and then both icon files.
 */
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class UninstallJobTests
{
    [Fact]
    public async Task UninstallIsRefusedWhileRunningThenRemovesFilesGameAndIcons()
    {
        await using var f = new AppFixture();
        f.Wpk("a1.wpk", "1.0");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        await f.Install("com.t.alpha");
        await f.Do("launch com.t.alpha");
        await f.Next("com.t.alpha session: Launched");

        await f.Do("uninstall com.t.alpha");
        await f.Next("dialog: com.t.alpha could not be uninstalled");
        // The launcher script still being present shows that the refused uninstall deleted
        // nothing.
        Assert.True(File.Exists(Path.Combine(f.Games, "com.t.alpha", "bin", "game.sh")));

        await f.Do("stop com.t.alpha");
        await f.Next("com.t.alpha session: gone");
        await f.Do("uninstall com.t.alpha");
        await f.Next("com.t.alpha: gone");
        Assert.False(Directory.Exists(Path.Combine(f.Games, "com.t.alpha")));
        // Icons are polled because they may be removed after the gone line prints.
        await AppFixture.Until(() => !File.Exists(Path.Combine(f.Icons, "com.t.alpha.png"))
            && !File.Exists(Path.Combine(f.Icons, "com.t.alpha.ico")), "icons deleted");
    }
}

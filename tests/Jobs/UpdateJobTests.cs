/*
 * This is an end-to-end check of the update command, run through AppFixture. The fixture serves
 * registered WPK files and a catalog, runs text commands, and records both the printed lines and
 * how many times each file was fetched. First the test installs version 1.0 and updates it to the
 * full 2.0 package with the delta flag off; a second update with nothing newer ends in a dialog.
 * It then turns the delta flags on, restarts, and updates by patch. Finally it gives a patch that
 * cannot be fetched and checks that the update falls back to the full package.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class UpdateJobTests
{
    [Fact]
    public async Task UpdateInstallsTheNewerVersionInFullOrByPatchFallingBackToFull()
    {
        await using var f = new AppFixture();
        // Hits and Missing later refer to files by these same names.
        f.Wpk("a1.wpk", "1.0");
        f.Wpk("a2.wpk", "2.0");
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk")));
        await f.StartAsync();
        await f.Do("library a@t.com");
        // Version 1.0 is installed before any update is tried, so every update below starts from
        // an installed game.
        await f.Install("com.t.alpha");

        // Delta flag off: the full WPK of the newer version.
        f.Catalog(f.Package("com.t.alpha", f.Version(1, "a1.wpk"), f.Version(2, "a2.wpk")));
        await f.Do("update com.t.alpha");
        await f.Next("com.t.alpha: Finished Success, version 2.0 (2)");
        // The update result is a separate printed line, so it is polled for with Until rather than
        // taken as the next state line.
        await AppFixture.Until(() => f.Printed.Contains("com.t.alpha: update: True"), "update result");
        Assert.Equal(1, f.Hits["a2.wpk"]);
        // The catalog is unchanged and 2.0 is already installed, so this update has nothing newer
        // to apply.
        await f.Do("update com.t.alpha");
        await f.Next("dialog: the game could not be updated");

        // Delta flag on: the patch; a patch that keeps failing (3 attempts on 404) falls back to full.
        f.Wpk("p3.wpk", "3.0", patch: true, files: new() { ["patch.txt"] = new byte[] { 3 } });
        f.Wpk("a3.wpk", "3.0");
        f.Wpk("p4.wpk", "4.0", patch: true);
        f.Wpk("a4.wpk", "4.0");
        // Every fetch of p4.wpk now fails. The flags below allow 3 attempts and list 404 under
        // field 4 as retriable, so the patch is tried three times before the full a4.wpk is
        // fetched.
        f.Missing.Add("p4.wpk");
        f.Flags("""
            {"pmiClientFeature":{"enablePmiLibrary":true,"enableDeltaPatchUpdate":true,"deltaPatchDownloadRetryCount":3,
             "patchDownloadRetriableErrors":{"errors":[{"errorFieldNumber":4,"subErrorCodes":[404]}]}}}
            """);
        // The flags are written before the restart, so the restarted app starts with them.
        await f.RestartAsync();
        f.Catalog(f.Package("com.t.alpha", f.Version(2, "a2.wpk"), f.Version(3, "a3.wpk", f.Patch(2, "p3.wpk"))));
        await f.Do("update com.t.alpha");
        await f.Next("com.t.alpha: Finished Success, version 3.0 (3)");
        // patch.txt exists only inside p3.wpk, so finding it shows the patch was applied and not
        // the full a3.wpk.
        Assert.True(File.Exists(Path.Combine(f.Games, "com.t.alpha", "patch.txt")));
        Assert.False(f.Hits.ContainsKey("a3.wpk"));

        f.Catalog(f.Package("com.t.alpha", f.Version(3, "a3.wpk"), f.Version(4, "a4.wpk", f.Patch(3, "p4.wpk"))));
        await f.Do("update com.t.alpha");
        await f.Next("com.t.alpha: Finished Success, version 4.0 (4)");
        Assert.Equal(3, f.Hits["p4.wpk"]);
        Assert.Equal(1, f.Hits["a4.wpk"]);
        // a4.wpk carries no patch.txt, so the file is gone once the full 4.0 package is installed.
        Assert.False(File.Exists(Path.Combine(f.Games, "com.t.alpha", "patch.txt")));
    }
}

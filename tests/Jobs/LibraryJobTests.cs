/*
 * Checks library creation per account in two fixtures. The first shows a second library for the
 * same account being refused, and sign-out erasing the library from both the saved state file and
 * the state listing. The second turns enablePmiLibrary off and expects both library creation and
 * install to be refused.
 */
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Tests.Support;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Jobs;

public class LibraryJobTests
{
    [Fact]
    public async Task OneLibraryPerAccountSignoutErasesItAndThePmiFlagGatesIt()
    {
        await using (var f = new AppFixture())
        {
            await f.StartAsync();
            await f.Do("library a@t.com");
            // The id is taken as the second space-separated word of the created line and reused to
            // match the state line and the saved file.
            string id = (await f.Next("created for a@t.com")).Split(' ')[1];
            await f.Do("library a@t.com");
            await f.Next("library refused for a@t.com");
            await f.Do("state");
            await f.Next($"library {id} (a@t.com): Active");

            // Waiting until the id is saved before signing out means the later erase check cannot
            // pass on a file that never held it.
            await AppFixture.Until(() => f.DataFile("pc_game_library_state.json").Contains(id), "library state saved");
            await f.Do("signout a@t.com");
            await f.Next("signed out a@t.com");
            await AppFixture.Until(() => !f.DataFile("pc_game_library_state.json").Contains(id), "library state erased");
            // The mark limits the check to what this state command prints.
            int mark = f.Printed.Count;
            await f.Do("state");
            Assert.DoesNotContain(f.Printed.Skip(mark), line => line.Contains(id));
        }

        await using (var f = new AppFixture())
        {
            f.Flags("""{"pmiClientFeature":{"enablePmiLibrary":false}}""");
            await f.StartAsync();
            await f.Do("library b@t.com");
            await f.Next("library refused for b@t.com");
            await f.Do("install com.t.alpha");
            await f.Next("com.t.alpha: refused");
        }
    }
}

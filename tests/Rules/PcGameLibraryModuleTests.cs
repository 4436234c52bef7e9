/*
 * PcGameLibraryModule is tested on an in-memory state observable. A fake state module supplies
 * that observable and a PMI switch, and a fake icon manager records deletions. A scope factory is
 * built from the shared fakes, with a clock whose delays never end. Each test drives the module's
 * controller and then reads the library ids in state or the deleted icons. The rules checked are:
 * refusal with PMI off, one library per account, restoring a stored library only for its one
 * account, and cleanup ending the restore phase. Icons are deleted only once no library holds the
 * package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PcGameLibraryModuleTests
{
    /// <summary>
    /// This supplies the module's stored state and its PMI switch, both fixed at construction.
    /// </summary>
    private sealed class StateModule : IPcGameLibraryStateModule
    {
        private readonly ScopedEntitySource<MutableProtoObservable<PcGameLibraryModuleState>> _state = new();

        public StateModule(MutableProtoObservable<PcGameLibraryModuleState> state, bool pmi)
        {
            _state.Provide(state);
            IsPmiEnabled = pmi;
        }

        public bool IsPmiEnabled { get; }
        public Scoped<MutableProtoObservable<PcGameLibraryModuleState>> GetMutableState() => _state;
    }

    private sealed class Icons : IPmiGameIconManager
    {
        public List<string> Deleted { get; } = new();

        public string GetAppIconFilePath(string packageName) => packageName + ".ico";
        public Task DownloadAndCacheAppIconAsync(string packageName, string url) => Task.CompletedTask;

        /// <summary>
        /// Deleted is locked here and in the test's Deleted() helper, so reads never overlap a
        /// write.
        /// </summary>
        public void DeleteCachedImages(string packageName)
        {
            lock (Deleted) Deleted.Add(packageName);
        }
    }

    private sealed record Setup(TestHost Host, IPcGameLibraryModuleController Controller,
        MutableProtoObservable<PcGameLibraryModuleState> State, Icons Icons)
    {
        /// <summary>
        /// The ids are sorted, so assertions can compare them with ordered lists whatever the map
        /// order.
        /// </summary>
        public IEnumerable<string> Ids => State.GetCurrentState().PcGameLibraries.Keys.OrderBy(id => id);
    }

    /// <summary>
    /// Each tuple becomes a library keyed by its id, holding one game entry per package name. For
    /// example, ("lib1", ["game.a"]) gives lib1 with game.a.
    /// </summary>
    private static PcGameLibraryModuleState Stored(params (string Id, string[] Games)[] libraries)
    {
        var state = new PcGameLibraryModuleState();
        foreach (var (id, games) in libraries)
        {
            var library = new Api.PcGameLibraryState { LibraryId = id };
            foreach (string game in games)
            {
                library.PcGames.Add(game, new PcGameState { PackageName = game });
            }
            state.PcGameLibraries.Add(id, library);
        }
        return state;
    }

    /// <summary>
    /// The module is activated before the host reads its Controller. The clock blocks every delay,
    /// since FreeDelays is left at 0, so any timed work in library scopes never resumes during a
    /// test.
    /// </summary>
    private static async Task<Setup> StartAsync(bool pmi, PcGameLibraryModuleState stored)
    {
        var state = new MutableProtoObservable<PcGameLibraryModuleState>(stored);
        var icons = new Icons();
        var module = new PcGameLibraryModule(new StateModule(state, pmi),
            new PcGameLibraryScope.Factory(new FakeProxyFactory(), new FakeGateway(), new FakeClock(blockDelays: true),
                new FakeFlags()), icons);
        await module.ActivateAsync();
        var host = await TestHost.StartAsync();
        return new Setup(host, await host.ValueAsync(module.Controller), state, icons);
    }

    [Fact]
    public async Task WithThePmiFlagOff_EveryCallIsRefusedAndStoredLibrariesStay()
    {
        var t = await StartAsync(pmi: false, Stored(("lib1", [])));
        var account = new FakeAccount("a@example.com");

        // With PMI off, refusal shows up as a null library id or an invalidated scope.
        Assert.Null(t.Controller.CreateNewPcGameLibrary(account.Scope).LibraryId);
        Assert.True(t.Controller.RecreatePcGameLibraryScope("lib1", account.Scope).IsInvalidated);
        Assert.True(t.Controller.GetPcGameLibrary("lib1").IsInvalidated);
        t.Controller.CleanUpUnlinkedPcGameLibraries();
        // With PMI off, cleanup leaves the stored library in place.
        Assert.Equal(["lib1"], t.Ids);
    }

    [Fact]
    public async Task CreateNewPcGameLibrary_AllowsOneLibraryPerAccount()
    {
        var t = await StartAsync(pmi: true, Stored());
        var a = new FakeAccount("a@example.com");
        var b = new FakeAccount("b@example.com");

        var first = t.Controller.CreateNewPcGameLibrary(a.Scope);
        Assert.NotNull(first.LibraryId);
        IPcGameLibraryController firstController = await t.Host.ValueAsync(first.Controller);
        // Looking up the new id gives back the same controller instance the create call produced.
        Assert.Same(firstController, await t.Host.ValueAsync(t.Controller.GetPcGameLibrary(first.LibraryId)));

        // A second create for the same account is refused with a null id.
        Assert.Null(t.Controller.CreateNewPcGameLibrary(a.Scope).LibraryId);

        var other = t.Controller.CreateNewPcGameLibrary(b.Scope);
        Assert.NotNull(other.LibraryId);
        Assert.NotEqual(first.LibraryId, other.LibraryId);
        Assert.Equal(2, t.Ids.Count());
    }

    [Fact]
    public async Task RecreatePcGameLibraryScope_RestoresAStoredLibraryOnlyForItsOneAccount()
    {
        var t = await StartAsync(pmi: true, Stored(("lib1", []), ("lib2", [])));
        var a = new FakeAccount("a@example.com");
        var b = new FakeAccount("b@example.com");

        IPcGameLibraryController restored = await t.Host.ValueAsync(t.Controller.RecreatePcGameLibraryScope("lib1", a.Scope));
        // Same id and account: the library already restored.
        Assert.Same(restored, await t.Host.ValueAsync(t.Controller.RecreatePcGameLibraryScope("lib1", a.Scope)));
        // The id is another account's.
        Assert.True(t.Controller.RecreatePcGameLibraryScope("lib1", b.Scope).IsInvalidated);
        // The account already has a library under another id.
        Assert.True(t.Controller.RecreatePcGameLibraryScope("lib2", a.Scope).IsInvalidated);
        // No stored state for the id.
        Assert.True(t.Controller.RecreatePcGameLibraryScope("lib3", b.Scope).IsInvalidated);
        // A restored library counts as the account's one library.
        Assert.Null(t.Controller.CreateNewPcGameLibrary(a.Scope).LibraryId);
        // The refused restores leave the stored ids unchanged.
        Assert.Equal(["lib1", "lib2"], t.Ids);
    }

    [Fact]
    public async Task CleanUpUnlinkedPcGameLibraries_KeepsRestoredLibrariesDropsTheRestAndEndsRestoring()
    {
        var t = await StartAsync(pmi: true, Stored(("lib1", ["game.a"]), ("lib2", ["game.b"])));
        var a = new FakeAccount("a@example.com");
        var b = new FakeAccount("b@example.com");
        var restored = t.Controller.RecreatePcGameLibraryScope("lib1", a.Scope);
        // The restored scope is awaited until active before cleanup runs.
        await t.Host.ValueAsync(restored);

        t.Controller.CleanUpUnlinkedPcGameLibraries();
        // State changes land asynchronously, so the test waits for the observable to go idle
        // before reading ids.
        await t.State.ForTests.WaitUntilIdleAsync();

        Assert.Equal(["lib1"], t.Ids);
        Assert.True(t.State.GetCurrentState().PcGameLibraries["lib1"].PcGames.ContainsKey("game.a"));
        Assert.True(restored.IsValid);
        // Once cleanup has run, further restores and a second cleanup both throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => t.Controller.RecreatePcGameLibraryScope("lib2", b.Scope));
        Assert.Throws<InvalidOperationException>(() => t.Controller.CleanUpUnlinkedPcGameLibraries());
    }

    [Fact]
    public async Task CachedIcons_AreDeletedOnlyWhenNoLibraryHoldsThePackage()
    {
        // game.a is held by both libraries; game.b is held only by lib1.
        var t = await StartAsync(pmi: true, Stored(("lib1", ["game.a", "game.b"]), ("lib2", ["game.a"])));
        // Removals mutate the shared state directly, as a change coming from outside the module.
        void Remove(string library, string game) =>
            t.State.Mutate(s => s.PcGameLibraries[library].PcGames.Remove(game));
        List<string> Deleted()
        {
            lock (t.Icons.Deleted) return t.Icons.Deleted.ToList();
        }
        // The test waits until idle, so the module has seen the starting state before any removal.
        await t.State.ForTests.WaitUntilIdleAsync();

        Remove("lib1", "game.b");
        // No library holds game.b any more, so its icons are deleted. The result arrives
        // asynchronously, hence the poll.
        Assert.Equal(["game.b"], await TestHost.Eventually(Deleted, d => d.Count >= 1));
        Remove("lib1", "game.a");
        await t.State.ForTests.WaitUntilIdleAsync();
        // lib2 still holds game.a, so nothing more is deleted. The test waits for idle instead of
        // polling, since it expects no change.
        Assert.Equal(["game.b"], Deleted());
        Remove("lib2", "game.a");
        // The last holder of game.a is gone, so it is deleted after game.b.
        Assert.Equal(["game.b", "game.a"], await TestHost.Eventually(Deleted, d => d.Count >= 2));
    }
}

/*
 * FakeProxy stands in for a per-game scope and records each install call it receives.
 * FakeProxyFactory keeps every proxy it creates, in order. The tests build a PcGameLibraryScope
 * for one game through CreateForTesting and adopt it into a TestHost. They then check which
 * cancel, pause and resume calls reach the proxy in each session state. They also check that
 * eviction goes on after a cancelled entitlement fetch, and that resuming makes a new game scope
 * when a pause has ended the old one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Xunit;
using PcGameType = Google.Play.Games.Service.PcGameLibrary.Api.PcGameState.Types.PcGameType;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

/// <summary>A game scope that records the requests it is given; its state is the library's split entry.</summary>
public sealed class FakeProxy(string packageName, MutableProtoObservable<PcGameState> state) : Scope, IPcGameProxyScope
{
    public string PackageName { get; } = packageName;
    public List<string> Calls { get; } = new();
    /// <summary>
    /// The proxy has no controller of its own; its Controller scope is always invalidated.
    /// </summary>
    public Scoped<IPcGameController> Controller => Scoped<IPcGameController>.Invalidated;
    public IAsyncObservable<PcGameState> PcGameState => state;
    public Task<bool> InstallGameAsync(InstallGameRequest installRequest) => Record("install");
    public Task<bool> CancelInstallAsync() => Record("cancel");
    public Task<bool> PauseInstallAsync() => Record("pause");
    public Task<bool> ResumeInstallAsync() => Record("resume");

    /// <summary>
    /// Every call is recorded by name and reports success.
    /// </summary>
    private Task<bool> Record(string call)
    {
        Calls.Add(call);
        return Task.FromResult(true);
    }

    /// <summary>
    /// On invalidation the proxy hands its game state back to the parent observable in Preserve
    /// mode.
    /// </summary>
    protected override void OnInvalidated() => state.ReturnControlToParent(ReturnControlMode.Preserve);
}

public sealed class FakeProxyFactory : IPcGameProxyScope.IFactory
{
    public List<FakeProxy> Created { get; } = new();

    public IPcGameProxyScope Create(string packageName, PcGameType pcGameType, IAccountController accountController,
        MutableProtoObservable<PcGameState> pcGameState)
    {
        var proxy = new FakeProxy(packageName, pcGameState);
        // Additions to Created take a lock on the list.
        lock (Created)
        {
            Created.Add(proxy);
        }
        return proxy;
    }
}

public sealed class PcGameLibraryScopeTests
{
    private readonly FakeProxyFactory _proxies = new();
    private readonly FakeGateway _gateway = new();
    private readonly FakeFlags _flags = new();
    /// <summary>
    /// FreeDelays starts at 0, so every delay blocks unless a test frees some first.
    /// </summary>
    private readonly FakeClock _clock = new(blockDelays: true);

    /// <summary>
    /// The library state is keyed by package name under the id "lib". The scope is adopted by a
    /// fresh host, and the controller is returned once it is active.
    /// </summary>
    private async Task<IPcGameLibraryController> StartAsync(params PcGameState[] games)
    {
        var state = new Api.PcGameLibraryState { LibraryId = "lib" };
        foreach (var game in games)
        {
            state.PcGames.Add(game.PackageName, game);
        }
        var scope = PcGameLibraryScope.CreateForTesting(_proxies, _gateway, _clock, _flags, "lib",
            new FakeAccount("a@example.com").Scope, new MutableProtoObservable<Api.PcGameLibraryState>(state));
        var host = await TestHost.StartAsync();
        host.Adopting<IPcGameLibraryScope>(scope);
        return await host.ValueAsync(scope.Controller);
    }

    /// <summary>
    /// The "update " prefix puts the session under UpdateSession.UpdateInstallSession and marks the
    /// game installed; otherwise it goes in InstallSession. "none" or any other name returns the
    /// game with no session. For example, "update paused" gives Installed plus an update session in
    /// Paused.
    /// </summary>
    private static PcGameState Game(string session)
    {
        var game = new PcGameState { PackageName = "game", PcGameType = PcGameType.Pmi };
        var install = new PcGameInstallSession();
        switch (session.Replace("update ", ""))
        {
            case "pending": install.Pending = new(); break;
            case "downloading": install.Downloading = new(); break;
            case "paused": install.Paused = new(); break;
            case "installing": install.Installing = new(); break;
            default: return game;
        }
        if (session.StartsWith("update "))
            (game.Installed, game.UpdateSession) = (new(), new() { UpdateInstallSession = install });
        else
            game.InstallSession = install;
        return game;
    }

    [Theory]
    [InlineData("none", true, false, false)]
    [InlineData("pending", true, true, false)]
    [InlineData("downloading", true, true, false)]
    [InlineData("paused", false, false, true)]
    [InlineData("installing", false, false, false)]
    [InlineData("update downloading", false, true, false)]
    [InlineData("update paused", false, false, true)]
    public async Task CancelPauseAndResume_AreForwardedOnlyInTheSessionStatesThatAllowThem(
        string session, bool cancels, bool pauses, bool resumes)
    {
        var library = await StartAsync(Game(session));

        await library.CancelInstallAsync(new CancelInstallRequest { PackageName = "game" });
        await library.PauseInstallAsync("game");
        await library.ResumeInstallAsync("game");

        // The expected calls keep the test's own order (cancel, pause, resume) and drop those the
        // state forbids.
        var expected = new[] { ("cancel", cancels), ("pause", pauses), ("resume", resumes) }
            .Where(call => call.Item2).Select(call => call.Item1);
        Assert.Equal(expected, _proxies.Created.Single().Calls);
    }

    [Fact]
    public async Task Eviction_GoesOnAfterAFetchOfTheEntitledGamesIsCancelled()
    {
        // The gateway cancels the first entitlement fetch and answers later fetches with an empty
        // list. The clock lets only the first delay end at once.
        _flags.Flags.AppLibraryFeature.EnablePmiProactiveEviction = true;
        _gateway.CancelledFetches = 1;
        _clock.FreeDelays = 1;
        await StartAsync(Game("none"));
        var game = _proxies.Created.Single();

        await TestHost.Eventually(() => game.IsInvalidated, evicted => evicted);

        // The reason type shows the game was dropped as not entitled.
        Assert.IsType<PcGameUninstalledNotEntitledReason>(game.FindInvalidationReason());
    }

    [Fact]
    public async Task ResumeInstall_AddsTheGameScopeAgainWhenAPauseEndedIt()
    {
        var library = await StartAsync(Game("paused"));
        var paused = _proxies.Created.Single();
        // This ends the game scope with the same reason a pause gives.
        paused.Invalidate(SingletonReason<PcGameInstallationPausedReason>.Instance);
        await paused.WaitForInvalidationAsync();

        await library.ResumeInstallAsync("game");

        // Resume creates a second proxy and sends the call there, not to the ended scope.
        Assert.Equal(2, _proxies.Created.Count);
        Assert.Equal(["resume"], _proxies.Created[1].Calls);
        Assert.Empty(paused.Calls);
    }
}

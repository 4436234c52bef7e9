/*
 * Tests three parts of the game-session code. PcSessionUtils maps launch results and process-start
 * error codes to launch failure reasons. SessionTokenResolver asks a recording fake of the GDS
 * controller for a session token and logs a success or failure event whose descriptor holds the
 * reason. PcGameSessionModule must keep a relaunched package's session tracked when an older,
 * stopped session for that package ends late. The resolver and the module run in a TestHost, with
 * a FakeRecorder collecting the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GoogleDesktopServices.GameSession;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.PcGameLibrary.Impl.Session;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Util.Processes;
using Xunit;
using Failure = Google.Hpe.Service.AppSession.LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PcSessionUtilsTests
{
    [Theory]
    [InlineData(LaunchGameResult.FailureAsyncOperationTimeout, Failure.AsyncOperationTimeout)]
    [InlineData(LaunchGameResult.FailureUserAlreadyInGame, Failure.AtomicActionAlreadyInUse)]
    [InlineData(LaunchGameResult.FailureAccountError, Failure.AccountErrorOccurred)]
    [InlineData(LaunchGameResult.FailurePrepareLaunchRequestFailed, Failure.Unspecified)]
    public void LaunchResults_MapToTheirFailureReason(LaunchGameResult result, Failure expected) =>
        Assert.Equal(expected, PcSessionUtils.GetLaunchGameFailure(result));

    [Theory]
    [InlineData(0x2, Failure.GameExecutableNotFound)]
    [InlineData(0x4C7, Failure.UserCancelledProcess)]
    [InlineData(0xe1, Failure.ExecutableBlockedBySecurity)]
    [InlineData(0x4EB, Failure.ExecutableBlockedByCompatibility)]
    [InlineData(0x4EC, Failure.ExecutableBlockedByPolicy)]
    [InlineData(0x11C7, Failure.ExecutableBlockedByPackagedAppControl)]
    [InlineData(5, Failure.StartProcessFailedOther)]
    public void StartErrors_MapToTheirFailureReason(int win32Error, Failure expected) =>
        Assert.Equal(expected, PcSessionUtils.GetLaunchGameFailureFromWin32Error(win32Error));
}

public sealed class SessionTokenResolverTests
{
    private sealed class FakeGds(Func<PrepareLaunchV2Result> answer) : IGdsGameSessionController
    {
        /// <summary>
        /// Null until the first call, so a test can check what was asked, or that nothing was.
        /// </summary>
        public (string, string, PmiPackageParameters?)? Asked { get; private set; }

        public Task<PrepareLaunchV2Result> PrepareLaunchV2Async(string accountId, string packageName,
            PmiPackageParameters? pmi, CancellationToken ct)
        {
            // Recorded before answer runs, so a throwing answer still leaves the arguments here;
            // that exception leaves the method directly rather than as a faulted task.
            Asked = (accountId, packageName, pmi);
            return Task.FromResult(answer());
        }
    }

    private readonly FakeRecorder _recorder = new();

    private async Task<PrepareLaunchResult> ResolveAsync(IGdsGameSessionController gds, IAccountController? account = null)
    {
        account ??= new FakeAccount("a@example.com");
        var host = await TestHost.StartAsync();
        // Hosting ties the resolver's lifetime to the test host; the three PmiPackageInfo paths
        // are what the success test expects GDS to receive.
        var resolver = host.Hosting(SessionTokenResolver.CreateForTesting(gds, account.GetEnclosingAccountScope(), "game",
            _recorder, SessionTokenSource.PmiRegistry, new PmiPackageInfo("/games/game", "/m.json", "/m.sig")));
        // The ten-second limit turns a hang into a test failure instead of a stuck run.
        return await resolver.GetSessionTokenAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The newest recorded event, which each test checks after resolving.
    /// </summary>
    private RecordedEvent Last => _recorder.Events.Last();

    [Fact]
    public async Task Success_ReturnsTheTokenIssuedForTheAccountAndPackage()
    {
        var gds = new FakeGds(() => new PrepareLaunchV2Result(PrepareLaunchStatus.Success, "token-1"));

        Assert.Equal(new PrepareLaunchResult(LaunchGameResult.Success, "token-1"), await ResolveAsync(gds));

        // GDS receives the account's id, the package name and the three package paths in their
        // given order.
        Assert.Equal(("id-a@example.com", "game", new PmiPackageParameters("/games/game", "/m.json", "/m.sig")),
            gds.Asked);
        // A success logs the success event last.
        Assert.Equal((int)BattlestarEventCode.PcLibraryClientUsersSuccessLogSessionTokenRetrieval, Last.Code);
    }

    [Theory]
    [InlineData(PrepareLaunchStatus.AlreadyInSession, LaunchGameResult.FailureUserAlreadyInGame,
        SessionTokenRetrievalFailureReason.UserAlreadyInGame)]
    [InlineData(PrepareLaunchStatus.AsyncOperationTimeout, LaunchGameResult.FailureAsyncOperationTimeout,
        SessionTokenRetrievalFailureReason.AsyncOperationTimeout)]
    [InlineData(PrepareLaunchStatus.PackageNotInstalled, LaunchGameResult.FailurePrepareLaunchRequestFailed,
        SessionTokenRetrievalFailureReason.GdsStatusError)]
    public async Task RefusedStatuses_AreReportedAsTheirFailure(PrepareLaunchStatus status, LaunchGameResult expected,
        SessionTokenRetrievalFailureReason reason)
    {
        var result = await ResolveAsync(new FakeGds(() => new PrepareLaunchV2Result(status, "")));

        Assert.Equal(expected, result.LaunchGameResult);
        Assert.Equal((int)BattlestarEventCode.PcLibraryClientUsersFailureLogSessionTokenRetrieval, Last.Code);
        // The failure event's descriptor is the retrieval failure reason cast to long, so each
        // refused status can be told apart in the metric.
        Assert.Equal((long)reason, Last.Descriptor);
    }

    [Fact]
    public async Task FailingCalls_AreReportedAsFailuresWithoutAToken()
    {
        // A GDS call that throws yields FailurePrepareLaunchRequestFailed with no token, not an
        // exception.
        var throwing = new FakeGds(() => throw new TimeoutException("no answer"));
        Assert.Equal(new PrepareLaunchResult(LaunchGameResult.FailurePrepareLaunchRequestFailed, null),
            await ResolveAsync(throwing));
        Assert.Equal((long)SessionTokenRetrievalFailureReason.FailedToRetrieveSessionToken, Last.Descriptor);

        var signedOut = new FakeAccount("b@example.com", authenticated: false);
        // The account's authenticated scope is ended before resolving starts, so no token can be
        // requested for it.
        signedOut.Authenticated.Invalidate(new AccountRemovedReason());
        var unused = new FakeGds(() => new PrepareLaunchV2Result(PrepareLaunchStatus.Success, "token-2"));
        Assert.Equal(new PrepareLaunchResult(LaunchGameResult.FailureAccountError, null),
            await ResolveAsync(unused, signedOut));
        // GDS is never asked when the account cannot be obtained.
        Assert.Null(unused.Asked);
        Assert.Equal((long)SessionTokenRetrievalFailureReason.FailedToRetrieveAccount, Last.Descriptor);
    }
}

public sealed class PcGameSessionModuleTests
{
    /// <summary>A session that ends only when the test ends it.</summary>
    private sealed class FakeSession(MutableProtoObservable<PcGameSessionState> state) : Scope,
        IPcGameSessionScope
    {
        public int Stops { get; private set; }
        public IAsyncObservable<PcGameSessionState> PcGameSessionState => state;
        public Task<LaunchGameResult> LaunchGameAsync() => Task.FromResult(LaunchGameResult.Success);

        public Task StopGameAsync()
        {
            // Counts stops without ending the scope, so a stopped session stays alive until the
            // test invalidates it.
            Stops++;
            return Task.CompletedTask;
        }

        protected override void OnInvalidated() => state.ReturnControlToParent();
    }

    private sealed class FakeSessions : IPcGameSessionScope.IFactory, ISessionTokenResolver.IFactory
    {
        /// <summary>
        /// Sessions in creation order: index 0 is the first launch, index 1 the relaunch.
        /// </summary>
        public List<FakeSession> Created { get; } = new();

        public IPcGameSessionScope Create(Guid guid, LaunchGameRequest launchGameRequest, RecordDetails recordDetails,
            IAccountController accountController, string executablePath, PmiPackageInfo pmiPackageInfo, string arguments,
            MutableProtoObservable<PcGameSessionState> pcGameSessionState)
        {
            // Each session holds the state observable the module passed for it.
            Created.Add(new FakeSession(pcGameSessionState));
            return Created[^1];
        }

        public ISessionTokenResolver Create(Scoped<IAccountController> accountScope, string packageName,
            SessionTokenSource source, PmiPackageInfo? pmiPackageInfo = null) => throw new NotSupportedException();
    }

    [Fact]
    public async Task AStoppedSessionThatEndsAfterARelaunch_LeavesTheNewSessionTracked()
    {
        var sessions = new FakeSessions();
        // One FakeSessions object serves as both the session factory and the token resolver
        // factory.
        var module = new PcGameSessionModule(new FakeRecorder(), new MetricsAttributionModule(System.IO.Path.GetTempPath()), sessions, sessions,
            new FakeFlags(), new SimpleExecutableProcessWrapper.Factory(new JobObject()));
        await module.ActivateAsync();
        Task<LaunchGameResult> Launch() => module.LaunchGameAsync(new LaunchGameRequest { PackageName = "game" },
            new RecordDetails(), new FakeAccount("a@example.com"), "/games/game/run", new PmiPackageInfo("/games/game", "", ""), "");

        await Launch();
        // The stop reaches session 0, which counts it but does not end.
        Assert.True(await module.StopGameAsync("game"));
        // The relaunch creates session 1 while session 0 is still alive.
        await Launch();
        // Ending session 0 only now, after the relaunch, reproduces a stopped session that
        // finishes late.
        sessions.Created[0].Invalidate(new AccountRemovedReason());
        await sessions.Created[0].WaitForInvalidationAsync();

        // The late end of session 0 must not remove the entry for game, which now belongs to
        // session 1.
        Assert.True(((IPcGameSessionModule)module).PcGameSessionModuleState.TryGetCurrentState(out var state)
            && state.PcGameSessions.ContainsKey("game"));
        Assert.True(await module.StopGameAsync("game"));
        // The second stop reached session 1, so the tracked session is the new one.
        Assert.Equal(1, sessions.Created[1].Stops);
    }
}

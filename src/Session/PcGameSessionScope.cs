/*
 * Runs one PC game session: it resolves a session token, starts the game executable with that
 * token added to its arguments, and reports progress through a shared observable session state and
 * recorder events. The constructor sets the state to Starting. LaunchGameAsync awaits the token,
 * then GetOrCreateExecutableWrapperAsync moves the state to Launching and builds the process
 * wrapper, and the first successful launch moves it to Launched and starts a duration stopwatch. A
 * wrapper exit, a launch failure or a stop request with no wrapper invalidates the scope, and
 * OnInvalidatedAsync then records how the session ended and sets Stopped. An async lock keeps
 * wrapper creation and stop requests from interleaving.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Util.Processes;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Utils.AutoFactory;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using SimpleExecutableProcessWrapper = Google.Play.Games.Service.Util.Processes.SimpleExecutableProcessWrapper;
using PcGameStoppedReason = Google.Play.Games.Service.PcGameLibrary.Api.Stopped.Types.PcGameStoppedReason;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session
{
    /// <summary>
    /// A scope for a single game launch, named after the requested package, whose invalidation ends
    /// the session and publishes its final state.
    /// </summary>
    public sealed class PcGameSessionScope : Scope, IPcGameSessionScope
    {   
        Google.Play.Games.Observables.IAsyncObservable<PcGameSessionState> IPcGameSessionScope.PcGameSessionState => _pcGameSessionState;

        private static readonly Google.Play.Games.Logging.Logger _log = Google.Play.Games.Logging.Logger.ForEnclosingType();

        private readonly IRecorderLogger _recorderLogger;
        private readonly IMetricsAttributionModule _metricsAttributionModule;
        private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;
        private readonly Guid _sessionId;
        private readonly LaunchGameRequest _launchGameRequest;
        private readonly string _executablePath;
        private readonly string _arguments;
        /// <summary>
        /// The session state passed in by the creator; this scope mutates it through each
        /// transition and calls ReturnControlToParent on it once invalidated.
        /// </summary>
        private readonly MutableProtoObservable<PcGameSessionState> _pcGameSessionState;
        /// <summary>
        /// Mutated in place as the launch proceeds (filled at Launching, given new client state
        /// details at Launched), so later events carry the accumulated fields.
        /// </summary>
        private readonly RecordDetails _recordDetails;
        /// <summary>
        /// Started only at the first Launched commit and never stopped, so IsRunning later tells
        /// whether the session reached Launched and ElapsedMilliseconds is read at invalidation
        /// time.
        /// </summary>
        private readonly Stopwatch _gameDurationStopwatch = new();
        /// <summary>
        /// Lazy, so the token resolver runs once no matter how often LaunchGameAsync is called;
        /// later calls await the same cached task, including a faulted one.
        /// </summary>
        private readonly Lazy<Task<PrepareLaunchResult>> _sessionTokenResolverTask;
        /// <summary>
        /// Written and read only under _asyncLock, so a stop request sees either no wrapper or a
        /// fully subscribed one.
        /// </summary>
        private SimpleExecutableProcessWrapper _wrapper;
        private readonly Google.Hpe.Utils.AsyncLock _asyncLock = new();
        /// <summary>
        /// Set only when a stop reaches an existing wrapper; it blocks any later wrapper creation
        /// and picks the UserStopRequest exit descriptor.
        /// </summary>
        private bool _stopRequestedByUser;

        /// <summary>
        /// Takes injected modules plus per-session values, keeps what later calls need, builds the
        /// session token resolver for the account's scope and package, and commits the Starting
        /// state last. accountController is checked before its recorder logger and email are used.
        /// </summary>
        [AutoFactory(ReturnType = typeof(IPcGameSessionScope), FactoryBaseType = typeof(IPcGameSessionScope.IFactory))]
        private PcGameSessionScope(
            [Injected] IRecorderModule recorderModule,
            [Injected] IMetricsAttributionModule metricsAttributionModule,
            [Injected] ISessionTokenResolver.IFactory sessionTokenResolverFactory,
            [Injected] IAccountsModule accountsModule,
            [Injected] SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory,
            Guid guid,
            LaunchGameRequest launchGameRequest,
            RecordDetails recordDetails,
            IAccountController accountController,
            string executablePath,
            PmiPackageInfo pmiPackageInfo,
            string arguments,
            MutableProtoObservable<PcGameSessionState> pcGameSessionState
            )
            : base($"PcGameSessionScope({launchGameRequest.PackageName})")
        {
            _log.Debug($"Creating PcGameSessionScope.");

            _metricsAttributionModule = Require.NotNull(metricsAttributionModule);
            _simpleExecutableProcessWrapperFactory = Require.NotNull(simpleExecutableProcessWrapperFactory);
            _launchGameRequest = Require.NotNull(launchGameRequest);
            _sessionId = guid;
            _pcGameSessionState = Require.NotNull(pcGameSessionState);
            _executablePath = Require.NotEmpty(executablePath);
            _arguments = arguments;
            _recordDetails = Require.NotNull(recordDetails);
            Require.NotNull(accountController);
            _recorderLogger = Require.NotNull(recorderModule).GetAccountRecorderLogger(accountController);
            var sessionTokenResolver = Host(Require.NotNull(sessionTokenResolverFactory).Create(
                accountsModule.GetAccountScope(accountController.Email),
                _launchGameRequest.PackageName,
                SessionTokenSource.LaunchManager,
                pmiPackageInfo));

            // Deferring the call means no token request is made until LaunchGameAsync first reads
            // Value.
            _sessionTokenResolverTask = new Lazy<Task<PrepareLaunchResult>>(() => sessionTokenResolver.GetSessionTokenAsync());
            TransitionToStarting();
        }

        /// <summary>
        /// Returns the token failure result as is, UnknownError for a prior stop request or any
        /// exception, and Success otherwise. Each failure path stops and invalidates the session,
        /// either through MarkLaunchFailed or directly.
        /// </summary>
        public async Task<LaunchGameResult> LaunchGameAsync()
        {
            _log.Debug($"Game is launching with {_executablePath}");

            try
            {
                (LaunchGameResult launchGameResult, string sessionToken) = await _sessionTokenResolverTask.Value;

                // A resolver result other than Success ends the session before any process is
                // created, and its mapped reason is recorded with the session's record details.
                if (launchGameResult != LaunchGameResult.Success)
                {
                    var tokenFailureReason = PcSessionUtils.GetLaunchGameFailure(launchGameResult);
                    MarkLaunchFailed(tokenFailureReason);
                    _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BssLaunchPcGameFailure,
                        (long)tokenFailureReason, _recordDetails);
                    return launchGameResult;
                }

                var executableProcessWrapper =
                    await GetOrCreateExecutableWrapperAsync(sessionToken);

                // The user has already requested the game to stop.
                if (executableProcessWrapper == null)
                {
                    // Invalidating here tears the session down even though no process was started.
                    Invalidate(new LauncherFailedInvalidationReason(LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Unspecified));
                    return LaunchGameResult.UnknownError;
                }

                // Called on every successful pass, including a repeated LaunchGameAsync that
                // reuses the existing wrapper.
                executableProcessWrapper.StartOrResume();

                // LaunchGameAsync may be invoked a second time.
                // By checking that we are indeed committing the game from a "Launching"
                // state ensure that only a single launch commit is recorded.
                if (TransitionToLaunched())
                {
                    _gameDurationStopwatch.Start();
                }

                return LaunchGameResult.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including from awaiting the token task, becomes UnknownError
                // rather than propagating to the caller.
                _log.Warn($"game launch failed: {ex:full}");

                // Only a Win32Exception carries a native error code that can be mapped to a
                // specific reason; every other exception is recorded as Unspecified.
                var launchGameFailureReason = 
                    (ex is Win32Exception win32Exception) ? 
                    PcSessionUtils.GetLaunchGameFailureFromWin32Error(win32Exception.NativeErrorCode) : LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Unspecified;
                MarkLaunchFailed(launchGameFailureReason);
                // Unlike the token failure path, this event is logged without record details.
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BssLaunchPcGameFailure,
                        (long)launchGameFailureReason, null);

                return LaunchGameResult.UnknownError;
            }
        }

        /// <summary>
        /// Holds the same lock as wrapper creation, so a stop either comes before the wrapper
        /// exists and invalidates the scope, or asks the existing process to exit. In the second
        /// case the session ends later, through OnLauncherExited.
        /// </summary>
        public async Task StopGameAsync()
        {
            using (await _asyncLock.LockAsync(InvalidationToken))
            {
                if (_wrapper == null)
                {
                    _log.Info(
                        $"Game wrapper is null, game might not be running.");

                    // Nothing to exit yet, so the session is ended directly as a failed launch
                    // with an Unspecified reason.
                    Invalidate(new LauncherFailedInvalidationReason(LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Unspecified));
                }
                else
                {
                    // Set before Exit so that OnInvalidatedAsync, run after the exit event,
                    // reports the exit as a user stop.
                    _stopRequestedByUser = true;
                    _wrapper.Exit();
                }
            }
        }

        /// <summary>
        /// Returns null after a user stop, a new wrapper when the Starting-to-Launching transition
        /// succeeds, and otherwise whatever wrapper is already stored, which may still be null.
        /// </summary>
        private async Task<SimpleExecutableProcessWrapper> GetOrCreateExecutableWrapperAsync(string sessionToken)
        {
            using (await _asyncLock.LockAsync(InvalidationToken))
            {
                if (_stopRequestedByUser)
                {
                    _log.Warn("Scope already requested to be stopped by user. Returning null.");
                    return null;
                }

                if (TransitionToLaunching())
                {
                    // Record details are filled once, at the Launching transition, and the
                    // first-time launch metric is set at the same point.
                    PcSessionUtils.FillRecordDetails(
                        _recordDetails,
                        _launchGameRequest,
                        _metricsAttributionModule.GenerateClientStateDetailsAndSetFirstTimeField(
                            FirstTimeMetric.Launch,
                            setMetric: true),
                        _sessionId
                    );

                    _recorderLogger.LogInstantEvent(
                        BattlestarEventCode.BssLaunchPcGameCommandExecution, _recordDetails);

                    // For example, arguments "-windowed" and token "abc" give "-windowed
                    // --g_session_token=abc"; null or empty arguments give just
                    // "--g_session_token=abc".
                    var sessionTokenArgument = $"--g_session_token={sessionToken}";

                    var gameArgs = sessionTokenArgument;
                    if (!string.IsNullOrEmpty(_arguments))
                    {
                        gameArgs = _arguments + " " + sessionTokenArgument;
                    }

                    _wrapper = _simpleExecutableProcessWrapperFactory.Create(_executablePath, gameArgs, false);
                    // Subscribing right after creation and before StartOrResume means an exit of
                    // the started process reaches OnLauncherExited.
                    _wrapper.Exited += OnLauncherExited;
                }
                else
                {
                    _log.Info(
                        $"game not in starting state, previously created wrapper");
                }

                return _wrapper;
            }
        }

        /// <summary>
        /// Marks the session Stopped with reason Normal and invalidates the scope with the process
        /// exit code, both inside one state mutation.
        /// </summary>
        private void OnLauncherExited(object sender, ProcessWrapper.ExitInfoArgs e)
        {
            using (_pcGameSessionState.Mutate(out var state))
            {
                state.Stopped =
                    new Stopped { Reason = PcGameStoppedReason.Normal };
                Invalidate(new ProcessExitedInvalidationReason(e.ExitCode));
            }
        }

        /// <summary>
        /// Does not commit when the incoming state already holds Starting, so no duplicate Starting
        /// update is published.
        /// </summary>
        private void TransitionToStarting()
        {
            using (var mutation = _pcGameSessionState.Mutate(out var state))
            {
                if (state.Starting != null)
                {
                    mutation.SetShouldCommit(false);
                    return;
                }

                state.Starting = new Starting();
            }
        }

        /// <summary>
        /// The SyncRoot lock makes the Launching check and the Launched write one step, so only one
        /// caller gets true and starts the stopwatch. A false result commits nothing.
        /// </summary>
        private bool TransitionToLaunched()
        {
            using (Lock.On(_pcGameSessionState.SyncRoot))
            using (var mutation = _pcGameSessionState.Mutate(out var state))
            {
                if (state.Launching == null)
                {
                    mutation.SetShouldCommit(false);
                    return false;
                }

                state.Launched = new Launched();
                // Refreshes the client state details with the launch-commit first-time metric
                // before the commit event, so that event carries them.
                _recordDetails.ClientStateDetails = _metricsAttributionModule.GenerateClientStateDetailsAndSetFirstTimeField(
                    FirstTimeMetric.LaunchCommit,
                    setMetric: true
                );

                _recorderLogger.LogInstantEvent(
                    BattlestarEventCode.BssLaunchPcGameCommandCommit, _recordDetails);

                return true;
            }
        }

        /// <summary>
        /// Succeeds only while Starting is set, checked and written under the same SyncRoot lock as
        /// TransitionToLaunched.
        /// </summary>
        private bool TransitionToLaunching()
        {
            using (Lock.On(_pcGameSessionState.SyncRoot))
            using (var mutation = _pcGameSessionState.Mutate(out var state))
            {
                if (state.Starting == null)
                {
                    mutation.SetShouldCommit(false);
                    return false;
                }

                state.Launching = new Launching();
                return true;
            }
        }

        /// <summary>
        /// Sets Stopped without a reason and invalidates with the given failure reason;
        /// OnInvalidatedAsync reads that reason back if the session had already reached Launched.
        /// </summary>
        private void MarkLaunchFailed(LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason reason)
        {
            using (_pcGameSessionState.Mutate(out var state))
            {
                state.Stopped = new Stopped();
                Invalidate(new LauncherFailedInvalidationReason(reason));
            }
        }

        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // Only a session that reached the "Launched" state records how it ended.
            // The wrapper's exit does not always propagate here, so the recorded
            // duration is an estimate.
            {
                // The reason picks the event: a process exit records MaterialExit with the
                // duration, and any other reason records a launch failure.
                IScopeInvalidationReason invalidationReason = FindInvalidationReason();
                _log.Info($"session invalidated due to {invalidationReason}");
                // A session that never reached Launched records nothing here; its failure was
                // already logged on the launch path. The exit handler replaces Launched with
                // Stopped, so the stopwatch started at the Launched commit says whether it got there.
                if (_gameDurationStopwatch.IsRunning)
                {
                    if (invalidationReason is ProcessExitedInvalidationReason processExitedInvalidationReason)
                    {
                        // For example, a game that exits 90 seconds after its Launched commit
                        // yields metricValue 90000. A copy of the record details gets the exit
                        // code, so the shared instance is left unchanged.
                        _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                            BattlestarEventCode.BssLaunchPcGameMaterialExit,
                            descriptor: _stopRequestedByUser
                                ? (long)LaunchPcGameMaterialExitDescriptorWrapper.Types.LaunchPcGameMaterialExitDescriptor
                                    .UserStopRequest
                                : (long)LaunchPcGameMaterialExitDescriptorWrapper.Types.LaunchPcGameMaterialExitDescriptor
                                    .ProcessExited,
                            metricValue: _gameDurationStopwatch.ElapsedMilliseconds,
                            new RecordDetails(_recordDetails)
                            {
                                PcGameExitDetails = new PcGameExitDetails
                                {
                                    ExitCode = processExitedInvalidationReason.ExitCode
                                }
                            }
                        );
                    }
                    else
                    {
                        // A LauncherFailed reason keeps its specific failure code; any other
                        // non-exit reason falls back to Unspecified.
                        var launchGameFailureReason =
                            invalidationReason is LauncherFailedInvalidationReason launcherFailedInvalidationReason
                                ? launcherFailedInvalidationReason.Reason
                                : LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Unspecified;

                        _log.Info($"({_launchGameRequest.PackageName}): Recording BssLaunchPcGameFailure with {launchGameFailureReason}");
                        _recorderLogger.LogInstantEventWithDescriptor(
                            BattlestarEventCode.BssLaunchPcGameFailure, (long)launchGameFailureReason, _recordDetails
                        );
                    }
                }

                // Runs for every invalidation, launched or not, so the published state always ends
                // in Stopped before control goes back to the parent.
                TransitionToStopped();
                _pcGameSessionState.ReturnControlToParent();
            }

            try
            {
                // Disposal errors are swallowed so that a lock failure cannot fail the
                // invalidation after the final state has been published.
                await _asyncLock.DisposeAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips committing when Stopped is already set, as after OnLauncherExited or
        /// MarkLaunchFailed, so the Normal reason set on exit is kept.
        /// </summary>
        private void TransitionToStopped()
        {
            using (var mutation = _pcGameSessionState.Mutate(out var state))
            {
                if (state.Stopped != null)
                {
                    mutation.SetShouldCommit(false);
                    return;
                }

                state.Stopped = new Stopped();
            }
        }

        /// <summary>
        /// Carries the process exit code from OnLauncherExited to the MaterialExit event.
        /// </summary>
        internal record ProcessExitedInvalidationReason(int ExitCode) : IScopeInvalidationReason;

        /// <summary>
        /// Carries the launch failure reason into OnInvalidatedAsync, where a launched session
        /// records it.
        /// </summary>
        internal record LauncherFailedInvalidationReason(LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason Reason) : IScopeInvalidationReason;

        /// <summary>
        /// Holds the injected modules and, per call to Create, combines them with that session's
        /// values to build a new scope through the private constructor.
        /// </summary>
        public class Factory : IPcGameSessionScope.IFactory
        {
            public Factory(IRecorderModule recorderModule, IMetricsAttributionModule metricsAttributionModule, ISessionTokenResolver.IFactory sessionTokenResolverFactory, IAccountsModule accountsModule, SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory)
            {
                _recorderModule = recorderModule;
                _metricsAttributionModule = metricsAttributionModule;
                _sessionTokenResolverFactory = sessionTokenResolverFactory;
                _accountsModule = accountsModule;
                _simpleExecutableProcessWrapperFactory = simpleExecutableProcessWrapperFactory;
            }

            public IPcGameSessionScope Create(Guid guid, LaunchGameRequest launchGameRequest, RecordDetails recordDetails, IAccountController accountController, string executablePath, PmiPackageInfo pmiPackageInfo, string arguments, MutableProtoObservable<PcGameSessionState> pcGameSessionState) =>
                new PcGameSessionScope(_recorderModule, _metricsAttributionModule, _sessionTokenResolverFactory, _accountsModule, _simpleExecutableProcessWrapperFactory, guid, launchGameRequest, recordDetails, accountController, executablePath, pmiPackageInfo, arguments, pcGameSessionState);

            private readonly IRecorderModule _recorderModule;
            private readonly IMetricsAttributionModule _metricsAttributionModule;
            private readonly ISessionTokenResolver.IFactory _sessionTokenResolverFactory;
            private readonly IAccountsModule _accountsModule;
            private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;
        }
    }
}

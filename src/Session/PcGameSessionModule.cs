/*
 * Launches PC games and tracks a running session for each package name. The legacy path logs an
 * attempt event and, unless the package is on a phenotype blocklist, fetches a session token and
 * appends it to the arguments. It then starts the executable, records success or failure, and
 * raises AppLaunched. The scope-based path keeps one adopted IPcGameSessionScope per package in
 * _scopeMap, so repeated launches reuse it. Each new scope gets control of its own entry in the
 * shared observable module state. StopGameAsync removes a package's map entry before awaiting that
 * scope's stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Util.Processes;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session
{
    public sealed class PcGameSessionModule : Module<Visible>, IPcGameSessionModule
    {
        private readonly IRecorderLogger _recorderLogger;
        private readonly IMetricsAttributionModule _metricsAttributionModule;
        private readonly ISessionTokenResolver.IFactory _sessionTokenResolverFactory;
        private readonly IPcGameSessionScope.IFactory _pcGameSessionFactory;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;
        
        public PcGameSessionModule(
            IRecorderModule recorderModule,
            IMetricsAttributionModule metricsAttributionModule,
            ISessionTokenResolver.IFactory sessionTokenResolverFactory,
            IPcGameSessionScope.IFactory pcGameSessionFactory,
            IPhenotypeModule phenotypeModule,
            SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory)
        {
            // Only the global recorder logger is kept from the recorder module; all launch events
            // in this class go through it.
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            _metricsAttributionModule = Require.NotNull(metricsAttributionModule);
            _sessionTokenResolverFactory = Require.NotNull(sessionTokenResolverFactory);
            _pcGameSessionFactory = Require.NotNull(pcGameSessionFactory);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _simpleExecutableProcessWrapperFactory = Require.NotNull(simpleExecutableProcessWrapperFactory);
        }

        /// <summary>
        /// Raised with the package name only by LaunchLegacyGameAsync, after the process is started
        /// and the success event is logged.
        /// </summary>
        public event EventHandler<string>? AppLaunched;
        /// <summary>
        /// Holds at most one scope per package name. LaunchGameAsync checks and adds under
        /// Lock.On(_scopeMap), while StopGameAsync and the scope's own callback remove entries
        /// without that lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAdopted<IPcGameSessionScope>> _scopeMap = new();
        /// <summary>
        /// Each session scope is given control of the PcGameSessions entry for its package name
        /// through SplitControl.
        /// </summary>
        private readonly MutableProtoObservable<PcGameSessionModuleState> _pcGameSessionModuleState = new(new PcGameSessionModuleState());
        IAsyncObservable<PcGameSessionModuleState> IPcGameSessionModule.PcGameSessionModuleState { get => _pcGameSessionModuleState; }
        
        private static readonly Logger _log = Logger.ForEnclosingType();

        public async Task<LaunchGameResult> LaunchLegacyGameAsync(
            IPcGameSessionModule.GameLauncherDetails gameLauncherDetails,
            bool requiresElevation,
            LaunchGameRequest launchRequest,
            Scoped<IAccountController> accountScope)
        {
            string packageName = launchRequest.PackageName;
            // The record details are reused for the attempt, success and failure events, so all
            // three share the same package and the same new Guid.
            var recordDetails = new RecordDetails { PackageDetails = new PackageDetails { PackageName = launchRequest.PackageName } };
            PcSessionUtils.FillRecordDetails(recordDetails, launchRequest,
                _metricsAttributionModule.GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric.LaunchPcGame, resetFirstTimeFlag: true), Guid.NewGuid());
            // Logged before the try block, so every call records an attempt even if a later step
            // throws.
            _recorderLogger.LogInstantEvent(BattlestarEventCode.BssPcStartGameAttempt, recordDetails);
            try
            {
                string arguments = gameLauncherDetails.Arguments;

                // The token step is skipped for blocklisted packages, which launch with the
                // unchanged arguments.
                if (await IsSessionTokenAllowedAsync(packageName))
                {
                    // A new resolver is created and hosted for each launch, bound to the given
                    // account scope and package.
                    var (prepareLaunchResult, sessionToken) = await Host(_sessionTokenResolverFactory.Create(accountScope, packageName, SessionTokenSource.Wrapper)).GetSessionTokenAsync();
                    if (prepareLaunchResult != LaunchGameResult.Success)
                    {
                        _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BssPcLaunchGameFailure, (int)PcSessionUtils.GetLaunchGameFailure(prepareLaunchResult), recordDetails);
                        // A failed token fetch returns that result directly and never starts the
                        // executable.
                        return prepareLaunchResult;
                    }
                    // The leading space separates the flag from the existing arguments, e.g. "-x"
                    // with token "abc" becomes "-x --g_session_token=abc".
                    arguments += " --g_session_token=" + sessionToken;
                }

                _simpleExecutableProcessWrapperFactory.Create(gameLauncherDetails.ExecutablePath, arguments, requiresElevation).StartOrResume();
            
                _log.Info($"({packageName}): Recording BssLaunchPcGameSuccess");
                // Client state is regenerated for the success metric, replacing the state captured
                // for the attempt.
                recordDetails.ClientStateDetails = _metricsAttributionModule.GenerateClientStateDetailsAndSetFirstTimeField(FirstTimeMetric.LaunchPcGameSucceeded, resetFirstTimeFlag: true);
                _recorderLogger.LogInstantEvent(BattlestarEventCode.BssPcLaunchGameSuccess, recordDetails);
                NotifyAppLaunched(packageName);

                return LaunchGameResult.Success;
            }
            catch (Exception exception)
            {
                _log.Error($"Error attempting to launch PC game {packageName}: {exception:full}");
                // Only a Win32Exception is mapped through its native error code; any other
                // exception is reported as InternalError.
                var failureReason = (exception as System.ComponentModel.Win32Exception) switch
                {
                    { } win32Exception => PcSessionUtils.GetLaunchGameFailureFromWin32Error(win32Exception.NativeErrorCode),
                    _ => LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.InternalError,
                };
                
                _log.Info($"({packageName}): Recording BssLaunchPcGameFailure with reason {failureReason}");

                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.BssPcLaunchGameFailure, (int)failureReason, recordDetails);
                // Only a Cancelled reason is reported as Cancelled to the caller; every other
                // failure becomes LaunchFailure.
                return failureReason == LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Cancelled
                    ? LaunchGameResult.Cancelled
                    : LaunchGameResult.LaunchFailure;
            }
        }

        public Task<LaunchGameResult> LaunchGameAsync(
            LaunchGameRequest launchGameRequest,
            RecordDetails recordDetails,
            IAccountController accountController,
            string executablePath,
            PmiPackageInfo pmiPackageInfo,
            string? arguments)
        {
            string packageName = launchGameRequest.PackageName;
            Task<LaunchGameResult> launchGameTask;
            // Holding the lock makes lookup and insertion one step, so two launches of the same
            // package in parallel end up sharing a single scope.
            using (Lock.On(_scopeMap))
            {
                if (_scopeMap.TryGetValue(launchGameRequest.PackageName, out var existingScope))
                {
                    _log.Info($"using existing scope to launch the game.");
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.BssDedupePcStartGameSuccess, recordDetails);
                    launchGameTask = existingScope.Scope.LaunchGameAsync();
                }
                else
                {
                    Guid sessionId = Guid.NewGuid();

                    // Declared before the call so the removal lambda can capture this exact scope.
                    // The pair-based TryRemove then deletes the entry only while it still maps to
                    // this scope.
                    IAdopted<IPcGameSessionScope>? scope = null;
                    scope = Adopt(_pcGameSessionFactory.Create(
                        sessionId,
                        launchGameRequest,
                        recordDetails,
                        accountController,
                        executablePath,
                        pmiPackageInfo,
                        arguments,

                        _pcGameSessionModuleState.SplitControl(
                            s => s.PcGameSessions[packageName],
                            new PcGameSessionState
                            {
                                SessionId = sessionId.ToString(),
                                PackageName = launchGameRequest.PackageName,
                                Starting = new(),
                            },
                            // Removes only this session: after a stop, a relaunch may already
                            // have mapped a new one under the same name.
                            (_, _) => _scopeMap.TryRemove(KeyValuePair.Create(packageName, scope!)))));
                    // The scope is added to the map before its launch starts, so a later call in
                    // this method finds it and reuses it.
                    _scopeMap.GetOrAdd(launchGameRequest.PackageName, scope);
                    // The launch task starts inside the lock but is not awaited here; callers
                    // await it after the lock is released.
                    launchGameTask = scope.Scope.LaunchGameAsync();
                }
            }
            return launchGameTask;
        }
        public async Task<bool> StopGameAsync(string packageName)
        {
            // Removing first means a launch that comes in during the stop creates a new scope
            // rather than reusing the one being stopped.
            if (!_scopeMap.TryRemove(packageName, out var sessionScope))
            {
                _log.Info($"No game session found for {packageName}");
                return false;
            }

            _log.Info($"Stopping game session for {packageName}");
            // Returns true once the scope's stop completes; a package with no entry returns false
            // without doing anything.
            await sessionScope.Scope.StopGameAsync();
            return true;
        }

        private void NotifyAppLaunched(string packageName)
        {
            // Exceptions thrown by handlers are only logged as a warning and are not passed back
            // to the launch.
            AppLaunched.TryInvoke(this, packageName, _ =>
            {
                _log.Warn($"Calling AppLaunched caused exceptions.");
            });
        }

        private async Task<bool> IsSessionTokenAllowedAsync(string packageName)
        {
            // Waits for the flags controller to become active, then splits the blocklist on commas
            // and matches whole names exactly. For example, "a,b" blocks "b", but "a, b" yields "
            // b" and does not.
            if (!(await WhenActive(_phenotypeModule.FlagsController).BlockingReturn(f => f.Flags.DynastyGameSessionFeature)).PrepareLaunchRpcPackageBlocklist.Split(',').Contains(packageName))
            {
                return true;
            }

            _log.Debug($"no session token, PrepareLaunch rpc blocked for {packageName}");
            return false;
        }
    }
}

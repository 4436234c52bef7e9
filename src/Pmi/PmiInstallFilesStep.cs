/*
 * Runs the install-files stage as one package-manager command sent through IPpmStepExecutor, then
 * records its outcome in the shared PcGameState observable. Library root and package name are read
 * from that state once, at construction. Before sending, it resets the active session's progress
 * to zero. The active session is the install session for a fresh install, or the update's install
 * session when updating. After the executor returns, it adds the elapsed time to the session
 * durations. On success it stores a Finished session with the launcher paths and copies the
 * version fields from the delivery info. The nested factory supplies the injected clock and icon
 * manager, and callers pass the per-operation arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <inheritdoc cref="IPmiOperation{TResult}"/>
    public sealed class PmiInstallFilesStep : IPmiOperation<PpmStepStatus>
    {
        private static readonly Google.Play.Games.Logging.Logger _log = Google
            .Play.Games.Logging.Logger.ForEnclosingType();

        /// <summary>
        /// Shared game state; every write goes through Mutate, and reads use GetCurrentState
        /// snapshots.
        /// </summary>
        private readonly Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> _pcGameState;
        private readonly IPpmStepExecutor _executor;
        private readonly Google.Hpe.Utils.Timing.IClock _clock;
        /// <summary>
        /// Captured once in the constructor, so later changes to LibraryRoot or PackageName in the
        /// state do not affect the command this step sends.
        /// </summary>
        private readonly string _libraryRoot;
        private readonly string _packageName;

        private readonly Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo _pmiInfo;
        private readonly Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata _gameMetadata;
        private readonly IPmiGameIconManager _pmiGameIconManager;
        /// <summary>
        /// Selects which session the local helpers read and write, and whether Installed is
        /// overwritten on success.
        /// </summary>
        private readonly bool _updating;
        private readonly bool _enableIntegrityCheck;

        [AutoFactory(
            ReturnType = typeof(IPmiOperation<PpmStepStatus>),
            FactoryBaseType = typeof(IFactory))]
        public PmiInstallFilesStep(
            [Injected] Google.Hpe.Utils.Timing.IClock clock,
            [Injected] IPmiGameIconManager pmiGameIconManager,
            IPpmStepExecutor executor,
            Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> pcGameState,
            Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo,
            Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata gameMetadata,
            bool updating,
            bool enableIntegrityCheck = false)
        {
            _executor = executor;
            _pcGameState = pcGameState;
            _clock = clock;
            _pmiGameIconManager = pmiGameIconManager;
            _pmiInfo = pmiInfo;
            _gameMetadata = gameMetadata;
            _updating = updating;
            _enableIntegrityCheck = enableIntegrityCheck;

            // The constructor reads the state, so the state must already carry the library root
            // and package name when the step is created.
            PcGameState currentState = pcGameState.GetCurrentState();
            _libraryRoot = currentState.LibraryRoot;
            _packageName = currentState.PackageName;
        }

        /// <summary>
        /// Takes only the per-operation arguments; the clock and icon manager come from the factory
        /// instance.
        /// </summary>
        public interface IFactory
        {
            IPmiOperation<PpmStepStatus> Create(
                IPpmStepExecutor executor,
                Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> pcGameState,
                Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo,
                Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata gameMetadata,
                bool updating,
                bool enableIntegrityCheck = false);
        }

        /// <summary>
        /// Holds the injected clock and icon manager and builds a new step for each Create call.
        /// </summary>
        public class Factory : IFactory
        {
            private readonly Google.Hpe.Utils.Timing.IClock _clock;
            private readonly IPmiGameIconManager _pmiGameIconManager;

            public Factory(
                Google.Hpe.Utils.Timing.IClock clock,
                IPmiGameIconManager pmiGameIconManager)
            {
                _clock = clock;
                _pmiGameIconManager = pmiGameIconManager;
            }

            public IPmiOperation<PpmStepStatus> Create(
                IPpmStepExecutor executor,
                Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> pcGameState,
                Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo,
                Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata gameMetadata,
                bool updating,
                bool enableIntegrityCheck = false)
            {
                return new PmiInstallFilesStep(
                    clock: _clock,
                    pmiGameIconManager: _pmiGameIconManager,
                    executor: executor,
                    pcGameState: pcGameState,
                    pmiInfo: pmiInfo,
                    gameMetadata: gameMetadata,
                    updating: updating,
                    enableIntegrityCheck: enableIntegrityCheck);
            }
        }

        public async Task<PpmStepStatus> ExecuteAsync()
        {
            // Built from the values captured at construction plus the integrity-check flag.
            PmiInstallFilesCommand installFilesCommand = new PmiInstallFilesCommand(
                _libraryRoot,
                _packageName,
                _pmiInfo,
                _gameMetadata,
                _enableIntegrityCheck
            );

            _log.Info($"executing install files PMI command", logItems: [
                ..installFilesCommand.DebugLogString().LogItems()]);

            PpmCommandRequest installFilesCommandRequest = new()
            {
                PpmInstallFilesCommand = installFilesCommand,
            };

            // In this PMI command, any progress event would be progress for launcher
            // installation. Reset state so that UI can know not to show installer progress.
            ResetInstallProgress();

            // Durations already on the session are kept so time adds up across runs. For example,
            // if a session shows 5000 ms and this step takes 2000 ms, both durations end at 7000
            // ms.
            PcGameInstallSession? sessionBeforeInstall = GetActiveInstallSession(
                _pcGameState.GetCurrentState());
            long previousSessionDuration = sessionBeforeInstall?.OperationDurationMs ?? 0;
            long previousInstallDuration = sessionBeforeInstall?.InstallDurationMs ?? 0;
            long startTimeMs = _clock.UtcNow.ToUnixTimeMilliseconds();

            // The first lambda picks the install-files status out of each command state. The
            // second returns it only once a launcher path is present, which is what counts as
            // completion. The result tuple pairs the step status with that completion state.
            var result = await _executor.ExecuteStepAsync(
                "install files",
                installFilesCommandRequest,
                (state) =>
                {
                    return state.InstallFilesCommandState?.InstallFilesStatusState;
                },
                (state) =>
                {
                    // A null state or an empty launcher path means the command has not reported
                    // completion yet, so null is returned.
                    if (string.IsNullOrEmpty(state?.LauncherPath))
                    {
                        return null;
                    }
                    else
                    {
                        _log.Info(
                        $"received install command completion response with details",
                        logItems:
                        [
                            $"launcher: {state.LauncherPath}",
                            $"installation root: {state.InstallationRootPath}",
                            $"wpk manifest: {state.WpkManifestPath}",
                            $"wpk manifest signature: {state.WpkManifestSignaturePath}",
                            $"version: {state.Version}",
                            $"finalize status: {state.FinalizeStatus}",
                        ]);

                        return state;
                    }
                });

            // Runs whatever the outcome, so failed or cancelled runs still add their elapsed time.
            IncrementOperationDurations();

            // Only the step status goes to the caller; the completion state in Item2 is recorded in
            // the session as Finished.
            if (result.Item1 == PpmStepStatus.Success && result.Item2 != null)
            {
                RecordInstalledFiles(result.Item2);
            }

            return result.Item1;

            // The finished session carries what finalize and launch read, and the state takes the
            // installed version, so the next update compares and patches against it. An update
            // keeps Installed (finalize does not run again), so its launch paths are replaced here,
            // or the not yet finalized install session's properties are.
            void RecordInstalledFiles(InstallFilesStatusState installed)
            {
                using (_pcGameState.Mutate(out var state))
                {
                    // ElevationRequiredForFinalize is true only when the command reported
                    // FinalizeStatus ElevationRequired.
                    var finished = new PcGameInstallSession.Types.Finished
                    {
                        Status = PcGameInstallSession.Types.Finished.Types.Status.Success,
                        PackageProperties = new()
                        {
                            LauncherPath = installed.LauncherPath,
                            InstallationRootPath = installed.InstallationRootPath,
                            WpkManifestPath = installed.WpkManifestPath,
                            WpkManifestSignaturePath = installed.WpkManifestSignaturePath,
                            Arguments = { installed.Arguments },
                            ElevationRequiredForFinalize = installed.FinalizeStatus == InstallFilesStatusState.Types.FinalizeStatus.ElevationRequired,
                        }
                    };
                    // With no active session, only the version fields below are written.
                    var session = GetActiveInstallSession(state);
                    if (session != null)
                    {
                        session.Finished = finished;
                    }

                    // Null version name or hash becomes an empty string, because protobuf string
                    // fields do not accept null.
                    state.VersionName = _pmiInfo.VersionName ?? "";
                    state.VersionCode = _pmiInfo.VersionCode;
                    state.RepresentativeHash = _pmiInfo.RepresentativeHash ?? "";
                    if (_updating && state.Installed != null)
                    {
                        state.Installed.LauncherPath = installed.LauncherPath;
                        state.Installed.InstallationRootPath = installed.InstallationRootPath;
                        state.Installed.WpkManifestPath = installed.WpkManifestPath;
                        state.Installed.WpkManifestSignaturePath = installed.WpkManifestSignaturePath;
                        // Clear before Add replaces the old argument list instead of appending to
                        // it.
                        state.Installed.Arguments.Clear();
                        state.Installed.Arguments.Add(installed.Arguments);
                    }
                    else if (_updating && state.InstallSession?.Finished != null)
                    {
                        state.InstallSession.Finished = finished.Clone();
                    }
                }
            }

            // Returns null when updating without an UpdateSession, and each caller skips its
            // change in that case.
            PcGameInstallSession GetActiveInstallSession(Google.Play.Games.Service.PcGameLibrary.Api.PcGameState state)
            {
                return _updating ? state.UpdateSession?.UpdateInstallSession : state.InstallSession;
            }

            // Replaces the session's current phase with Installing at 0 percent; with no active
            // session nothing changes.
            void ResetInstallProgress()
            {
                using (_pcGameState.Mutate(out var state))
                {
                    var session = GetActiveInstallSession(state);
                    if (session != null)
                    {
                        session.Installing = new PcGameInstallSession.Types.Installing()
                        {
                            InstallPercentage = 0.0
                        };
                    }
                }
            }

            // Note: this function will effectively increment the time spent in stage
            // after the step has been completed.
            void IncrementOperationDurations()
            {
                using (_pcGameState.Mutate(out var state))
                {
                    var session = GetActiveInstallSession(state);
                    if (session != null)
                    {
                        // Both durations get the same delta. If the step started at 10000 ms and
                        // ends at 13000 ms, 3000 ms is added to each captured previous value.
                        var currentTime = _clock.UtcNow.ToUnixTimeMilliseconds();
                        session.OperationDurationMs = previousSessionDuration + (currentTime - startTimeMs);
                        session.InstallDurationMs = previousInstallDuration + (currentTime - startTimeMs);
                    }
                }
            }
        }
    }
}

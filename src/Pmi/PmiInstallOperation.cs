/*
 * Runs a fresh install as three steps in order: download the full package, install files, then
 * clean up. All three share one executor and the same game-state observable. Before the first
 * step, it replaces the install session with a new Pending one. Between download and install, it
 * resets the start timestamp and Pending phase. The first failing step triggers the invalidate
 * callback with an installation-failed reason and makes the method return false. Only a full run
 * logs the install-success event and returns true.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Google.Hpe.Utils.Timing;
using System.Linq;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <inheritdoc cref="IPmiOperation{TResult}"/>
    public sealed class PmiInstallOperation : IPmiOperation<bool>
    {
        private static readonly Google.Play.Games.Logging.Logger _log = Google
            .Play.Games.Logging.Logger.ForEnclosingType();
        /// <summary>
        /// Factories build each step per operation, passing this operation's executor and state.
        /// </summary>
        private readonly PmiDownloadStep.IFactory _downloadStepFactory;
        private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
        private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
        private readonly Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo _pmiInfo;
        private readonly Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata _gameMetadata;
        private readonly IRecorderLogger _recorderLogger;
        private readonly RecordDetails _recordDetails;
        /// <summary>
        /// Invoked with an installation-failed reason on each failure path before returning false.
        /// </summary>
        private readonly Action<IScopeInvalidationReason> _invalidateCallback;
        private readonly bool _enableIntegrityCheck;
        private readonly Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> _pcGameState;
        private readonly Google.Hpe.Utils.Timing.IClock _clock;
        private readonly IPpmStepExecutor _executor;

        public PmiInstallOperation(
            PmiDownloadStep.IFactory downloadStepFactory,
            PmiInstallFilesStep.IFactory installFilesStepFactory,
            PmiCleanupStep.IFactory cleanupStepFactory,
            Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo,
            Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GameMetadata gameMetadata,
            IRecorderLogger recorderLogger,
            RecordDetails recordDetails,
            Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> pcGameState,
            Google.Hpe.Utils.Timing.IClock clock,
            IPpmStepExecutor executor,
            Action<IScopeInvalidationReason> invalidateCallback,
            bool enableIntegrityCheck)
        {
            _downloadStepFactory = downloadStepFactory;
            _installFilesStepFactory = installFilesStepFactory;
            _cleanupStepFactory = cleanupStepFactory;
            _pmiInfo = pmiInfo;
            _gameMetadata = gameMetadata;
            _recorderLogger = recorderLogger;
            _recordDetails = recordDetails;
            _pcGameState = pcGameState;
            _clock = clock;
            _executor = executor;
            _invalidateCallback = invalidateCallback;
            _enableIntegrityCheck = enableIntegrityCheck;
        }

        /// <inheritdoc cref="IPmiOperation{TResult}.ExecuteAsync"/>
        public async Task<bool> ExecuteAsync()
        {
            // Uses the full download info, not a patch, and updating false so the step works on
            // InstallSession.
            var downloadStep = _downloadStepFactory.Create(
                _executor,
                _pcGameState,
                _pmiInfo.FullDownloadInfo.DownloadUrl.AbsoluteUri, _pmiInfo.FullDownloadInfo.Size,
                _pmiInfo.VersionName, updating: false);

            // Created up front with the others, but it only runs if the download succeeds.
            var installFilesStep = _installFilesStepFactory.Create(
                _executor,
                _pcGameState,
                _pmiInfo,
                _gameMetadata,
                updating: false,
                _enableIntegrityCheck);

            // Cleanup runs its command through the same executor.
            var cleanupStep = _cleanupStepFactory.Create(
                _executor, _pcGameState);
            // State in pcGameState must reflect the install in progress, separate from any
            // installed state from prior install or update. UI will take cues from this state.
            this.SetPcGameStatePending();

            // The second tuple element is not used here.
            var (downloadResult, _) = await downloadStep.ExecuteAsync();
            // Any status other than Success stops the install and invalidates the scope (a pause,
            // cancel or shutdown has already invalidated it, and its reason stays).
            if (downloadResult != PpmStepStatus.Success)
            {
                _invalidateCallback(new PcGameInstallationFailedReason());
                return false;
            }
            _log.Info($"download files state complete, resetting state for install files since they are sequential steps of the install command", logItems:
            [
                $"download files result state: {downloadResult}"
            ]);

            // Download and install both track time on the same InstallSession, so it is returned
            // to Pending with a fresh start timestamp before the install step runs.
            ResetPcGameStateForResumption();

            var installFilesResult = await installFilesStep.ExecuteAsync();
            if (installFilesResult != PpmStepStatus.Success)
            {
                _invalidateCallback(new PcGameInstallationFailedReason());
                return false;
            }
            _log.Info($"install files state complete", logItems:
            [
                $"install files result state: {installFilesResult}"
            ]);

            var cleanupResult = await cleanupStep.ExecuteAsync();
            // The cleanup step ignores the command's status; it returns false only on an exception.
            if (!cleanupResult)
            {
                _invalidateCallback(new PcGameInstallationFailedReason());
                return false;
            }
            // For install we don't have to do anything different if the cleanup fails since it will still be in the right state.
            _log.Info($"cleanup step complete",
                logItems:
                [
                    $"result: {cleanupResult}"
                ]);

            _log.Info($"install success!");
            // Recorded only on this path; the failure returns above log no metrics event here.
            _recorderLogger.LogInstantEvent(BattlestarEventCode.GAME_INSTALL_SUCCESS, _recordDetails);
            return true;
        }

        /// <summary>
        /// Replaces any existing InstallSession entirely, zeroing its durations, so leftovers from
        /// an earlier attempt are discarded.
        /// </summary>
        private void SetPcGameStatePending()
        {
            using (_pcGameState.Mutate(out var state))
            {
                state.InstallSession = new Google.Play.Games.Service.PcGameLibrary.Api.PcGameInstallSession()
                {
                    Pending = new Google.Play.Games.Service.PcGameLibrary.Api.PcGameInstallSession.Types.Pending(),
                    StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
                    // After timers are moved to the gscore,
                    // these will be basically unused.
                    OperationDurationMs = 0,
                    DownloadDurationMs = 0,
                    InstallDurationMs = 0
                };
            }
        }

        /// <summary>
        /// Unlike SetPcGameStatePending, this keeps the accumulated durations and only resets the
        /// start timestamp and phase. It does nothing if there is no InstallSession.
        /// </summary>
        private void ResetPcGameStateForResumption()
        {
            using (_pcGameState.Mutate(out var state))
            {
                if (state.InstallSession != null)
                {
                    state.InstallSession.StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
                    state.InstallSession.Pending = new Google.Play.Games.Service.PcGameLibrary.Api.PcGameInstallSession.Types.Pending();
                }
            }
        }
    }
}

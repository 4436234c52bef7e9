/*
 * Updates an already installed PC game by trying a delta patch first and falling back to a full
 * download and install. ExecuteAsync checks the delivery info and that no play session is running,
 * then ExecuteInternalAsync either resumes the update session stored in the observable game state
 * or starts a fresh one. The stored DownloadType picks the resumed path: Full goes straight to the
 * full flow, and Patch goes through the patch flow again. Patch downloads are retried on
 * configured retriable errors with a linear backoff. A failed patch download or install leads to
 * cleanup and a new session before the full flow, while a missing patch goes to the full flow
 * directly. The download, install and cleanup steps share the game state observable, and every
 * telemetry event reads the same RecordDetails instance, which the flow fills in as it goes.
 */
using Google.Hpe.Utils;
using Google.Hpe.Utils.Lock;
using Google.Hpe.Utils.Timing;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WpkDeliveryInfo = Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo;
using Object = System.Object;
using HashSet = System.Collections.Generic.HashSet<int>;
using Logger = Google.Play.Games.Logging.Logger;
using static Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types;
using static Google.Play.Games.Service.PcGameLibrary.Api.PcGameInstallSession.Types;
using static Google.Play.Games.Service.PcGameLibrary.Api.PcGameUpdateSession.Types;
using static Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <summary>
    /// The private flow methods rely on _recordDetails and _pmiInfo, which only ExecuteAsync sets,
    /// so they are valid only after ExecuteAsync has passed its validation.
    /// </summary>
    public sealed class PmiAdaptiveUpdateOperation : IPmiOperation<bool> {
        /// <summary>
        /// Holds the injected step factories and clock, and passes each per-update argument
        /// unchanged to the constructor.
        /// </summary>
        public class Factory : IFactory
        {
            private readonly PmiDownloadStep.IFactory _downloadStepFactory;
            private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
            private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
            private readonly IClock _clock;

            public Factory(
                PmiDownloadStep.IFactory downloadStepFactory,
                PmiInstallFilesStep.IFactory installFilesStepFactory,
                PmiCleanupStep.IFactory cleanupStepFactory,
                IClock clock)
            {
                _downloadStepFactory = downloadStepFactory;
                _installFilesStepFactory = installFilesStepFactory;
                _cleanupStepFactory = cleanupStepFactory;
                _clock = clock;
            }

            public IPmiOperation<bool> Create(
                WpkDeliveryInfo? wpkInfo,
                GameMetadata gameMetadata,
                IRecorderLogger recorderLogger,
                MutableProtoObservable<PcGameState> pcGameState,
                IPpmStepExecutor executor,
                string packageName,
                bool isSessionRunning,
                IPhenotypeFlagsController phenotypeFlagsController)
            {
                return new PmiAdaptiveUpdateOperation(
                    _downloadStepFactory,
                    _installFilesStepFactory,
                    _cleanupStepFactory,
                    _clock,
                    wpkInfo,
                    gameMetadata,
                    recorderLogger,
                    pcGameState, executor,
                    packageName,
                    isSessionRunning,
                    phenotypeFlagsController);
            }
        }

        /// <summary>
        /// Lets callers create one operation per update request, supplying the delivery info, state
        /// and executor for that package.
        /// </summary>
        public interface IFactory
        {
            IPmiOperation<bool> Create(
                WpkDeliveryInfo? wpkInfo,
                GameMetadata gameMetadata,
                IRecorderLogger recorderLogger,
                MutableProtoObservable<PcGameState> pcGameState,
                IPpmStepExecutor executor,
                string packageName,
                bool isSessionRunning,
                IPhenotypeFlagsController phenotypeFlagsController);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Rebuilt on each ExecuteAsync call. Later steps mutate it, for example by setting
        /// ReasonForFullDownloadAttempt, so every event logged afterwards carries those details.
        /// </summary>
        private RecordDetails _recordDetails;

        /// <summary>
        /// Set from _wpkInfo once validation succeeds. The install steps read this field, not the
        /// pmiInfo parameter; the shown calls pass the same object to both.
        /// </summary>
        private WpkDeliveryInfo.PmiWpkDeliveryInfo _pmiInfo;
        
        private readonly WpkDeliveryInfo? _wpkInfo;
        private readonly GameMetadata _gameMetadata;
        private readonly MutableProtoObservable<PcGameState> _pcGameState;
        private readonly string _packageName;
        private readonly IRecorderLogger _recorderLogger;

        private readonly PmiDownloadStep.IFactory _downloadStepFactory;
        private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
        private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
        private readonly IPpmStepExecutor _executor;
        private readonly IClock _clock;
        private readonly bool _isSessionRunning;
        private readonly IPhenotypeFlagsController _phenotypeFlagsController;
        /// <summary>
        /// Used when the flags define no retriable errors: an HTTP error with code 500, 502, 503 or
        /// 504 allows another patch download attempt. This one static instance is returned as is by
        /// GetRetriableErrorsConfig, so callers must only read it.
        /// </summary>
        private static readonly Dictionary<Int32, HashSet> _defaultRetriableErrors = new()
            {
                { PpmCommandError.HttpErrorFieldNumber, [500, 502, 503, 504] }
            };

        /// <summary>
        /// pcGameState, packageName and phenotypeFlagsController are checked with Require. The
        /// remaining arguments are stored as given, and wpkInfo may be null because ExecuteAsync
        /// reports that case as a failure.
        /// </summary>
        [AutoFactory(
                 ReturnType = typeof(IPmiOperation<bool>),
                 FactoryBaseType = typeof(IFactory)
        )]
        public PmiAdaptiveUpdateOperation(
            [Injected] PmiDownloadStep.IFactory downloadStepFactory,
            [Injected] PmiInstallFilesStep.IFactory installFilesStepFactory,
            [Injected] PmiCleanupStep.IFactory cleanupStepFactory,
            [Injected] IClock clock,
            WpkDeliveryInfo? wpkInfo,
            GameMetadata gameMetadata,
            IRecorderLogger recorderLogger,
            MutableProtoObservable<PcGameState> pcGameState,
            IPpmStepExecutor executor,
            string packageName,
            bool isSessionRunning,
            IPhenotypeFlagsController phenotypeFlagsController)
        {
            _downloadStepFactory = downloadStepFactory;
            _installFilesStepFactory = installFilesStepFactory;
            _cleanupStepFactory = cleanupStepFactory;
            _clock = clock;
            _wpkInfo = wpkInfo;
            _gameMetadata = gameMetadata;
            _recorderLogger = recorderLogger;
            _pcGameState = Require.NotNull(pcGameState);
            _executor = executor;
            _packageName = Require.NotEmpty(packageName);
            _isSessionRunning = isSessionRunning;
            _phenotypeFlagsController = Require.NotNull(phenotypeFlagsController);
        }

        /// <summary>
        /// Returns true only when the flow ends in Success. Every false result is either a logged
        /// failure or a pause or interruption whose session is kept for a later resume.
        /// </summary>
        public async Task<bool> ExecuteAsync()
        {
            _recordDetails = new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = _packageName,
                    Platform = GamePlatform.PcDirectLaunch
                },
                PmiUpdateDetails = new PmiUpdateDetails
                {
                    AttemptNumber = 1
                },
            };
            // The pattern fails when _wpkInfo is null or its PmiInfo is null, and both cases are
            // reported as an invalid response.
            if (_wpkInfo is not { PmiInfo: { } pmiInfo })
            {
                _log.Error($"update failed; invalid wpk delivery details");
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, 
                    (long)PcGameUpdateFailure.PmiApiFailureRepeatedlyInvalidResponse, _recordDetails);
                return false;
            }
            _pmiInfo = pmiInfo;
            // The version fields are filled in before the running-session check, so that failure
            // event and all later events carry the target version.
            _recordDetails.PackageDetails.VersionString = pmiInfo.VersionName;
            _recordDetails.PackageDetails.VersionCode = (int)pmiInfo.VersionCode;
            
            if (_isSessionRunning)
            {
                _log.Error($"cannot update, game play session already running");
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, 
                    (long)PcGameUpdateFailure.PmiAppAlreadyRunning,_recordDetails);
                return false;
            }
            
            var result = await ExecuteInternalAsync();
            switch (result)
            {
                case UpdateFlowResult.Success:
                    _log.Info($"update complete");
                    // This must be read before ClearUpdateSession, which sets UpdateSession to
                    // null and would make the duration 0.
                    long updateDuration = _pcGameState.GetCurrentState().UpdateSession?
                        .UpdateInstallSession?.OperationDurationMs ?? 0;
                    _log.Info($"Overall update operation completed in {updateDuration} ms.");
                    ClearUpdateSession();
                    // Cleanup runs only after the session has been cleared, so a later run finds
                    // no session to resume.
                    await _cleanupStepFactory.Create(
                        _executor, _pcGameState).ExecuteAsync();
                    return true;
                
                case UpdateFlowResult.Interrupted:
                case UpdateFlowResult.Paused:
                    _log.Warn($"update {result}; resuming is possible.");
                    return false; // Session state remains in PcGameState.
                
                // These cases should be handled *inside* this method
                // by falling back or handling the failure before returning.
                case UpdateFlowResult.FallbackToFullDownload:
                case UpdateFlowResult.PatchUnavailableOrCorrupted:
                    throw new InvalidOperationException(
                            "Not a valid result at this point, it should have been handled in PmiAdaptiveUpdateOperation.");
                
                case UpdateFlowResult.FatalFailure:
                default:
                    _log.Error($"update failed with result: {result}");
                    // Clearing the session on a fatal result makes the next run take the fresh
                    // path instead of resuming a failed one.
                    ClearUpdateSession();
                    return false;
            }
        }
        
        /// <summary>
        /// Chooses between resuming and starting fresh from the persisted session's DownloadType. A
        /// session of any other type, or no session at all, is discarded and replaced.
        /// </summary>
        private async Task<UpdateFlowResult> ExecuteInternalAsync()
        {
            var updateSession = _pcGameState.GetCurrentState().UpdateSession;
            // Flow when resuming a download
            if (updateSession?.DownloadType == UpdateDownloadType.Full) 
            {
                _log.Info($"Resuming update for {_packageName}: Continuing FULL download.");
                _recordDetails.PmiUpdateDetails.ReasonForFullDownloadAttempt = ReasonForFullDownloadAttempt.ResumedExistingSession;
                // Restarts the timestamp and pending state of the existing install session before
                // the full flow is entered again.
                ResetUpdateSessionForResumption();
                return await PerformFullUpdateAsync(_pmiInfo, _gameMetadata);
            }
            
            // A resumed patch runs the whole patch attempt again with the existing session,
            // including the fallback rules, so it can still end in a full download.
            if (updateSession?.DownloadType == UpdateDownloadType.Patch) 
            {
                _log.Info($"Resuming PATCH update for {_packageName}.");
                ResetUpdateSessionForResumption();
                return await UpdateWithPatchOrFullFallbackAsync(_pmiInfo, _gameMetadata);
            }
            
            // Fresh update flow
            _log.Info($"Resetting session (Type: {updateSession?.DownloadType}) for fresh PATCH attempt.");
            // Cleanup runs before the session is cleared and recreated, so the new patch attempt
            // starts from a cleaned state.
            await _cleanupStepFactory.Create(_executor, _pcGameState).ExecuteAsync();
            ClearUpdateSession();
            // This fails when the game is not fully installed, because an update needs an existing
            // installation.
            if (!TrySetPcGameUpdateStarted())
            {
                _log.Error($"Failed to initialize update session for {_packageName}.");
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, 
                    (long)PcGameUpdateFailure.PmiOperationStateCorrupted, _recordDetails);
                return UpdateFlowResult.FatalFailure;
            }
            return await UpdateWithPatchOrFullFallbackAsync(_pmiInfo, _gameMetadata);
        }

        /// <summary>
        /// Turns the two fallback results into a full update, so callers only ever receive Success,
        /// Interrupted, Paused or FatalFailure.
        /// </summary>
        private async Task<UpdateFlowResult> UpdateWithPatchOrFullFallbackAsync(
            WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo, GameMetadata gameMetadata)
        {
            UpdateFlowResult result = await TryUpdateWithPatchAsync(pmiInfo, gameMetadata);

            if (result == UpdateFlowResult.FallbackToFullDownload)
            {
                // After a failed patch, the old session is cleared, leftovers are cleaned up and a
                // new session is created, so the full download starts with a fresh timestamp.
                ClearUpdateSession();
                await _cleanupStepFactory.Create(
                    _executor, _pcGameState).ExecuteAsync();
                if (!TrySetPcGameUpdateStarted())
                {
                    _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, 
                        (long)PcGameUpdateFailure.PmiOperationStateCorrupted, _recordDetails);
                    return UpdateFlowResult.FatalFailure;
                }
                return await HandleFullUpdateFallbackAsync(pmiInfo, gameMetadata);
            }
            // When no patch exists, nothing was downloaded, so the current session is reused
            // without cleanup.
            if (result == UpdateFlowResult.PatchUnavailableOrCorrupted)
            {
                _recordDetails.PmiUpdateDetails.ReasonForFullDownloadAttempt = ReasonForFullDownloadAttempt.NoPatchAvailable;
                return await HandleFullUpdateFallbackAsync(pmiInfo, gameMetadata);
            }
            return result;
        }

        /// <summary>
        /// Gives PatchUnavailableOrCorrupted when no usable patch exists, FallbackToFullDownload
        /// when a patch download or install fails, and FatalFailure when either step is canceled.
        /// </summary>
        private async Task<UpdateFlowResult> TryUpdateWithPatchAsync(
            WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo, GameMetadata gameMetadata)
        {
            if (pmiInfo.PatchDownloadInfo is not { } patchDownloadInfo)
            {
                _log.Info($"No delta patch available for {_packageName}.");
                return UpdateFlowResult.PatchUnavailableOrCorrupted;
            }
            // A null download URL and an empty URI string are both treated as a corrupted patch.
            if (string.IsNullOrEmpty(patchDownloadInfo.DownloadUrl?.AbsoluteUri))
            {
                _log.Warn($"Patch data for {_packageName} is invalid; skipping patch attempt");
                return UpdateFlowResult.PatchUnavailableOrCorrupted;
            }
             
            _recorderLogger.LogInstantEvent(BattlestarEventCode.PmiClientUpdatingWithDeltaPatchAttempted, _recordDetails);
            var patchIdentifier = patchDownloadInfo.PatchIdentifier;
            _log.Info($"Delta patch found for {_packageName}: " +
                         $"{patchIdentifier?.BaseVersion?.VersionCode}",
                         $" -> {patchIdentifier?.TargetVersion?.VersionCode}." +
                         "Attempting patch download and install.");
            // Set download type to PATCH before download for correct download behavior
            _log.Info($"Setting session to PATCH type for {_packageName}.");
            // The type is stored before the download starts, so if the download is interrupted the
            // next run resumes it through the Patch branch.
            _pcGameState.Mutate(s =>
            {
                if (s.UpdateSession != null)
                {
                    s.UpdateSession.DownloadType = UpdateDownloadType.Patch;
                }
                else
                {
                    _log.Warn($"UpdateSession null when setting type to PATCH for {_packageName}");
                }

                return true;
            });

            // Passing isPatch as true is what enables retries in AttemptDownloadAsync.
            var downloadStatus = await AttemptDownloadAsync(
                                    patchDownloadInfo.DownloadUrl.AbsoluteUri,
                                    patchDownloadInfo.Size,
                                    pmiInfo.VersionName,
                                    true);
  
            switch (downloadStatus)
            {
                case PpmStepStatus.Interrupted:
                case PpmStepStatus.Paused:
                    _log.Warn($"Patch download {downloadStatus} for {_packageName}.");
                    return ToInterruptedOrPausedResult(downloadStatus);
                    
                case PpmStepStatus.Canceled:
                    _log.Info($"Patch download canceled for {_packageName}.");
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.PcGameInstallUpdateCanceled, _recordDetails);
                    _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, 
                        (long)PcGameUpdateFailure.PmiPatchingDownloadCanceled, _recordDetails);
                    return UpdateFlowResult.FatalFailure;
                
                // Any status other than success, interruption, pause or cancel, including Failure,
                // leads to the full-download fallback.
                case not PpmStepStatus.Success:
                    _log.Warn($"Patch download failed for {_packageName}. Falling back to full download/install.");
                    return UpdateFlowResult.FallbackToFullDownload;

                case PpmStepStatus.Success:
                    // The integrity check runs only when the flag is present and set. A missing
                    // feature block leaves it off.
                    PpmStepStatus installStatus = await _installFilesStepFactory.Create(
                                                        _executor, _pcGameState, _pmiInfo, gameMetadata,
                                                        true, _phenotypeFlagsController?.Flags.PmiClientFeature?.EnablePmiInstallIntegrityCheck ?? false)
                                                    .ExecuteAsync();
                    switch (installStatus)
                    {
                        case PpmStepStatus.Success:
                            _recorderLogger.LogInstantEventWithMetric(
                                BattlestarEventCode.PmiClientDeltaPatchingExecutableSucceeded,
                                _pcGameState.GetCurrentState().UpdateSession?.UpdateInstallSession?
                                    .InstallDurationMs ?? 0, _recordDetails);
                            _log.Info($"Patch update completed successfully for {_packageName}.");
                            return UpdateFlowResult.Success;
                    
                        case PpmStepStatus.Interrupted:
                        case PpmStepStatus.Paused:
                            _log.Warn($"Patch install {installStatus} for {_packageName}.");
                            return ToInterruptedOrPausedResult(installStatus);
                
                        case PpmStepStatus.Canceled:
                            _log.Info($"Patch install canceled for {_packageName}.");
                            _recorderLogger.LogInstantEvent(BattlestarEventCode.PcGameInstallUpdateCanceled, _recordDetails);
                            _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed,
                                (long)PcGameUpdateFailure.PmiPatchingInstallExecutableCanceled, _recordDetails);
                            return UpdateFlowResult.FatalFailure;
                
                        // Any install status other than success, interruption, pause or cancel is
                        // logged as a patching failure, and the reason is recorded before falling
                        // back.
                        default: 
                            _recorderLogger.LogInstantEvent(BattlestarEventCode.PmiClientDeltaPatchingExecutableFailed, _recordDetails);
                            _log.Warn($"Patch install failed for {_packageName}. Falling back to full download/install.");
                            _recordDetails.PmiUpdateDetails.ReasonForFullDownloadAttempt =
                                ReasonForFullDownloadAttempt.PatchingFailed;
                            return UpdateFlowResult.FallbackToFullDownload;
                    }
            }
        }

        /// <summary>
        /// Runs the download step until it succeeds or a retry is not allowed, and returns the
        /// status of the last attempt. The retry count is the total number of attempts. With a
        /// count of 3 and retriable errors each time, attempt 1 waits 500 ms, attempt 2 waits 1000
        /// ms, and attempt 3 stops because 3 &lt; 3 is false.
        /// </summary>
        private async Task<PpmStepStatus> AttemptDownloadAsync(string downloadUrl,
            Int64 downloadSize, string version, Boolean isPatch)
        {
            // One step instance is created and executed again on each attempt.
            var downloadStep = _downloadStepFactory.Create(_executor, _pcGameState,
                downloadUrl, downloadSize, version, updating: true);
            
            PpmStepStatus downloadStatus;
            Int32 attemptCount = 0;
            Int32 retryMaxCount = GetDownloadRetryMaxCount(isPatch);
            var retriableErrorsConfig = GetRetriableErrorsConfig();
            
            do
            {
                (downloadStatus, PpmCommandError error) = await downloadStep.ExecuteAsync();
                if (downloadStatus == PpmStepStatus.Success)
                {
                    return downloadStatus;
                }
                attemptCount++;
                
                // Full downloads never retry, whatever the configured count, because isPatch is
                // false.
                if (isPatch && attemptCount < retryMaxCount && IsErrorRetriable(error, retriableErrorsConfig))
                {
                    _log.Info($"Download attempt failed with a retriable error. Attempt #{attemptCount}");
                    // The delay grows linearly with the number of failed attempts, by 500 ms each
                    // time.
                    await _clock.Delay(TimeSpan.FromMilliseconds(500.0 * attemptCount)); // Backoff 
                    continue;
                }
                break;
            } while (true);
            
            return downloadStatus;
        }

        /// <summary>
        /// Full downloads return 1 so they get a single attempt, which matches the isPatch check in
        /// the retry loop.
        /// </summary>
        private Int32 GetDownloadRetryMaxCount(Boolean isPatch)
        {
            // Without the PmiClientFeature flags the count is 0, so a patch download is tried once.
            return isPatch ? _phenotypeFlagsController.Flags.PmiClientFeature?.DeltaPatchDownloadRetryCount ?? 0 : 1;
        }

        /// <summary>
        /// Builds a map from a PpmCommandError oneof field number to the sub-error codes allowed
        /// for that kind of error. It returns the static default when the flags supply no errors.
        /// </summary>
        private Dictionary<Int32, HashSet> GetRetriableErrorsConfig()
        {
            var retriableErrors = new Dictionary<Int32, HashSet>();
            
            Features.Types.PmiClientFeature.Types.RetriableErrors retriableErrorsFromPhenotype
                = _phenotypeFlagsController.Flags.PmiClientFeature?.PatchDownloadRetriableErrors;
            // A configured but empty list counts as absent, so the defaults still apply.
            if (retriableErrorsFromPhenotype is null || retriableErrorsFromPhenotype.Errors.Count == 0)
            {
                return _defaultRetriableErrors;
            }
            
            foreach (var error in retriableErrorsFromPhenotype.Errors)
            {
                // An entry with the same field number as an earlier one replaces it. An entry with
                // no sub-codes gives an empty set, which IsErrorRetriable treats as any sub-error
                // of that kind.
                retriableErrors[error.ErrorFieldNumber] = new HashSet(error.SubErrorCodes);
            }
            return retriableErrors;
        }

        /// <summary>
        /// Returns false when there is no error. Example with the defaults: HttpError 503 is
        /// retriable, HttpError 404 is not, and an error of any other kind is not.
        /// </summary>
        private Boolean IsErrorRetriable(PpmCommandError error, Dictionary<Int32, HashSet> retriableErrorsConfig)
        {
            if (error is null || error.ErrorCase == PpmCommandError.ErrorOneofCase.None)
            {
                return false;
            }
             
            // The protobuf oneof case enum value equals the field number, so the cast matches keys
            // such as HttpErrorFieldNumber.
            if (retriableErrorsConfig.TryGetValue((Int32)error.ErrorCase, out var allowedSubErrors))
            {
                if (allowedSubErrors.Count == 0)
                {
                    return true;   
                }
                
                // Sub-codes are only compared for HTTP errors. Any other kind of error with a
                // non-empty set falls through to false.
                if (error.ErrorCase == PpmCommandError.ErrorOneofCase.HttpError)
                {
                    return allowedSubErrors.Contains(error.HttpError.ErrorCode);
                }
            }
             
            return false;
        }

        private async Task<UpdateFlowResult> HandleFullUpdateFallbackAsync(
            WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo, GameMetadata gameMetadata)
        {
            _log.Info($"Falling back to full download for {_packageName}");
            // Storing Full lets an interrupted full download resume through the Full branch of
            // ExecuteInternalAsync. Without a session, nothing is stored.
            _pcGameState.Mutate(s =>
            {
                if (s.UpdateSession != null)
                {
                    s.UpdateSession.DownloadType = UpdateDownloadType.Full;
                }

                return true;
            });

            return await PerformFullUpdateAsync(pmiInfo, gameMetadata);
        }

        /// <summary>
        /// Downloads and then installs the full package. It returns FatalFailure on failure or
        /// cancel, Interrupted or Paused when the step stops, and Success for any other status.
        /// </summary>
        private async Task<UpdateFlowResult> PerformFullUpdateAsync(
            WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo, GameMetadata gameMetadata)
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.PmiClientStartingFullUpdate, _recordDetails);
            _log.Info($"Initiating full download and install for {_packageName} update.");

            // Passing isPatch as false gives the full download exactly one attempt.
            var fullDownloadStatus = await AttemptDownloadAsync(
                pmiInfo.FullDownloadInfo.DownloadUrl.AbsoluteUri, pmiInfo.FullDownloadInfo.Size,
                pmiInfo.VersionName, false);
            
            // A failure and a cancel log different events but report the same failure descriptor,
            // and both end the flow.
            if (fullDownloadStatus == PpmStepStatus.Failure || fullDownloadStatus == PpmStepStatus.Canceled)
            {
                _log.Error($"update failed; Full download for new version failed.");
                if (fullDownloadStatus == PpmStepStatus.Canceled)
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.PcGameInstallUpdateCanceled, _recordDetails);
                }
                else
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.PmiClientUpdatingWithNonDeltaDownloadFailed, _recordDetails);
                }
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, (long)PcGameUpdateFailure.PmiPatchingDownloadCanceled, _recordDetails);
                return UpdateFlowResult.FatalFailure; 
            }
            
            // The session is kept here, so ExecuteAsync leaves it in place for a later resume.
            if (fullDownloadStatus.IsInterruptedOrPaused())
            {
                _log.Warn($"Full download {fullDownloadStatus} for {_packageName}. Resuming is possible.");
                return ToInterruptedOrPausedResult(fullDownloadStatus);
            }
            
            // The metric is the download duration stored in the session, or 0 when no install
            // session exists.
            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.PmiClientUpdatingWithNonDeltaDownloadSucceeded,
                _pcGameState.GetCurrentState().UpdateSession?.UpdateInstallSession?.DownloadDurationMs ?? 0, _recordDetails);
            
            _log.Info($"Starting full installation...");
            PpmStepStatus installStatus = await 
                _installFilesStepFactory.Create(_executor, _pcGameState, _pmiInfo, gameMetadata, true, 
                    _phenotypeFlagsController?.Flags.PmiClientFeature?.EnablePmiInstallIntegrityCheck ?? false).ExecuteAsync();

            // The same pattern as the download: distinct events for a cancel and a failure, with
            // one shared descriptor.
            if (installStatus == PpmStepStatus.Failure || installStatus == PpmStepStatus.Canceled)
            {
                _log.Error($"update failed; Full install for new version failed.");
                if (installStatus == PpmStepStatus.Canceled)
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.PcGameInstallUpdateCanceled, _recordDetails);
                }
                else
                {
                    _recorderLogger.LogInstantEvent(BattlestarEventCode.PmiClientUpdatingWithNonDeltaInstallFailed, _recordDetails);
                }
                _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcGameUpdateFailed, (long)PcGameUpdateFailure.PmiPatchingInstallExecutableCanceled, _recordDetails);
                return UpdateFlowResult.FatalFailure;
            }
            
            if (installStatus.IsInterruptedOrPaused())
            {
                _log.Warn($"Full install {installStatus} for {_packageName}. Resuming is possible.");
                return ToInterruptedOrPausedResult(installStatus);
            }
            
            // This logs the install duration stored by the install step, or 0 when none is
            // present.
            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.PmiClientUpdatingWithNonDeltaInstallSucceeded,
                _pcGameState.GetCurrentState().UpdateSession?.UpdateInstallSession?.InstallDurationMs ?? 0, _recordDetails);
            _log.Info($"Full update completed successfully for {_packageName}.");
            return UpdateFlowResult.Success;
        }

        /// <summary>
        /// Any status other than Paused, including one passed in by mistake, maps to Interrupted.
        /// </summary>
        private static UpdateFlowResult ToInterruptedOrPausedResult(PpmStepStatus status) 
            => status == PpmStepStatus.Paused ? UpdateFlowResult.Paused : UpdateFlowResult.Interrupted;

        /// <summary>
        /// Restarts the start timestamp and pending state of the existing install session. It does
        /// nothing when there is no install session.
        /// </summary>
        private void ResetUpdateSessionForResumption()
        {
            // The mutation is disposed when the method returns, which applies the changes made
            // below.
            using var mutation = _pcGameState.Mutate(out var s);
            if (s.UpdateSession?.UpdateInstallSession is not { } updateInstallSession)
            {
                return;
            }

            updateInstallSession.StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
            // Replacing Pending with a new instance clears the pending state the interrupted run
            // left behind.
            updateInstallSession.Pending = new Pending();
        }
        
        /// <summary>
        /// Returns false and creates nothing when the installation is incomplete; otherwise it
        /// replaces any existing update session.
        /// </summary>
        private Boolean TrySetPcGameUpdateStarted()
        {
            using var mutation = _pcGameState.Mutate(out var s);
            // Prevent update process when game is not installed yet
            if (!s.IsInstallComplete)
            {
                return false;
            }

            // The whole session is replaced, so the previous DownloadType is dropped until the
            // patch or fallback path sets it again.
            s.UpdateSession = new PcGameUpdateSession()
            {
                UpdateInstallSession = new PcGameInstallSession()
                {
                    StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
                    Pending = new Pending(),
                },
            };
            return true;
        }

        /// <summary>
        /// Sets the update session to null and skips the commit when there is nothing to clear.
        /// </summary>
        private void ClearUpdateSession()
        {
            using var mutation = _pcGameState.Mutate(out var s);
            if (s.UpdateSession == null)
            {
                // Marking the mutation as not to commit avoids publishing an unchanged state.
                mutation.SetShouldCommit(false);
                return;
            }

            s.UpdateSession = null;
        }
    }
}

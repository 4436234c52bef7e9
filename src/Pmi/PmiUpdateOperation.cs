/*
 * Runs a game update in a fixed order: it checks the delivery details, refuses while a play
 * session runs, opens an update session in the shared PcGameState observable, downloads the new
 * version, installs its files, then clears the session and runs a cleanup step. Each failure exit
 * logs an error and records an update-result event keyed by package and, once known, version.
 * Download or install failure or cancellation also clears the update session. Interrupted or
 * paused steps leave the session in place so the step can resume later. The nested Factory holds
 * the injected step factories and clock and joins them with per-call arguments.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Utils.Lock;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.RecorderLogging;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
 
namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

public sealed class PmiUpdateOperation : IPmiOperation<bool>
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// May be null; ExecuteAsync fails at once when it is null or carries no PmiInfo.
    /// </summary>
    private readonly  WpkDeliveryInfo? _wpkInfo;
    private readonly GameMetadata  _gameMetadata;
    private readonly IRecorderLogger _recorderLogger;
    private readonly PmiDownloadStep.IFactory _downloadStepFactory;
    private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
    private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
    /// <summary>
    /// Captured when the operation is created and never re-read, so a session that starts later is
    /// not detected here.
    /// </summary>
    private readonly  bool _isSessionRunning;
    private readonly bool _enableIntegrityCheck;
    /// <summary>
    /// Shared game state: BeginUpdateSession and CleanupUpdateSession mutate it, and the same
    /// instance is handed to the download, install and cleanup steps.
    /// </summary>
    private readonly MutableProtoObservable<PcGameState> _pcGameState;
    private readonly IPpmStepExecutor _executor;
    private readonly IClock _clock;
    private readonly string _packageName;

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
             bool enableIntegrityCheck);
    }

    /// <summary>
    /// Parameters marked Injected match the dependencies that Factory holds, and the others match
    /// the arguments of IFactory.Create.
    /// </summary>
    [AutoFactory(
        ReturnType = typeof(IPmiOperation<bool>),
        FactoryBaseType = typeof(IFactory))]
    public PmiUpdateOperation(
        [Injected] PmiDownloadStep.IFactory downloadStepFactory,
        [Injected] PmiInstallFilesStep.IFactory installFilesStepFactory,
        [Injected] PmiCleanupStep.IFactory cleanupStepFactory,
        [Injected] IClock clock,
         WpkDeliveryInfo? wpkInfo,
        GameMetadata gameMetadata,
        IRecorderLogger recorderLogger,
        MutableProtoObservable<PcGameState> pcGameState,
        IPpmStepExecutor executor,
        string packageName, bool isSessionRunning, bool enableIntegrityCheck)
    {
        _downloadStepFactory = downloadStepFactory;
        _installFilesStepFactory = installFilesStepFactory;
        _cleanupStepFactory = cleanupStepFactory;
        _clock = clock;
        _wpkInfo = wpkInfo;
        _gameMetadata = gameMetadata;
        _recorderLogger = recorderLogger;
        _pcGameState = pcGameState;
        _executor = executor;
        _packageName = packageName;
        _isSessionRunning = isSessionRunning;
        _enableIntegrityCheck = enableIntegrityCheck;
    }

    /// <summary>
    /// Keeps the step factories and clock so that callers of Create pass only per-update values.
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
             bool isSessionRunning, bool enableIntegrityCheck)
        {
            return new PmiUpdateOperation(
                _downloadStepFactory,
                _installFilesStepFactory,
                _cleanupStepFactory,
                _clock,
                wpkInfo,
                gameMetadata,
                recorderLogger,
                pcGameState,
                executor,
                 packageName,
                isSessionRunning,
                 enableIntegrityCheck);
        }
    }

    public async Task<bool> ExecuteAsync()
    {
        // Built before any check, so even the invalid-delivery event carries the package name and
        // platform; version fields are added once they are known.
        var recordDetails = new RecordDetails()
        {
            PackageDetails = new PackageDetails()
            {
                PackageName = _packageName,
                Platform = GamePlatform.Pc,
            },
        };
        
        // Matches only a non-null _wpkInfo whose PmiInfo is also non-null, and binds that PmiInfo
        // to info for the rest of the method.
        if (_wpkInfo is not { PmiInfo: { } info })
        {
            _log.Error($"update failed; invalid wpk delivery details");
            _recorderLogger.LogInstantEventWithDescriptor(PmiUpdateHistogram.UpdateResult, (long)PmiUpdateResult.UPDATE_RESULT_FAILURE_INVALID_WPK_DELIVERY_DETAILS, recordDetails);
            return false;
        }

        recordDetails.PackageDetails.VersionString = info.VersionName;
        recordDetails.PackageDetails.VersionCode = (int)info.VersionCode;
        
        // Checked after the version fields are set, so this failure event records the target
        // version too.
        if (_isSessionRunning)
        {
            _log.Error($"cannot update, game play session already running");
            _recorderLogger.LogInstantEventWithDescriptor(PmiUpdateHistogram.UpdateResult, (long)PmiUpdateResult.UPDATE_RESULT_FAILURE_GAME_SESSION_PRESENT, recordDetails);
            return false;
        }

        // Fails only when the game's install is not complete; an existing update session is
        // reused, not treated as an error.
        if (!BeginUpdateSession())
        {
            _log.Error($"cannot update; not in installed state");
            _recorderLogger.LogInstantEventWithDescriptor(PmiUpdateHistogram.UpdateResult, (long)PmiUpdateResult.UPDATE_RESULT_FAILURE_NOT_INSTALLED, recordDetails);
            return false;
        }

        // The download reports into the update session (updating: true).
        var (downloadStatus, _) = await _downloadStepFactory.Create(
            _executor,
            _pcGameState,
            info.FullDownloadInfo.DownloadUrl.AbsoluteUri,
            info.FullDownloadInfo.Size,
            info.VersionName,
            updating: true
            ).ExecuteAsync();

        // Failure and Canceled share the download-failure result; Canceled also logs an
        // UpdateCanceled event first. Both clear the update session so the next attempt starts
        // fresh.
        if (downloadStatus is PpmStepStatus.Failure or PpmStepStatus.Canceled)
        {
            _log.Error($"update {downloadStatus}; download for new version failed");
            if (downloadStatus == PpmStepStatus.Canceled)
            {
                _recorderLogger.LogInstantEvent(PmiUpdateHistogram.UpdateCanceled, recordDetails);
            }

            _recorderLogger.LogInstantEventWithDescriptor(PmiUpdateHistogram.UpdateResult, (long)PmiUpdateResult.UPDATE_RESULT_FAILURE_DOWNLOAD, recordDetails);
            CleanupUpdateSession();
            return false;
        }

        // Interrupted or paused downloads record no result event and keep the update session, so a
        // later run can pick the download up again.
        if (downloadStatus.IsInterruptedOrPaused())
        {
            _log.Warn($"update {downloadStatus}; resuming download is possible.");
            return false;
        }

        // The install step gets the whole PmiInfo and game metadata, and whether to check file
        // integrity.
        var installStatus = await _installFilesStepFactory.Create(
            _executor,
            _pcGameState,
            info,
            _gameMetadata,
            true,
            _enableIntegrityCheck
            ).ExecuteAsync();

        // Mirrors the download handling: Canceled logs UpdateCanceled plus the install-failure
        // result, and both outcomes clear the update session.
        if (installStatus == PpmStepStatus.Failure || installStatus == PpmStepStatus.Canceled)
        {
            _log.Error($"update {installStatus}; install for new version failed");
            if (installStatus == PpmStepStatus.Canceled)
            {
                _recorderLogger.LogInstantEvent(PmiUpdateHistogram.UpdateCanceled, recordDetails);
            }

            _recorderLogger.LogInstantEventWithDescriptor(PmiUpdateHistogram.UpdateResult, (long)PmiUpdateResult.UPDATE_RESULT_FAILURE_INSTALL, recordDetails);
            CleanupUpdateSession();
            return false;
        }

        // As with the download, an interrupted or paused install keeps the session and records no
        // result.
        if (installStatus.IsInterruptedOrPaused())
        {
            _log.Warn($"update {installStatus}; resuming install is possible.");
            return false;
        }

        // The session is cleared before the cleanup step runs, and that step's result is not
        // inspected, so success is reported whatever it returns.
        _log.Info($"update complete");
        CleanupUpdateSession();

        await _cleanupStepFactory.Create(_executor, _pcGameState).ExecuteAsync();
        
        return true;
    }

    /// <summary>
    /// Under a single mutation, returns false without change when the install is incomplete.
    /// Otherwise it either refreshes an existing session or creates one. Refreshing keeps the
    /// stored durations and resets only the start time and pending state. Creating starts every
    /// duration at zero.
    /// </summary>
    private bool BeginUpdateSession()
    {
        // The using scope spans the whole method, so the mutation is disposed on the early false
        // return as well as after the session is written.
        using var _ = _pcGameState.Mutate(out var state);
        if (!state.IsInstallComplete)
        {
            return false;
        }

        if (state.UpdateSession != null)
        {
            // An existing session comes from an earlier run that stopped while interrupted or
            // paused, so the start time is reset here and the accumulated durations are kept.
            state.UpdateSession.UpdateInstallSession.StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
            state.UpdateSession.UpdateInstallSession.Pending = new PcGameInstallSession.Types.Pending();
            return true;
        }

        state.UpdateSession = new PcGameUpdateSession
        {
            UpdateInstallSession = new PcGameInstallSession
            {
                StartedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
                Pending = new PcGameInstallSession.Types.Pending(),
                OperationDurationMs = 0,
                DownloadDurationMs = 0,
                InstallDurationMs = 0,
            },
        };

        return true;
    }

    private void CleanupUpdateSession()
    {
        // Returns having either nulled the session or, when there was none, told the mutation not
        // to commit, since the state was left unchanged.
        using var mutation = _pcGameState.Mutate(out var state);
        if (state.UpdateSession == null)
        {
            mutation.SetShouldCommit(false);
            return;
        }

        state.UpdateSession = null;
    }
}

/*
 * Manages one game package of the AmatPmi platform for its lifetime as a scope. It shares a
 * mutable PcGameState observable with its parent and drives install, pause, cancel, update,
 * uninstall, finalize and launch flows. Each flow builds step or operation objects that act on
 * that state through a step executor hosted by this scope. The scope offers itself as an
 * IPcGameController only once activation is done and the state reports the install complete.
 * Cancel, pause, failure and uninstall all work by invalidating the scope with a typed reason.
 * OnInvalidatedAsync then adjusts the state, may run cleanup, and hands control of the state back
 * to the parent.
 */
using System;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Lock;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Service.PcGameLibrary.Impl.Session;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using System.Threading.Tasks;
using System.Threading;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
  /// <summary>
  /// Implements the install-control interface (install, pause, cancel) and IPcGameController
  /// (launch, stop, update, uninstall) on the same object. That lets the scope provide itself as
  /// the controller once the game is installed.
  /// </summary>
  public sealed class PmiGameControllerScope : Scope, IPmiGameControllerScope, IPcGameController
  {
    /// <summary>
    /// Holds the injected dependencies and combines them in Create with the per-call executor and
    /// state, so every Create returns a new, independent scope.
    /// </summary>
    public class Factory : IPmiGameControllerScope.IFactory
    {
      private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModuleResolvable;
      private readonly PpmProcessController.Factory _ppmProcessControllerFactory;
      private readonly IClock _clock;
      private readonly IRecorderModule _recorderModule;
      private readonly ILibraryDialogService _libraryDialogService;
      private readonly IPhenotypeModule _phenotypeModule;
      private readonly PmiDownloadStep.IFactory _downloadStepFactory;
      private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
      private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
      private readonly PmiAdaptiveUpdateOperation.IFactory _adaptiveUpdateOperationFactory;
      private readonly PmiUpdateOperation.IFactory _updateOperationFactory;
      public Factory(
          IResolvable<IPcGameSessionModule> pcGameSessionModuleResolvable,
          PpmProcessController.Factory ppmProcessControllerFactory,
          IClock clock,
          IRecorderModule recorderModule,
          ILibraryDialogService libraryDialogService,
          IPhenotypeModule phenotypeModule,
          PmiDownloadStep.IFactory downloadStepFactory,
          PmiInstallFilesStep.IFactory installFilesStepFactory,
          PmiCleanupStep.IFactory cleanupStepFactory,
          PmiAdaptiveUpdateOperation.IFactory adaptiveUpdateOperationFactory,
          PmiUpdateOperation.IFactory updateOperationFactory)
      {
        _pcGameSessionModuleResolvable = pcGameSessionModuleResolvable;
        _ppmProcessControllerFactory = ppmProcessControllerFactory;
        _clock = clock;
        _recorderModule = recorderModule;
        _libraryDialogService = libraryDialogService;
        _phenotypeModule = phenotypeModule;
        _downloadStepFactory = downloadStepFactory;
        _installFilesStepFactory = installFilesStepFactory;
        _cleanupStepFactory = cleanupStepFactory;
        _adaptiveUpdateOperationFactory = adaptiveUpdateOperationFactory;
        _updateOperationFactory = updateOperationFactory;
      }
      /// <summary>
      /// The current value of pcGameState must already carry a non-empty LibraryRoot, or the
      /// constructor's Require check fails and no scope is made.
      /// </summary>
      public IPmiGameControllerScope Create(IPpmStepExecutor systemPpmStepExecutor,
          MutableProtoObservable<PcGameState> pcGameState)
      {
        return new PmiGameControllerScope(_pcGameSessionModuleResolvable, _ppmProcessControllerFactory, _clock,
            _recorderModule, _libraryDialogService, _phenotypeModule,
            _downloadStepFactory, _installFilesStepFactory, _cleanupStepFactory,
            _adaptiveUpdateOperationFactory, _updateOperationFactory,
            systemPpmStepExecutor, pcGameState);
      }
    }

    private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModuleResolvable;
    private readonly PpmProcessController.Factory _ppmProcessControllerFactory;
    private readonly IClock _clock;

    /// <summary>
    /// The state observable is shared with the parent, changed through Mutate blocks, and handed
    /// back with ReturnControlToParent when the scope is invalidated.
    /// </summary>
    private readonly MutableProtoObservable<PcGameState> _pcGameState;
    private readonly string _libraryRoot;
    private readonly string _packageName;
    private readonly Scoped<IPcGameController> _pcGameControllerScope;
    private readonly IRecorderLogger _recorderLogger;
    /// <summary>
    /// A single mutable record reused for every recorder event. Its version name and code are
    /// overwritten after an install starts or an update succeeds, so later events carry the new
    /// version.
    /// </summary>
    private readonly RecordDetails _recordDetails;
    private readonly ILibraryDialogService _libraryDialogService;
    /// <summary>
    /// Created in the constructor and registered through Host. Install, update, finalize and
    /// uninstall steps all run on this one executor.
    /// </summary>
    private readonly IPpmStepExecutor _ppmStepExecutor;
    /// <summary>
    /// The executor supplied by the caller. The cleanup in OnInvalidatedAsync runs on it rather
    /// than on the hosted one.
    /// </summary>
    private readonly IPpmStepExecutor _systemPpmStepExecutor;
    private readonly IPhenotypeModule _phenotypeModule;
    /// <summary>
    /// Not readonly: it stays null until OnActivatingAsync assigns it. Every flag read therefore
    /// goes through ?. and treats a missing flag as false.
    /// </summary>
    private IPhenotypeFlagsController _phenotypeFlagsController;
    private readonly PmiDownloadStep.IFactory _downloadStepFactory;
    private readonly PmiInstallFilesStep.IFactory _installFilesStepFactory;
    private readonly PmiCleanupStep.IFactory _cleanupStepFactory;
    private readonly PmiAdaptiveUpdateOperation.IFactory _adaptiveUpdateOperationFactory;
    private readonly PmiUpdateOperation.IFactory _updateOperationFactory;

    [AutoFactory(
      ReturnType = typeof(IPmiGameControllerScope),
      FactoryBaseType = typeof(IPmiGameControllerScope.IFactory)
    )]
    private PmiGameControllerScope(
      [Injected] IResolvable<IPcGameSessionModule> pcGameSessionModuleResolvable,
      [Injected] PpmProcessController.Factory ppmProcessControllerFactory,
      [Injected] IClock clock,
      [Injected] IRecorderModule recorderModule,
      [Injected] ILibraryDialogService libraryDialogService,
      [Injected] IPhenotypeModule phenotypeModule,
      [Injected] PmiDownloadStep.IFactory downloadStepFactory,
      [Injected] PmiInstallFilesStep.IFactory installFilesStepFactory,
      [Injected] PmiCleanupStep.IFactory cleanupStepFactory,
      [Injected] PmiAdaptiveUpdateOperation.IFactory adaptiveUpdateOperationFactory,
      [Injected] PmiUpdateOperation.IFactory updateOperationFactory,
      IPpmStepExecutor systemPpmStepExecutor,
      MutableProtoObservable<PcGameState> pcGameState)
      : base($"PmiGameController({pcGameState.GetCurrentState().PackageName})")
    {
      _pcGameSessionModuleResolvable = Require.NotNull(pcGameSessionModuleResolvable);
      _ppmProcessControllerFactory = Require.NotNull(ppmProcessControllerFactory);
      _clock = Require.NotNull(clock);
      _pcGameState = Require.NotNull(pcGameState);
      _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;

      // One snapshot fixes the library root and package name for the scope's life. The version
      // name only seeds _recordDetails and can change later.
      PcGameState pcGameStateSnapshot = pcGameState.GetCurrentState();
      _libraryRoot = Require.NotEmpty(pcGameStateSnapshot.LibraryRoot);
      _libraryDialogService = Require.NotNull(libraryDialogService);
      _packageName = pcGameStateSnapshot.PackageName;
      _recordDetails = new RecordDetails()
      {
        PackageDetails = new PackageDetails()
        {
          PackageName = _packageName,
          Platform = GamePlatform.AmatPmi,
          VersionString = pcGameStateSnapshot.VersionName
        }
      };

      // The hosted executor is built from the process controller factory and shared by all
      // operations this scope starts.
      _ppmStepExecutor = Host(new PpmStepExecutor(_ppmProcessControllerFactory));
      _systemPpmStepExecutor = Require.NotNull(systemPpmStepExecutor);

      _downloadStepFactory = downloadStepFactory;
      _installFilesStepFactory = installFilesStepFactory;
      _cleanupStepFactory = cleanupStepFactory;
      _adaptiveUpdateOperationFactory = Require.NotNull(adaptiveUpdateOperationFactory);
      _updateOperationFactory = Require.NotNull(updateOperationFactory);
      _phenotypeModule = Require.NotNull(phenotypeModule);

      _log.Debug($"current pc state: {_pcGameState.GetCurrentState()}");

      // Consumers of IPcGameController see nothing until the scope is active and
      // WaitUntilGameIsInstalledAsync has completed. So the controller is never provided while the
      // install is incomplete.
      _pcGameControllerScope = WhenActive()
          .After(WaitUntilGameIsInstalledAsync)
          .JustProvide<IPcGameController>(this);
    }

    /// <summary>
    /// Completes the first time the state satisfies IsInstallComplete, or ends early when the token
    /// is cancelled.
    /// </summary>
    private async Task WaitUntilGameIsInstalledAsync(CancellationToken cancellationToken)
    {
      await _pcGameState.WaitUntil(state => state.IsInstallComplete, cancellationToken);
    }

    #region IPcGameController implementation

    /// <summary>
    /// These capabilities are constant: every package handled here reports itself as updatable,
    /// uninstallable and stoppable.
    /// </summary>
    bool IPcGameController.IsUpdatable => true;

    bool IPcGameController.IsUninstallable => true;

    bool IPcGameController.IsStoppable => true;

    string IPcGameController.LibraryRoot => _libraryRoot;

    IAsyncObservable<PcGameState> IPcGameController.PcGameState => _pcGameState;


    /// <summary>
    /// The install-control interface exposes the same observable, so both views see identical
    /// state.
    /// </summary>
    IAsyncObservable<PcGameState> IPmiGameControllerScope.PcGameState => _pcGameState;

    string IPcGameController.PackageName => _packageName;

    Scoped<IPcGameController> IPmiGameControllerScope.PcGameControllerScope => _pcGameControllerScope;

    /// <summary>
    /// Fails before doing any work when the delivery info has no PmiInfo: it invalidates with
    /// NoPmiInfoOnWpkDeliveryReason, and OnInvalidatedAsync treats that as a failed install.
    /// Otherwise it stamps the new version on the record details and runs a new
    /// PmiInstallOperation.
    /// </summary>
    async Task<bool> IPmiGameControllerScope.InstallGameAsync(
        WpkDeliveryInfo wpkDeliveryInfo,
        GameMetadata gameMetadata)
    {
      if (!wpkDeliveryInfo.PmiInfo.HasValue)
      {
        _log.Error($"install failed; wpk details did not have PMI details");
        Invalidate(new PcGameInstallationFailedReason.NoPmiInfoOnWpkDeliveryReason());
        return false;
      }

      WpkDeliveryInfo.PmiWpkDeliveryInfo pmiWpkDeliveryInfo = wpkDeliveryInfo.PmiInfo.Value;
      _recordDetails.PackageDetails.VersionString = pmiWpkDeliveryInfo.VersionName;
      _recordDetails.PackageDetails.VersionCode = (int)pmiWpkDeliveryInfo.VersionCode;
      return await new PmiInstallOperation(
          _downloadStepFactory,
          _installFilesStepFactory,
          _cleanupStepFactory,
          pmiWpkDeliveryInfo,
          gameMetadata,
          _recorderLogger,
          _recordDetails,
          _pcGameState,
          _clock,
          _ppmStepExecutor,
          Invalidate,
            _phenotypeFlagsController?.Flags.PmiClientFeature?.EnablePmiInstallIntegrityCheck ?? false)
        .ExecuteAsync();
    }

    /// <summary>
    /// Acts only while an install session exists. It invalidates with the canceled reason and waits
    /// for the invalidation before logging, so the event is written after the cancel handling has
    /// been triggered. It returns false when nothing is installing.
    /// </summary>
    async Task<bool> IPmiGameControllerScope.CancelInstallAsync()
    {
      if (_pcGameState.GetCurrentState().InstallSession != null)
      {
        _log.Info("invalidating current install session");
        Invalidate<PcGameInstallationCanceledReason>();
        await WaitForInvalidationAsync();
        _recorderLogger.LogInstantEvent(
            BattlestarEventCode.GamePmiGameInstallationCanceledViaSignal,
            _recordDetails);
        return true;
      }

      _log.Error($"game is not being installed, nothing to cancel.");
      return false;
    }

    /// <summary>
    /// Uses the same invalidate-and-wait pattern as cancel, but the paused reason sends
    /// OnInvalidatedAsync down the path that keeps the session and marks it Paused.
    /// </summary>
    async Task<bool> IPmiGameControllerScope.PauseInstallAsync()
    {
      if (_pcGameState.GetCurrentState().GetInstallSession() == null)
      {
        _log.Error($"game is not being installed, nothing to pause.");
        return false;
      }

      _log.Info($"invalidating current install session for pause");
      Invalidate<PcGameInstallationPausedReason>();
      await WaitForInvalidationAsync();
      return true;
    }

    /// <summary>
    /// Runs inside a Mutate block. With no install session it cancels the commit; otherwise it
    /// replaces the session status with Paused and carries over any download progress. For example,
    /// Downloading with progress P becomes Paused with P, while a status with no progress becomes
    /// Paused with null progress.
    /// </summary>
    private void SetSessionPaused()
    {
      using (var mutation = _pcGameState.Mutate(
        out PcGameState pcGameState))
      {
        PcGameInstallSession pcGameInstallSession = pcGameState.GetInstallSession();
        if (pcGameInstallSession == null)
        {
          mutation.SetShouldCommit(shouldCommit: false);
          return;
        }

        // Only Downloading, Pausing and Paused hold a DownloadProgress; every other status maps to
        // null.
        DownloadProgress downloadProgress = pcGameInstallSession.StatusCase switch
        {
          PcGameInstallSession.StatusOneofCase.Downloading => pcGameInstallSession.Downloading.DownloadProgress,
          PcGameInstallSession.StatusOneofCase.Pausing => pcGameInstallSession.Pausing.DownloadProgress,
          PcGameInstallSession.StatusOneofCase.Paused => pcGameInstallSession.Paused.DownloadProgress,
          _ => null,
        };

        pcGameInstallSession.Paused = new PcGameInstallSession.Types.Paused()
        {
          DownloadProgress = downloadProgress
        };
      }
    }

    /// <summary>
    /// Checks run in order: install complete, update complete, finalize succeeds, state still
    /// marked Installed. Only then is the session module resolved and asked to launch. Each failure
    /// logs GamePmiGameLaunchFailed with its own descriptor before returning.
    /// </summary>
    async Task<LaunchGameResult> IPcGameController.LaunchGameAsync(
        LaunchGameRequest request,
        IAccountController accountController)
    {
      // Asserts the session module can be resolved at the Visible stage before any work starts.
      // The ResolveAsync call below depends on this.
      Check.True(CanResolve<IPcGameSessionModule, BssStages.Visible>(_pcGameSessionModuleResolvable));

      _recorderLogger.LogInstantEvent(BattlestarEventCode.GamePmiLaunchInvoked, _recordDetails);

      PcGameState pcGameStateSnapshot = _pcGameState.GetCurrentState();
      if (!pcGameStateSnapshot.IsInstallComplete)
      {
        _log.Warn($"install not yet complete; cannot launch");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiGameLaunchFailed,
            (int)PcSessionUtils.LaunchGameFailure.InstallNotCompleteFailure,
            _recordDetails);
        return LaunchGameResult.FileNotFound;
      }

      if (!pcGameStateSnapshot.IsUpdateComplete)
      {
        _log.Warn($"update not yet complete; cannot launch");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiGameLaunchFailed,
            (int)PcSessionUtils.LaunchGameFailure.UpdateNotCompleteFailure,
            _recordDetails);
        return LaunchGameResult.FileNotFound;
      }

      // A failed finalize invalidates with FinalizeCommandFailedReason. OnInvalidatedAsync handles
      // that like any failed install: it clears the install session and runs cleanup.
      if (!await FinalizeAsync())
      {
        _log.Error($"finalize failed, not launching");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiGameLaunchFailed,
            (int)PcSessionUtils.LaunchGameFailure.FinalizeFailure,
            _recordDetails);
        Invalidate(new PcGameInstallationFailedReason.FinalizeCommandFailedReason());
        return LaunchGameResult.InternalError;
      }

      // Re-read because finalize may have rewritten the state, including the Installed record read
      // next.
      pcGameStateSnapshot = _pcGameState.GetCurrentState();
      PcGameInstalled pcGameInstalled = pcGameStateSnapshot.Installed;
      if (pcGameInstalled is null)
      {
        _log.Error($"Failed to launch because the game is not marked installed after finalize.");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiGameLaunchFailed,
            (int)PcSessionUtils.LaunchGameFailure.FinalizeFailure,
            _recordDetails);
        return LaunchGameResult.FileNotFound;
      }

      _log.Info("launching the game...");
      LaunchGameResult result = await
          (await ResolveAsync<IPcGameSessionModule, BssStages.Visible>(
              _pcGameSessionModuleResolvable))
              .LaunchGameAsync(request, _recordDetails, accountController, pcGameInstalled.LauncherPath,
                new PmiPackageInfo(pcGameInstalled.InstallationRootPath,
                                   pcGameInstalled.WpkManifestPath,
                                   pcGameInstalled.WpkManifestSignaturePath),
                string.Join(" ", pcGameInstalled.Arguments));

      if (result != LaunchGameResult.StatusOk)
      {
        _log.Error($"failed to launch game due to {result}");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiGameLaunchFailed,
            (int)PcSessionUtils.GetLaunchGameFailure(result),
            _recordDetails);
        return result;
      }

      // The timestamp is recorded only after a launch that returned StatusOk.
      UpdateLastLaunchedTimestamp();

      _recorderLogger.LogInstantEvent(BattlestarEventCode.GamePmiGameLaunched, _recordDetails);
      return LaunchGameResult.StatusOk;
    }

    /// <summary>
    /// Writes the current UTC time in Unix milliseconds to the Installed record. It skips the
    /// commit when no Installed record exists.
    /// </summary>
    private void UpdateLastLaunchedTimestamp()
    {
      using (var mutation = _pcGameState.Mutate(out PcGameState pcGameState))
      {
        if (pcGameState.Installed == null)
        {
          mutation.SetShouldCommit(shouldCommit: false);
          return;
        }

        pcGameState.Installed.LastLaunchedTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds();
      }
    }

    private async Task<bool> FinalizeAsync() =>
        await new PmiFinalizeInstallationStep(
          _ppmStepExecutor,
          _pcGameState,
          _clock,
          _libraryRoot,
          _packageName).ExecuteAsync();

    private async Task<bool> UninstallAsync() =>
        await new PmiUninstallStep(
          _ppmStepExecutor,
          _pcGameState,
          _recorderLogger,
          _recordDetails,
          _libraryDialogService).ExecuteAsync();

    /// <summary>
    /// Reports success when the session module cannot be resolved, since no session can then be
    /// running.
    /// </summary>
    Task<bool> IPcGameController.StopGameAsync()
    {
      if (!Modules.TryResolve(_pcGameSessionModuleResolvable, out IPcGameSessionModule pcGameSessionModule))
      {
        return Task.FromResult(true);
      }

      return pcGameSessionModule.StopGameAsync(_packageName);
    }

    /// <summary>
    /// Refuses while a session for this package runs, showing an error dialog instead. A successful
    /// uninstall invalidates with the uninstalled reason, which returns state control to the
    /// parent.
    /// </summary>
    async Task<bool> IPcGameController.UninstallGameAsync()
    {
      _recorderLogger.LogInstantEvent(BattlestarEventCode.GamePmiUninstallInvoked, _recordDetails);
      if (await IsSessionRunningAsync())
      {
        _log.Warn($"session running, cannot uninstall");
        _recorderLogger.LogInstantEventWithDescriptor(
            BattlestarEventCode.GamePmiUninstallFailed,
            (long)UninstallPcGameFailure.UninstallErrorDialog_SessionRunning,
            _recordDetails);
        _libraryDialogService.ShowUninstallErrorDialogAsync(_pcGameState.GetCurrentState().Title);
        return false;
      }

      if (await UninstallAsync())
      {
        Invalidate<PcGameUninstalledReason>();
        return true;
      }
      else
      {
        _log.Error($"uninstall failed");
        return false;
      }
    }

    async Task<bool> IPcGameController.UpdateGameAsync(WpkDeliveryInfo? info, GameMetadata gameMetadata)
    {
      // The running-session check happens before either operation is built, so the operation gets
      // the state from that moment.
      bool hadActiveSession = await IsSessionRunningAsync();
      // The delta-patch path is chosen only when the flag is exactly true. Otherwise the plain
      // update runs, with the integrity check flag defaulting to false.
      IPmiOperation<bool> updateOperation =
          _phenotypeFlagsController?.Flags.PmiClientFeature?.EnableDeltaPatchUpdate == true ?
              _adaptiveUpdateOperationFactory.Create(
                  info,
                  gameMetadata,
                  _recorderLogger,
                  _pcGameState,
                  _ppmStepExecutor,
                  _packageName,
                  hadActiveSession,
                  _phenotypeFlagsController) :
              _updateOperationFactory.Create(
                  info,
                  gameMetadata,
                  _recorderLogger,
                  _pcGameState,
                  _ppmStepExecutor,
                  _packageName,
                  hadActiveSession,
                  _phenotypeFlagsController?.Flags.PmiClientFeature?.EnablePmiInstallIntegrityCheck ?? false);

      // The version on the record details changes only after a successful update, and it is read
      // from the delivery info passed in.
      if (await updateOperation.ExecuteAsync())
      {
        _recordDetails.PackageDetails.VersionString = info.Value.PmiInfo.Value.VersionName;
        _recordDetails.PackageDetails.VersionCode = (int)info.Value.PmiInfo.Value.VersionCode;
        _recorderLogger.LogInstantEventWithMetric(
          BattlestarEventCode.GamePmiMetadataUpdated,
          _pcGameState.GetCurrentState().UpdateSession?.UpdateInstallSession?.OperationDurationMs ??
          _pcGameState.GetCurrentState().Installed?.InstallationMetrics?.OperationDurationMs ?? 0,
          _recordDetails);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Returns false when the session module cannot be resolved. Otherwise it looks up this
    /// package's name among the module's current sessions, reading that state under the scope's
    /// invalidation token.
    /// </summary>
    private async Task<bool> IsSessionRunningAsync()
    {
      if (!Modules.TryResolve(_pcGameSessionModuleResolvable, out IPcGameSessionModule pcGameSessionModule))
      {
        return false;
      }

      return (await pcGameSessionModule.PcGameSessionModuleState.GetCurrentStateAsync(InvalidationToken))
          .PcGameSessions.ContainsKey(_packageName);
    }

    /// <summary>
    /// Runs during activation, so flags are normally present before the controller is provided.
    /// AddGuardiansAsync ties the flags controller to this scope.
    /// </summary>
    protected override async Task OnActivatingAsync()
    {
      _phenotypeFlagsController = await AddGuardiansAsync(_phenotypeModule.FlagsController);
    }

    /// <summary>
    /// Picks post-invalidation handling from the invalidation reason. Every branch ends by
    /// returning state control to the parent.
    /// </summary>
    protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
    {
      switch (FindInvalidationReason())
      {
        // Canceled and failed installs clear the install session, then run cleanup on the caller's
        // system executor. The parent commits only if the state changed.
        case PcGameInstallationCanceledReason _:
        case PcGameInstallationFailedReason _:
          SetInstallSessionToNull();
          await _cleanupStepFactory.Create(_systemPpmStepExecutor, _pcGameState).ExecuteAsync();
          _pcGameState.ReturnControlToParent(ReturnControlMode.CommitOnInvalidationIfChanged);
          break;

        // Uninstall leaves the state as the uninstall step left it and commits only on change.
        case PcGameUninstalledReason _:
          _pcGameState.ReturnControlToParent(ReturnControlMode.CommitOnInvalidationIfChanged);
          break;

        // The session is kept and marked Paused, and the commit is forced so the paused status
        // reaches the parent.
        case PcGameInstallationPausedReason _:
          SetSessionPaused();
          _pcGameState.ReturnControlToParent(ReturnControlMode.CommitOnInvalidationAlways);
          break;

        // For any other reason, if an install was in progress, the elapsed install time is logged
        // as a failure metric. For example, started at 1000 ms and now 6000 ms logs 5000.
        default:
          PcGameState pcGameState = _pcGameState.GetCurrentState();
          if (pcGameState.IsInstalling)
          {
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.GamePmiGameInstalationFailure,
                _clock.UtcNow.ToUnixTimeMilliseconds() - pcGameState.InstallSession.StartedTimestampMs,
                _recordDetails);
          }
          _pcGameState.ReturnControlToParent(ReturnControlMode.CommitOnInvalidationAlways);
          break;
      }
    }
    #endregion

    /// <summary>
    /// Clears the install session inside a Mutate block and cancels the commit when the session is
    /// already null, so no empty change is published.
    /// </summary>
    void SetInstallSessionToNull()
    {
      using (var mutation = _pcGameState.Mutate(
        out PcGameState pcGameState))
      {
        if (pcGameState.InstallSession == null)
        {
          mutation.SetShouldCommit(shouldCommit: false);
          return;
        }

        pcGameState.InstallSession = null;
      }
    }

    private static readonly Logger _log = Logger.ForEnclosingType();
  }
}

/*
 * Wraps the system module's per-package game controller in a scope that presents IPcGameController
 * and forwards most calls to a device controller. On activation it looks up an existing device
 * controller for the package, mirrors that controller's state into the shared mutable PcGameState,
 * and keeps the controller for forwarding. Once active, it reads the current state and resumes an
 * interrupted install or update unless that state is paused. Installs and updates first fetch Wpk
 * delivery info from the gateway through the authenticated account scope, and record a recorder
 * event for each outcome; installs also fetch metadata and create the device controller through
 * the system module. When this scope is invalidated, the reason decides whether the shared state
 * is handed back to the parent for deletion or preserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    /// <summary>
    ///     Creates a scope of <see cref="IPcGameController" /> for a desktop game package.
    /// </summary>
    public sealed class PcGameProxyScope : Scope,
                                           IPcGameController,
                                           IPcGameProxyScopeTestInterface,
                                           IPcGameProxyScope
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Patch formats sent to the gateway in WpkDeliveryParameters, and only when the installed
        /// version can be identified; see GetWpkDeliveryParameters.
        /// </summary>
        private static readonly PatchFormat[] _supportedPatchFormats =
            { PatchFormat.PatchFormatBroccoliV1 };

        /// <summary>
        /// Compression formats sent alongside the patch formats in the same delivery parameters.
        /// </summary>
        private static readonly CompressionFormat[] _supportedCompressionFormats =
            { CompressionFormat.CompressionFormatBrotliV1 };

        /// <summary>
        /// Its Controller scope is guarded during activation to obtain
        /// _systemPcGameModuleController, which looks up, creates, cancels and pauses device
        /// controllers by package name.
        /// </summary>
        private readonly ISystemPcGameModule _systemPcGameModule;

        private readonly IGatewayClientModule _gatewayClientModule;

        private readonly IPmiGameIconManager _pmiGameIconManager;

        /// <summary>
        /// Checked to be non-empty in the constructor; it is the key for every system module call
        /// and gateway request this scope makes.
        /// </summary>
        private readonly string _packageName;

        private readonly IPcGameWaypointPublisher _pcGameWaypointPublisher;

        /// <summary>
        /// Only Pmi is supported by the resume paths; any other type makes TryResumeInstallAsync
        /// and TryResumeUpdateAsync record an UnknownPackageType failure and return.
        /// </summary>
        private readonly PcGameState.Types.PcGameType _pcGameType;

        private readonly IAccountController _accountController;

        /// <summary>
        /// Built in the constructor, it provides this object as IPcGameController only while this
        /// scope is active, and is exposed through IPcGameProxyScope.Controller.
        /// </summary>
        private readonly BuiltScopedEntity<IPcGameController> _controllerScope;

        private readonly IRecorderLogger _recorderLogger;

        /// <summary>
        /// Shared state supplied by the creator. Device state changes are copied into it, and on
        /// invalidation control of it is returned to the parent with either Delete or Preserve.
        /// </summary>
        private readonly MutableProtoObservable<PcGameState> _pcGameState;

        private readonly ILibraryDialogService _libraryDialogService;

        /// <summary>
        /// Stays null until OnActivatingAsync has awaited the guardians; CancelInstallAsync and
        /// PauseInstallAsync test for this null.
        /// </summary>
        private ISystemPcGameController? _systemPcGameModuleController;

        /// <summary>
        /// Set during activation from GetPcGameController and replaced in InstallInternalAsync by
        /// CreatePcGameController. An invalidated value is treated as "no device game scope
        /// exists".
        /// </summary>
        private Scoped<IPcGameController>? _systemPcGameControllerScope;

        /// <summary>
        /// Stays null until the device scope yields a controller. The forwarding IPcGameController
        /// members dereference it with !, so they throw if they are called before that.
        /// </summary>
        private IPcGameController? _devicePcGameController;
        /// <summary>
        /// The most recent observable passed to ObserveDevicePcGameStateAsync; OnInvalidatedAsync
        /// reads its last state after the observer loop has stopped.
        /// </summary>
        private IAsyncObservable<PcGameState>? _observedDeviceState;

        /// <summary>
        /// Private; instances come only through Factory.Create. The injected services are shared,
        /// while the package name, type, account and state observable are chosen per game.
        /// </summary>
        [AutoFactory(ReturnType = typeof(IPcGameProxyScope), FactoryBaseType = typeof(IPcGameProxyScope.IFactory))]
        private PcGameProxyScope
        (
            [Injected] ISystemPcGameModule systemPcGameModule,
            [Injected] IGatewayClientModule gatewayClientModule,
            [Injected] ILibraryDialogService libraryDialogService,
            [Injected] IPmiGameIconManager pmiGameIconManager,
            [Injected] Service.Recorder.API.IRecorderModule recorderModule,
            [Injected] IPcGameWaypointPublisher pcGameWaypointPublisher,
            string packageName,
            PcGameState.Types.PcGameType pcGameType,
            IAccountController accountController,
            MutableProtoObservable<PcGameState> pcGameState
        )
            : base(null)
        {
            _systemPcGameModule = Require.NotNull(systemPcGameModule);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _pmiGameIconManager = Require.NotNull(pmiGameIconManager);
            _packageName = Require.NotEmpty(packageName);
            _libraryDialogService = Require.NotNull(libraryDialogService);
            _accountController = Require.NotNull(accountController);
            _pcGameState = Require.NotNull(pcGameState);
            // The recorder logger is tied to this account, so every event this scope records
            // carries that account.
            _recorderLogger = Require.NotNull(recorderModule.GetAccountRecorderLogger(_accountController));
            _pcGameWaypointPublisher = Require.NotNull(pcGameWaypointPublisher);
            _pcGameType = pcGameType;
            // Created here, but the controller is only handed out while the scope is active.
            _controllerScope = WhenActive().JustProvide((IPcGameController)this);
        }


        /// <summary>
        /// Guards the system module controller first, because both later lookups and installs go
        /// through it. If the returned device scope is already invalidated, _devicePcGameController
        /// stays null until InstallInternalAsync creates a controller.
        /// </summary>
        protected override async Task OnActivatingAsync()
        {
            _systemPcGameModuleController =
                await AddGuardiansAsync<ISystemPcGameController>(_systemPcGameModule.Controller);

            (_systemPcGameControllerScope, var systemState) =
                _systemPcGameModuleController.GetPcGameController(_packageName);
            if (!_systemPcGameControllerScope.IsInvalidated)
            {
                // Not awaited: the method loops over state changes until InvalidationToken
                // cancels, copying each change into _pcGameState.
                ObserveDevicePcGameStateAsync(systemState);
                // The awaited guardian call yields the device controller that the forwarding
                // members use.
                _devicePcGameController =
                    await AddGuardiansAsync<IPcGameController>(
                        _systemPcGameControllerScope);
            }
            else
            {
                _log.Info($"no device game scope exists for {_packageName}");
            }
        }

        /// <summary>
        /// Runs after activation, so _systemPcGameControllerScope and any existing device
        /// controller are already in place.
        /// </summary>
        protected override async Task OnActiveAsync()
        {
            // Get the _current_ state of the game, rather than waiting for a state change here _or_
            // in OnActivateAsync().
            var currentState = _pcGameState.GetCurrentState();
            // Paused installs and updates are only restarted through an explicit
            // ResumeInstallAsync call.
            if (currentState.IsPaused)
            {
                _log.Info($"install for {_packageName} is paused; not resuming automatically");
                return;
            }

            // When both flags are set, install resumption takes precedence over update resumption.
            if (currentState.NeedsResumeInstall)
            {
                await TryResumeInstallAsync();
            }
            else if (currentState.IsUpdating)
            {
                await TryResumeUpdateAsync();
            }
        }

        /// <summary>
        /// It re-reads the state because ResumeInstallAsync also calls it, and the state may have
        /// changed since the caller checked.
        /// </summary>
        private async Task TryResumeInstallAsync()
        {
            if (!_pcGameState.GetCurrentState().NeedsResumeInstall)
            {
                return;
            }

            _log.Info($"Resuming interrupted installation for {_packageName}");
            // The start of the resume attempt is recorded before the package type check, so a
            // failed attempt shows both this event and the failure event.
            _recorderLogger.LogInstantEvent(BattlestarEventCode.BootResumeGameInstall, GetRecordDetails());

            // Reconstruct an InstallGameRequest from the persisted state.
            var request = new InstallGameRequest
            {
                PackageName = _packageName
            };

            // Only the package name and type are filled in; InstallInternalAsync replaces the
            // version fields with the delivery info's values through OverridePmiVersion.
            if (_pcGameType == PcGameState.Types.PcGameType.Pmi)
            {
                request.PackageType = InstallGameRequest.Types.PackageType.Pmi;
            }
            else
            {
                _log.Warn(
                    $"Cannot resume installation for unknown package type: {_pcGameType}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.BootResumeGameInstallFailed,
                    (long)InstallGameFailureReason.UnknownPackageType,
                    GetRecordDetails());
                return;
            }

            // The InstallResult is discarded. Exceptions are logged and recorded with the
            // Exception reason, and this scope is not invalidated.
            try
            {
                await InstallInternalAsync(request);
            }
            catch (Exception e)
            {
                _log.Error($"could not complete a resumed game install {e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)InstallGameFailureReason.Exception,
                    GetRecordDetails());
            }
        }

        /// <summary>
        /// IsUpdatePaused is accepted as well as IsUpdating, so ResumeInstallAsync can restart a
        /// paused update through this method.
        /// </summary>
        private async Task TryResumeUpdateAsync()
        {
            var currentState = _pcGameState.GetCurrentState();
            if (!currentState.IsUpdating && !currentState.IsUpdatePaused)
            {
                return;
            }

            _log.Info($"Resuming a partial update operation");
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.BootResumeGameUpdate,
                GetRecordDetails());

            // Checked after the resume event is recorded, so an unsupported type produces both a
            // BootResumeGameUpdate event and a BootResumeGameUpdateFailed event.
            if (_pcGameType != PcGameState.Types.PcGameType.Pmi)
            {
                _log.Warn(
                    $"Cannot resume update for unknown package type: {_pcGameType}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.BootResumeGameUpdateFailed,
                    (long)UpdateGameFailureReason.UnknownPackageType,
                    GetRecordDetails());
                return;
            }

            try
            {
                // The boolean result is discarded; only thrown exceptions reach the recorder here.
                await UpdateGameInternalAsync();
            }
            catch (Exception e)
            {
                _log.Error($"could not complete a resumed game update {e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameUpdateFailure,
                    (long)UpdateGameFailureReason.Exception,
                    GetRecordDetails());
            }
        }


        /// <summary>
        /// The following members forward to the device controller and throw when no device
        /// controller has been obtained yet.
        /// </summary>
        bool IPcGameController.IsUpdatable => _devicePcGameController!.IsUpdatable;

        bool IPcGameController.IsUninstallable => _devicePcGameController!.IsUninstallable;

        bool IPcGameController.IsStoppable => _devicePcGameController!.IsStoppable;

        string IPcGameController.LibraryRoot => _devicePcGameController!.LibraryRoot;

        string IPcGameController.PackageName => _devicePcGameController!.PackageName;

        /// <summary>
        /// Both interfaces expose the shared proxy state, not the device's observable, so callers
        /// see the merged copy written by UpdatePcOperationSessionCase.
        /// </summary>
        IAsyncObservable<PcGameState> IPcGameProxyScope.PcGameState => _pcGameState;

        IAsyncObservable<PcGameState> IPcGameController.PcGameState => _pcGameState;

        Scoped<IPcGameController> IPcGameProxyScope.Controller => _controllerScope;

        /// <summary>
        /// The account argument is ignored, and the device controller always receives this scope's
        /// own account controller.
        /// </summary>
        async Task<LaunchGameResult> IPcGameController.LaunchGameAsync(LaunchGameRequest request, IAccountController unusedAccountController)
        {
            var launchGameResult = await _devicePcGameController!.LaunchGameAsync(request, _accountController);
            _log.Info($"game launch result: {launchGameResult}");
            if (launchGameResult != LaunchGameResult.Success)
            {
                // Any result other than Success shows the launch failure dialog; the dialog task
                // is not awaited, and a null title becomes "".
                _libraryDialogService.ShowLaunchFailedDialogAsync(request.Title ?? "", launchGameResult);
            }

            if (launchGameResult == LaunchGameResult.LaunchFailureCodeNotEntitled)
            {
                // This reason is one of those for which OnInvalidatedAsync returns the shared
                // state with Delete.
                Invalidate<PcGameUninstalledNotEntitledReason>();
            }
            return launchGameResult;
        }

        /// <summary>
        /// Both arguments are ignored: UpdateGameInternalAsync fetches fresh delivery info, and the
        /// device controller receives the metadata already stored in the state.
        /// </summary>
        async Task<bool> IPcGameController.UpdateGameAsync(WpkDeliveryInfo? unusedInfo, GameMetadata? gameMetadata)
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.GetGameUpdateFromApp, GetRecordDetails());
            try
            {
                return await UpdateGameInternalAsync();
            }
            catch (Exception e)
            {
                _log.Error($"could not complete game update {e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameUpdateFailure,
                    (long)UpdateGameFailureReason.Exception,
                    GetRecordDetails());
                return false;
            }
        }

        Task<bool> IPcGameController.UninstallGameAsync()
        {
            return _devicePcGameController!.UninstallGameAsync();
        }

        Task<bool> IPcGameController.StopGameAsync()
        {
            return _devicePcGameController!.StopGameAsync();
        }

        /// <summary>
        /// Returns true only for InstallResult.Success. A non-success result invalidates with
        /// PcGameInstallationFailedReason unless InstallInternalAsync has already invalidated with
        /// the device's reason; a thrown exception always invalidates. That failure reason makes
        /// OnInvalidatedAsync show the install error dialog and delete the state.
        /// </summary>
        async Task<bool> IPcGameProxyScope.InstallGameAsync(InstallGameRequest installRequest)
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.GetGameInstallFromApp, GetRecordDetails());
            try
            {
                var installResult = await InstallInternalAsync(installRequest);
                if (installResult == InstallResult.Success)
                {
                    return true;
                }

                _log.Error($"install failed with result: {installResult}");
                if (!IsInvalidated)
                {
                    Invalidate(new PcGameInstallationFailedReason());
                }
            }
            catch (Exception e)
            {
                _log.Error($"could not complete game installation {e:full}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)InstallGameFailureReason.Exception,
                    GetRecordDetails());
                Invalidate(new PcGameInstallationFailedReason());
            }

            return false;
        }

        /// <summary>
        /// Drives a fresh install from delivery info, to metadata, to a new device scope, then
        /// waits for the controller or a failure. Each early exit records its own failure reason
        /// and returns a matching InstallResult.
        /// </summary>
        private async Task<InstallResult> InstallInternalAsync(InstallGameRequest installRequest)
        {
            // Waiting for activation ensures OnActivatingAsync has set both system fields before
            // they are read.
            await WaitForActivationAsync();
            // A still-valid device scope means a game scope already exists for the package. The
            // call reports success without reinstalling, and records the update session's install
            // duration, or 0 if none.
            if (_systemPcGameControllerScope!.IsValid)
            {
                _log.Warn(
                    $"ignoring install request; existing scope found for package",
                    $"{installRequest.PackageName}");
                // The Installer may interrupt itself before we get a chance to respond
                // with 'success'. Report the values from session data as last known.
                _recorderLogger.LogInstantEventWithDescriptorAndMetric(
                    BattlestarEventCode.GetGameInstallSuccess,
                    (long)GetGameInstallSuccessEnum.ExistingScope,
                    _pcGameState.GetCurrentState()
                                .UpdateSession?.UpdateInstallSession?.OperationDurationMs ??
                    0,
                    GetRecordDetails());
                return InstallResult.Success;
            }

            // A null result means GetWpkDeliveryInfoAsync caught an exception.
            var wpkDeliveryInfo = await GetWpkDeliveryInfoAsync();
            if (!wpkDeliveryInfo.HasValue)
            {
                _log.Warn(
                    $"Failed to fetch Wpk delivery info for {_packageName}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)InstallGameFailureReason.GetWpkDeliveryInfo,
                    GetRecordDetails());
                return InstallResult.GetWpkDeliveryFailed;
            }

            var gameMetadata = await GetGameMetadataAsync();
            // Missing metadata is logged and recorded, but the install still goes ahead.
            if (gameMetadata == null)
            {
                _log.Warn(
                    $"Downloading metadata for {_packageName} failed.");
                _log.Error(
                    $"Could not install {_packageName}: could not get game metadata");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)InstallGameFailureReason.GetGameMetadata,
                    GetRecordDetails());
            }

            // Without Pmi details the reason defaults to WpkDeliveryInfo. If error info is
            // present, its gateway details are attached, and the reason becomes RpcFailure when an
            // RPC code is set or UnexpectedFailure when it is not.
            if (wpkDeliveryInfo.Value.PmiInfo is not { } pmiWpkDeliveryInfo)
            {
                var installFailureReason = InstallGameFailureReason.WpkDeliveryInfo;
                RecordDetails recordDetails = GetRecordDetails();
                if (wpkDeliveryInfo.Value.WpkErrorInfo is { } wpkDeliveryErrorInfo)
                {
                    recordDetails.GatewayRpcErrorDetails = wpkDeliveryErrorInfo.GetGatewayErrorDetails();
                    installFailureReason = wpkDeliveryErrorInfo.RpcErrorCode is not null
                        ? InstallGameFailureReason.GetWpkDeliveryRpcFailure
                        : InstallGameFailureReason.GetWpkDeliveryUnexpectedFailure;
                }

                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)installFailureReason,
                    recordDetails);
                return InstallResult.GetWpkDeliveryInvalidDetails;
            }

            // The delivery info's version replaces the request's, so ToPackage carries the version
            // that is really installed.
            OverridePmiVersion(installRequest, pmiWpkDeliveryInfo);

            (_systemPcGameControllerScope, var systemState) =
                _systemPcGameModuleController!.CreatePcGameController(ToPackage(installRequest), wpkDeliveryInfo.Value,
                                                                       gameMetadata!, installRequest.VolumeId);
            // An already-invalidated scope returned by CreatePcGameController is recorded as
            // ControllerNotCreated.
            if (_systemPcGameControllerScope.IsInvalidated)
            {
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameInstallFailure,
                    (long)InstallGameFailureReason.ControllerNotCreated,
                    GetRecordDetails());
                return InstallResult.DeviceGameScopeNotCreated;
            }

            // Mirroring starts before the controller wait, so state changes during installation
            // are already reaching the shared state.
            ObserveDevicePcGameStateAsync(systemState);
            // Whichever finishes first wins: either the device controller is captured, or the
            // device scope is invalidated before it becomes available.
            var getDeviceControllerCall = GetDeviceControllerAsync();
            await Task.WhenAny(getDeviceControllerCall,
                               _systemPcGameControllerScope.WaitForInvalidationAsync());
            // On success, a background task ties this scope's lifetime to the device scope. The
            // duration metric uses the install session's duration, then the installed metrics'
            // duration, then 0.
            if (getDeviceControllerCall.IsSucceeded())
            {
                _ = Task.Run(PropagateSystemScopeInvalidationAsync, InvalidationToken);
                _recorderLogger.LogInstantEventWithMetric(
                    BattlestarEventCode.GetGameInstallSuccess,
                    _pcGameState.GetCurrentState()
                                .InstallSession?.OperationDurationMs ??
                    _pcGameState.GetCurrentState()
                                .Installed?.InstallationMetrics?.OperationDurationMs ??
                    0,
                    GetRecordDetails());
                // Publishing the install event is not awaited, so it does not delay the result.
                _pcGameWaypointPublisher.PublishInstallEventToWaypointAsync(_packageName, _accountController.GetEnclosingAccountScope());
                return InstallResult.Success;
            }

            // The device scope's reason becomes this scope's invalidation reason. InstallGameAsync
            // then sees IsInvalidated and does not replace it with a generic failure.
            if (_systemPcGameControllerScope.IsInvalidated)
            {
                var invalidationReason = _systemPcGameControllerScope.FindInvalidationReason();
                if (invalidationReason is PcGameInstallationFailedReason pcGameInstallationFailedReason)
                {
                    _recorderLogger.LogInstantEventWithDescriptor(
                        BattlestarEventCode.GetGameInstallFailure,
                        (long)pcGameInstallationFailedReason.InstallGameFailureReason,
                        GetRecordDetails());
                }

                Invalidate(invalidationReason);
            }
            // This is also returned when the controller call ended without success while the
            // device scope is still valid.
            return InstallResult.InstallationFailed;
        }

        /// <summary>
        /// Built fresh from the current state on each call so events carry the latest package
        /// details; callers may add gateway error details to the returned object.
        /// </summary>
        private RecordDetails GetRecordDetails()
        {
            return new RecordDetails
            {
                PackageDetails = _pcGameState.GetCurrentState().ToPackageDetails()
            };
        }

        /// <summary>
        /// Started from InstallInternalAsync after a successful install. When the device scope
        /// ends, this scope is invalidated with the same reason.
        /// </summary>
        private async Task PropagateSystemScopeInvalidationAsync()
        {
            await _systemPcGameControllerScope!.WaitForInvalidationAsync();
            Invalidate(_systemPcGameControllerScope.FindInvalidationReason());
        }

        /// <summary>
        /// The callback stores the controller that the device scope provides. Its task is raced
        /// against device scope invalidation in InstallInternalAsync.
        /// </summary>
        private async Task GetDeviceControllerAsync()
        {
            await WhenActive(_systemPcGameControllerScope!)
                .BlockingCall(controller =>
                              {
                                  _devicePcGameController = controller;
                                  return;
                              });
        }

        /// <summary>
        /// Runs the gateway call inside the authenticated account scope, using a token linked to
        /// both that call's token and InvalidationToken, so either one cancels the request. Any
        /// exception is logged and turns into a null result.
        /// </summary>
        private async Task<WpkDeliveryInfo?> GetWpkDeliveryInfoAsync()
        {
            try
            {
                // Read once before the call; it is null unless a completed install with a
                // representative hash is recorded.
                var wpkDeliveryParameters = GetWpkDeliveryParameters();
                return await WhenActive(_accountController.GetAuthenticatedScope()).AsyncReturn(
                        async (authController, ct) =>
                        {
                            using var linkedCancellationTokenSource =
                                LinkedCancellationToken.Create(ct, InvalidationToken);

                            return await _gatewayClientModule.GetWpkDeliveryInfoAsync(_packageName,
                                                       authController, wpkDeliveryParameters,
                                                       linkedCancellationTokenSource
                                                           .Token);
                        });
            }
            catch (Exception e)
            {
                _log.Error($"could not fetch wpk delivery info: {e:full}");
            }

            return default;
        }

        /// <summary>
        /// Requests metadata for this one package and uses the first entry. It returns null on an
        /// exception or an empty or null list. On success, it awaits the icon download and stores
        /// the metadata in the shared state before returning it.
        /// </summary>
        private async Task<GameMetadata?> GetGameMetadataAsync()
        {
            List<GameMetadata> gameMetadata;
            try
            {
                gameMetadata = await WhenActive(_accountController.GetAuthenticatedScope())
                                                       .AsyncReturn(
                                                           async (authController, ct) =>
                                                           {
                                                               using var linkedCancellationTokenSource =
                                                                   LinkedCancellationToken.Create(
                                                                       ct, InvalidationToken);

                                                               return await _gatewayClientModule
                                                                   .GetGameMetadataAsync(
                                                                       new[] { _packageName },
                                                                       authController,
                                                                       linkedCancellationTokenSource
                                                                           .Token);
                                                           });
            }
            catch (Exception e)
            {
                _log.Warn($"could not fetch metadata: {e:full}");
                return null;
            }

            var metadata = gameMetadata?.FirstOrDefault();
            if (metadata is null)
            {
                _log.Warn($"Game metadata not found for package: {_packageName}");
                return null;
            }

            _log.Info($"Game metadata fetched: {metadata}");

            // Download app icon if available
            await _pmiGameIconManager.DownloadAndCacheAppIconAsync(_packageName,
                                                                    metadata.AppIcon?.Url);

            UpdateGameMetadataInState(metadata);
            return metadata;
        }

        /// <summary>
        /// Any package type other than Pmi maps to PcGameType.Unknown; the version fields are
        /// copied unchanged.
        /// </summary>
        private static Package ToPackage
        (
            InstallGameRequest installRequest
        )
        {
            return new Package
            (
                installRequest.PackageName,
                installRequest.PackageType == InstallGameRequest.Types.PackageType.Pmi
                    ? PcGameState.Types.PcGameType.Pmi
                    : PcGameState.Types.PcGameType.Unknown,
                installRequest.WpkVersionName,
                installRequest.WpkVersionCode
            );
        }

        /// <summary>
        /// Returns false and records a reason on each failure path, and otherwise delegates to the
        /// device controller. The version check skips an update only when the installed code is
        /// nonzero and equal to the delivered code: 42 against 42 is skipped with a dialog, while 0
        /// against 42, or 0 against 0, goes ahead.
        /// </summary>
        private async Task<bool> UpdateGameInternalAsync()
        {
            var wpkDeliveryInfo = await GetWpkDeliveryInfoAsync();
            if (!wpkDeliveryInfo.HasValue)
            {
                _log.Warn($"Failed to fetch Wpk delivery info for {_packageName}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameUpdateFailure,
                    (long)UpdateGameFailureReason.GetWpkDeliveryInfo,
                    GetRecordDetails());
                return false;
            }

            if (wpkDeliveryInfo.Value.PmiInfo is not { } pmiWpkDeliveryInfo)
            {
                _log.Error($"update failed; wpk details did not have PMI details");
                var updateFailureReason = UpdateGameFailureReason.WpkDeliveryInfo;
                RecordDetails recordDetails = GetRecordDetails();
                if (wpkDeliveryInfo.Value.WpkErrorInfo is { } wpkDeliveryErrorInfo)
                {
                    recordDetails.GatewayRpcErrorDetails = wpkDeliveryErrorInfo.GetGatewayErrorDetails();
                    updateFailureReason = wpkDeliveryErrorInfo.RpcErrorCode is not null
                        ? UpdateGameFailureReason.
                            GetWpkDeliveryRpcFailure
                        : UpdateGameFailureReason.
                            GetWpkDeliveryUnexpectedFailure;
                }

                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameUpdateFailure,
                    (long)updateFailureReason,
                    recordDetails);
                return false;
            }

            var currentState = _pcGameState.GetCurrentState();
            if (currentState.VersionCode != 0 &&
                currentState.VersionCode == pmiWpkDeliveryInfo.VersionCode)
            {
                _log.Warn(
                    $"skipping update for {_packageName}; installed version",
                    $"(code={currentState.VersionCode}, name='{currentState.VersionName}')",
                    $"matches delivery version (code={pmiWpkDeliveryInfo.VersionCode}, name='{pmiWpkDeliveryInfo.VersionName}')");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GetGameUpdateFailure,
                    (long)UpdateGameFailureReason.
                        NoOpUpdateInstalledVersion,
                    GetRecordDetails());
                _libraryDialogService.ShowGameUpdateErrorDialog();
                return false;
            }

            return await _devicePcGameController!.UpdateGameAsync(wpkDeliveryInfo.Value,
                                                                  currentState.GameMetadata);
        }

        /// <summary>
        /// Returns parameters only for a completed install with a representative hash; otherwise
        /// null is sent, and the gateway request carries no installed version.
        /// </summary>
        private WpkDeliveryParameters? GetWpkDeliveryParameters()
        {
            var pcGameState = _pcGameState.GetCurrentState();
            if (!pcGameState.IsInstallComplete)
            {
                return null;
            }

            if (string.IsNullOrEmpty(pcGameState.RepresentativeHash))
            {
                return null;
            }

            return new WpkDeliveryParameters
            {
                InstalledVersion = new VersionIdentifier
                {
                    VersionCode = pcGameState.VersionCode,
                    RepresentativeHash = pcGameState.RepresentativeHash
                },
                SupportedPatchFormat = { _supportedPatchFormats },
                SupportedCompressionFormat = { _supportedCompressionFormats }
            };
        }

        /// <summary>
        /// Before activation, or when no live device scope exists, there is nothing to cancel in
        /// the system module, so the proxy invalidates itself with a canceled reason, which deletes
        /// the shared state, and reports true. Otherwise cancelling is delegated by package name.
        /// </summary>
        public Task<bool> CancelInstallAsync()
        {
            if (_systemPcGameModuleController is null || _systemPcGameControllerScope!.IsInvalidated)
            {
                _log.Warn($"not canceling; _systemPcGameControllerScope not yet created; invalidating.");
                Invalidate<PcGameInstallationCanceledReason>();
                return Task.FromResult(true);
            }

            return _systemPcGameModuleController.CancelInstallAsync(_packageName);
        }

        /// <summary>
        /// Same shape as cancelling, but the paused reason is not among the deletion reasons, so
        /// OnInvalidatedAsync preserves the shared state.
        /// </summary>
        public Task<bool> PauseInstallAsync()
        {
            if (_systemPcGameModuleController is null || _systemPcGameControllerScope!.IsInvalidated)
            {
                _log.Warn($"not pausing; _systemPcGameControllerScope not yet created; invalidating.");
                Invalidate<PcGameInstallationPausedReason>();
                return Task.FromResult(true);
            }

            return _systemPcGameModuleController.PauseInstallAsync(_packageName);
        }

        /// <summary>
        /// Returns false only when nothing is paused. After a resume attempt it returns true
        /// whatever the outcome, because the resume helpers swallow their own failures.
        /// </summary>
        public async Task<bool> ResumeInstallAsync()
        {
            var pcGameState = _pcGameState.GetCurrentState();
            if (!pcGameState.IsPaused)
            {
                _log.Warn(
                    $"nothing to resume for {_packageName}; no paused session");
                return false;
            }

            if (pcGameState.IsUpdatePaused)
            {
                await TryResumeUpdateAsync();
            }
            else
            {
                await TryResumeInstallAsync();
            }

            return true;
        }

        /// <summary>
        /// Records the observable before looping so OnInvalidatedAsync can still read its last
        /// state after the loop stops with InvalidationToken.
        /// </summary>
        private async Task ObserveDevicePcGameStateAsync(IAsyncObservable<PcGameState> observable)
        {
            _observedDeviceState = observable;
            await foreach (var state in observable.AllChangesOfAsync(s => s, InvalidationToken))
            {
                UpdatePcOperationSessionCase(state);
            }
        }

        /// <summary>
        /// Version, hash, size and update session are copied on every change. Only the member of
        /// the session oneof that is currently set is copied, since setting one protobuf oneof
        /// member clears the others; a None case clears the session.
        /// </summary>
        private void UpdatePcOperationSessionCase(PcGameState systemState)
        {
            using var _ = _pcGameState.Mutate(out var state);
            state.VersionCode = systemState.VersionCode;
            state.VersionName = systemState.VersionName;
            state.RepresentativeHash = systemState.RepresentativeHash;
            state.InstallationSizeBytes = systemState.InstallationSizeBytes;
            state.UpdateSession = systemState.UpdateSession;

            switch (systemState.PcOperationSessionCase)
            {
                case PcGameState.PcOperationSessionOneofCase.InstallSession:
                    state.InstallSession = systemState.InstallSession;
                    break;
                case PcGameState.PcOperationSessionOneofCase.UninstallSession:
                    state.UninstallSession = systemState.UninstallSession;
                    break;
                case PcGameState.PcOperationSessionOneofCase.Installed:
                    state.Installed = systemState.Installed;
                    break;
                case PcGameState.PcOperationSessionOneofCase.None:
                    state.ClearPcOperationSession();
                    break;
            }
        }

        /// <summary>
        /// Stored so that later updates can pass this metadata to the device controller.
        /// </summary>
        private void UpdateGameMetadataInState(GameMetadata metadata)
        {
            using var _ = _pcGameState.Mutate(out var state);
            state.GameMetadata = metadata;
        }

        /// <summary>
        /// A failed installation shows the install error dialog. Uninstall, cancel, failure and
        /// not-entitled reasons hand the state back for deletion; any other reason, such as pause
        /// or a propagated device reason, preserves it.
        /// </summary>
        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            var reason = FindInvalidationReason();
            if (reason is PcGameInstallationFailedReason)
            {
                _libraryDialogService.ShowGameInstallErrorDialog();
            }

            if (reason is PcGameUninstalledReason or PcGameInstallationCanceledReason or PcGameInstallationFailedReason or PcGameUninstalledNotEntitledReason)
            {
                _pcGameState.ReturnControlToParent(ReturnControlMode.Delete);
            }
            else
            {
                // The observer stops with this scope, so when the device scope went too (a pause),
                // its final state is copied once its handlers have committed it.
                if (_systemPcGameControllerScope is { IsInvalidated: true } device)
                {
                    // Waiting lets the device scope finish invalidating before its last state is
                    // read; the observer loop has already stopped with this scope.
                    await device.WaitForInvalidationAsync();
                    if (_observedDeviceState?.TryGetCurrentState(out var final) == true)
                    {
                        UpdatePcOperationSessionCase(final);
                    }
                }
                _pcGameState.ReturnControlToParent(ReturnControlMode.Preserve);
            }
        }

        /// <summary>
        /// Requires a device controller; it waits for the device state to go idle, then for the
        /// shared proxy state.
        /// </summary>
        async Task IPcGameProxyScopeTestInterface.ForTestsWaitForIdleAsync()
        {
            await _devicePcGameController!.PcGameState.ForTests.WaitUntilIdleAsync();
            await _pcGameState.ForTests.WaitUntilIdleAsync();
        }

        /// <summary>
        /// Mutates the caller's request in place, overwriting each version field only when it
        /// differs from the delivery info and logging a warning. For example, a request code of 0
        /// with delivered code 57 becomes 57, while a matching name is left untouched.
        /// </summary>
        private static void OverridePmiVersion
        (
            InstallGameRequest request,
            WpkDeliveryInfo.PmiWpkDeliveryInfo info
        )
        {
            if (request.WpkVersionName != info.VersionName)
            {
                _log.Warn($"overriding version for {request.PackageName} from {request.WpkVersionName}", $"to {info.VersionName}");
                request.WpkVersionName = info.VersionName;
            }

            if (request.WpkVersionCode != info.VersionCode)
            {
                _log.Warn($"overriding version for {request.PackageName} from {request.WpkVersionCode}", $"to {info.VersionCode}");
                request.WpkVersionCode = info.VersionCode;
            }
        }

        /// <summary>
        /// Holds the shared injected services and creates one proxy per package, account and state
        /// observable.
        /// </summary>
        public class Factory : IPcGameProxyScope.IFactory
        {
            private readonly ISystemPcGameModule _systemPcGameModule;
            private readonly IGatewayClientModule _gatewayClientModule;
            private readonly ILibraryDialogService _libraryDialogService;
            private readonly IPmiGameIconManager _pmiGameIconManager;
            private readonly Service.Recorder.API.IRecorderModule _recorderModule;

            private readonly IPcGameWaypointPublisher _pcGameWaypointPublisher;

            public Factory
            (
                ISystemPcGameModule systemPcGameModule,
                IGatewayClientModule gatewayClientModule,
                ILibraryDialogService libraryDialogService,
                IPmiGameIconManager pmiGameIconManager,
                Service.Recorder.API.IRecorderModule recorderModule,
                IPcGameWaypointPublisher pcGameWaypointPublisher
            )
            {
                _systemPcGameModule = systemPcGameModule;
                _gatewayClientModule = gatewayClientModule;
                _libraryDialogService = libraryDialogService;
                _pmiGameIconManager = pmiGameIconManager;
                _recorderModule = recorderModule;
                _pcGameWaypointPublisher = pcGameWaypointPublisher;
            }

            public IPcGameProxyScope Create
                (
                    string packageName,
                    PcGameState.Types.PcGameType pcGameType,
                    IAccountController accountController,
                    MutableProtoObservable<PcGameState> pcGameState
                ) =>
                new PcGameProxyScope(_systemPcGameModule, _gatewayClientModule,
                                     _libraryDialogService, _pmiGameIconManager,
                                     _recorderModule, _pcGameWaypointPublisher,
                                     packageName, pcGameType,
                                     accountController, pcGameState);
        }

        /// <summary>
        /// Outcomes of InstallInternalAsync. Only Success makes InstallGameAsync return true, and
        /// the resume path ignores the value entirely.
        /// </summary>
        private enum InstallResult
        {
            Success,

            GetWpkDeliveryFailed,

            GetWpkDeliveryInvalidDetails,

            DeviceGameScopeNotCreated,

            InstallationFailed
        }
    }
}

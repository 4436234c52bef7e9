/*
 * Tracks one PMI game controller scope per package name in a concurrent map, all backed by one
 * observable state object whose per-package entries each scope controls through a split view. When
 * the module becomes active, it loads the persisted system state, commits it, and rebuilds scopes
 * only for packages whose install is complete. Creating a controller for a new package first
 * records a state entry under the state lock, including a library root taken from the requested
 * volume. It then adds a scope and starts the install. Cancel and pause find the package's scope
 * and forward the call, returning false for unknown names.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState.Storage;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using static Google.Play.Games.Service.PcGameLibrary.Api.PcGameState.Types;

namespace Google.Play.Games.Service.PcGameLibrary.Impl;

public sealed class SystemPcGameModule
    : Module<Runnable>,
    ISystemPcGameModuleTestInterface,
    ISystemPcGameModule,
    ISystemPcGameController
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Keyed by package name. The callback given to SplitControl in AddScope removes a package's
    /// entry, after which lookups for that package miss.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAdopted<IPmiGameControllerScope>>
        _pmiControllerMap = new();
    private readonly IPmiGameControllerScope.IFactory _pmiControllerFactory;
    private readonly IDriveInfoModule _driveInfoModule;
    private readonly string _userAppDataFolderDriveLetter;
    private readonly string _localAppDataDir;
    private readonly IPpmStepExecutor _systemPpmStepExecutor;
    /// <summary>
    /// Single source of truth for every package; its SyncRoot is also the lock taken in
    /// CreatePcGameController.
    /// </summary>
    private readonly MutableProtoObservable<SystemPcGameModuleState> _systemPcGameModuleState
        = new(new SystemPcGameModuleState());

    /// <summary>
    /// Runs the same constructor as production code and exposes the idle wait used by tests.
    /// </summary>
    public static ISystemPcGameModuleTestInterface CreateForTesting(
        IPmiGameControllerScope.IFactory factory,
        PpmProcessController.Factory ppmProcessControllerFactory,
        IBattlestarEnvironment battlestarEnvironment,
        IDriveInfoModule driveInfoModule,
        IStatePersister statePersister,
        IPcGameLibraryStorage pcGameSystemStorage)
    {
        return new SystemPcGameModule(factory, ppmProcessControllerFactory,
            battlestarEnvironment, driveInfoModule, statePersister, pcGameSystemStorage);
    }

    public SystemPcGameModule(
        IPmiGameControllerScope.IFactory pmiControllerFactory,
        PpmProcessController.Factory ppmProcessControllerFactory,
        IBattlestarEnvironment battlestarEnvironment,
        IDriveInfoModule driveInfoModule,
        IStatePersister statePersister,
        IPcGameLibraryStorage pcGameLibraryStorage)
    {
        _pmiControllerFactory = pmiControllerFactory.NotNull();
        // Compared in GetLibraryRoot with the first character of the resolved volume name.
        _userAppDataFolderDriveLetter = battlestarEnvironment.NotNull().UserAppDataFolderDriveLetter;
        _localAppDataDir = battlestarEnvironment.LocalAppDataDir;
        // One executor, hosted by this module, is shared by every scope created in AddScope.
        _systemPpmStepExecutor = Host(new PpmStepExecutor(ppmProcessControllerFactory));
        _driveInfoModule = driveInfoModule.NotNull();
        // The controller is provided only while the module is active, through the local function
        // below.
        Controller = WhenActive().AsyncProvide(SystemLevelPersistedControllerStateAsync);
        async Task<ISystemPcGameController> SystemLevelPersistedControllerStateAsync(
            CancellationToken ct)
        {
            // PrintStateAsync logs each later state change for as long as the module runs.
            statePersister.AddDeviceValueCallback("PC Games Infrastructure State",
                PrintStateAsync);
            var loadState = await pcGameLibraryStorage.LoadSystemStateAsync();
            // The state must be committed before AddScope, because its split view reads
            // s.PcGameStates[package.PackageName], so that entry has to exist.
            _systemPcGameModuleState.Commit(loadState);
            var packages = loadState.PcGameStates.Values
                .Select(game => new Package(game.PackageName, game.PcGameType, game.VersionName,
                    game.VersionCode));

            // Packages with incomplete installs keep their stored entry but get no scope here. A
            // later CreatePcGameController call reuses that entry, because AddState returns false
            // for it.
            foreach (var package in packages)
            {
                if (loadState.PcGameStates[package.PackageName].IsInstallComplete)
                {
                    AddScope(package);
                }
            }

            return this;
        }
    }

    private async Task PrintStateAsync()
    {
        // The module shutdown token is passed in so the iteration can stop when the module shuts
        // down.
        await foreach (var state in _systemPcGameModuleState.AllChangesAsync(
                           ModuleShutdownToken))
        {
            _log.Debug($"device pc library updated: {state}");
        }
    }

    public Scoped<ISystemPcGameController> Controller { get; }
    public IAsyncObservable<SystemPcGameModuleState> State => _systemPcGameModuleState;

    PcGameControllerResult ISystemPcGameController.CreatePcGameController(Package package,
        WpkDeliveryInfo wpkDeliveryInfo, GameMetadata gameMetadata, VolumeId volumeId)
    {
        // Other game types get InvalidResult and create neither state nor a scope.
        if (package.PcGameType != PcGameType.PcGaslight)
        {
            _log.Error($"unsupported game type: {package.PcGameType}");
            return PcGameControllerResult.InvalidResult;
        }

        // this lock could be for a smaller lock object, but w/e
        using var guard = Lock.On(_systemPcGameModuleState.SyncRoot);

        // check for running controller scopes
        if (_pmiControllerMap.TryGetValue(package.PackageName, out var entry))
        {
            // An existing scope wins. The delivery info, metadata and volume passed in are
            // ignored, and no new install is started.
            _log.Info($"returning existing tracked scope for {package}");
            return new PcGameControllerResult(
                entry.Scope.PcGameControllerScope, entry.Scope.PcGameState);
        }

        // then check for stored state (only for pmi types)
        if (!AddState(package, wpkDeliveryInfo, volumeId))
        {
            // The stored entry is kept unchanged, including its original library root and
            // representative hash.
            _log.Info($"Found existing state for new PC scope: {package.PackageName}");
        }

        _log.Info($"creating new device game scope");
        // The lock is still held here, so two concurrent calls for one package cannot both miss
        // the map and each start an install.
        var controller = AddScope(package);
        // The install task is not awaited, so the result returns while the install proceeds.
        controller.Scope.InstallGameAsync(wpkDeliveryInfo, gameMetadata);

        return new PcGameControllerResult(
            controller.Scope.PcGameControllerScope, controller.Scope.PcGameState);
    }

    PcGameControllerResult ISystemPcGameController.GetPcGameController(string packageName)
    {
        // Lookup only: a package present in state but without a scope, such as an incomplete
        // install after a restart, yields InvalidResult.
        if (_pmiControllerMap.TryGetValue(packageName, out var entry))
        {
            return new PcGameControllerResult(
                entry.Scope.PcGameControllerScope, entry.Scope.PcGameState);
        }

        _log.Error($"no existing scope found for {packageName}");
        return PcGameControllerResult.InvalidResult;
    }

    public Task<bool> CancelInstallAsync(string packageName)
    {
        if (!_pmiControllerMap.TryGetValue(packageName, out var entry))
        {
            _log.Error($"did not find in map: {packageName}");
            return Task.FromResult(false);
        }

        return entry.Scope.CancelInstallAsync();
    }
    public Task<bool> PauseInstallAsync(string packageName)
    {
        if (!_pmiControllerMap.TryGetValue(packageName, out var entry))
        {
            _log.Error($"did not find in map: {packageName}");
            return Task.FromResult(false);
        }

        return entry.Scope.PauseInstallAsync();
    }

    /// <summary>
    /// Builds a scope whose state is the package's own entry in PcGameStates, and registers a
    /// callback that drops the map entry.
    /// </summary>
    private IAdopted<IPmiGameControllerScope> AddScope(Package package)
    {
        var splitScope = _pmiControllerFactory.Create(_systemPpmStepExecutor,
            _systemPcGameModuleState.SplitControl(
                s => s.PcGameStates[package.PackageName],
                null,
                (_, _) => _pmiControllerMap.TryRemove(package.PackageName, out _))
        );

        // If the key is already present, GetOrAdd returns the existing entry, and the newly
        // adopted scope is not stored in the map.
        return _pmiControllerMap.GetOrAdd(package.PackageName,
            Adopt(splitScope)
        );
    }
    private bool AddState(Package package, WpkDeliveryInfo wpkDeliveryInfo,
        VolumeId requestVolumeId)
    {
        // The guard limits write access to the shared state to the span of this method.
        using var mutableStateGuard = _systemPcGameModuleState.Mutate(out var state);

        // see if we already know about this game package
        if (state.PcGameStates.ContainsKey(package.PackageName))
        {
            _log.Info($"using existing state entry for {package.PackageName}");
            return false;
        }

        _log.Info($"adding a new entry for {package.PackageName}");
        // A delivery without PmiInfo stores an empty hash.
        var pmiHash = wpkDeliveryInfo.PmiInfo?.RepresentativeHash ?? string.Empty;
        state.PcGameStates.Add(
            package.PackageName,
            new()
            {
                PcGameType = package.PcGameType,
                PackageName = package.PackageName,
                VersionName = package.VersionName,
                VersionCode = package.VersionCode,
                RepresentativeHash = pmiHash,
                LibraryRoot = GetLibraryRoot(requestVolumeId)
            });
        return true;
    }

    private string GetLibraryRoot(VolumeId requestVolumeId)
    {
        // resolve the requested volume & any root dir symlink substitutions
        string? volume = _driveInfoModule.GetVolumeForSerial(requestVolumeId.VolumeId_)?.Name;
        // Example: a volume named "D:\" gives "D". If the user app data drive letter is also "D",
        // the root is the local app data dir; otherwise it is "D:\". An unknown serial leaves
        // volume null and throws ArgumentException.
        string libraryRootVolume = volume?.Substring(0, 1) is { } letter &&
                                   letter == _userAppDataFolderDriveLetter
            ? _localAppDataDir
            : volume
              ?? throw new ArgumentException("volume id not valid");

        // For the second case above, the result is "D:\GooglePlayInstalledGames".
        return Path.Combine(libraryRootVolume, "GooglePlayInstalledGames");
    }

    async Task ISystemPcGameModuleTestInterface.WaitUntilIdleAsync()
    {
        // Repeats the wait until it reports idle; the empty body just retries.
        while (!await _systemPcGameModuleState.ForTests.WaitUntilIdleAsync())
        {
        }
    }
}

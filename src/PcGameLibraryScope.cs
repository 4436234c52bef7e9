/*
 * Keeps one proxy scope per package in a PC game library, tied to a shared library state
 * observable. On activation it guards on the account and flags controllers, rebuilds a proxy scope
 * for every game already in the stored state, and then marks the library Complete. Once active, it
 * starts a background loop that regularly fetches the account's entitled games and invalidates the
 * proxy scopes of Pmi packages that are no longer entitled. Install, cancel, pause, resume and
 * lookup requests all go through a map from package name to adopted scope, and additions to that
 * map happen under the state's SyncRoot lock. Each proxy receives a split of its own PcGames entry
 * and removes itself from the map when that split hands control back. On invalidation, every proxy
 * is invalidated and awaited before state control is returned to the parent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Utils.AutoFactory;
using PcGameState = Google.Play.Games.Service.PcGameLibrary.Api.PcGameState;
using PcGameType = Google.Play.Games.Service.PcGameLibrary.Api.PcGameState.Types.PcGameType;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    using PcGameLibraryState = Google.Play.Games.Service.PcGameLibrary.Api.PcGameLibraryState;
    /// <summary>
    /// Scopes that the collection of games installed on this machine. New game proxies are created when they are installed,
    /// and they are removed and released when they are uninstalled.
    /// </summary>
    public sealed class PcGameLibraryScope : Scope, IPcGameLibraryController, IPcGameLibraryScope
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IPcGameProxyScope.IFactory _pcGameProxyScopeFactory;
        /// <summary>
        /// Library-wide state: its SyncRoot serialises additions to the scope map, and each proxy
        /// scope receives a split of its own PcGames entry.
        /// </summary>
        private readonly MutableProtoObservable<PcGameLibraryState> _pcGameLibraryState;
        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IDelayer _delayer;
        private readonly IPhenotypeModule _phenotypeModule;

        /// <summary>
        /// Assigned during activation from the account guardian; AddPcGameScope passes it to every
        /// proxy, and reconciliation uses it to reach the authenticated scope.
        /// </summary>
        private IAccountController? _accountController;
        /// <summary>
        /// Package name to adopted proxy scope; entries are added by AddPcGameScope and removed by
        /// the proxy's split-control callback.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAdopted<IPcGameProxyScope>> _scopeMap = new();
        /// <summary>
        /// Created on first use by GameNotFoundInvalidatedInstance and then reused for every lookup
        /// miss.
        /// </summary>
        private ScopedEntitySource<IPcGameController>? _gameNotFoundInvalidatedInstance;
        /// <summary>
        /// Obtained as a guardian during activation; the reconciliation loop reads the refresh
        /// period and the eviction switch from it.
        /// </summary>
        private IPhenotypeFlagsController? _phenotypeFlagsController;

        /// <summary>
        /// Primary constructor.
        /// </summary>
        [AutoFactory(ReturnType = typeof(IPcGameLibraryScope), FactoryBaseType = typeof(IPcGameLibraryScope.IFactory))]
        private PcGameLibraryScope([Injected] IPcGameProxyScope.IFactory pcGameProxyScopeFactory,
            [Injected] IGatewayClientModule gatewayClientModule, [Injected] IDelayer delayer, [Injected] IPhenotypeModule phenotypeModule,
            PcGameLibraryId pcGameLibraryId, Scoped<IAccountController> accountScope,
            MutableProtoObservable<PcGameLibraryState> pcGameLibraryState) : base(
            "PcGameLibrary[" + pcGameLibraryId.AsExplicitString() + "]")
        {
            // Every dependency is null-checked here, so a missing one fails at construction rather
            // than later during activation or a request.
            PcGameLibraryId = Require.NotNull(pcGameLibraryId);
            AccountScope = Require.NotNull(accountScope);
            _pcGameLibraryState = Require.NotNull(pcGameLibraryState);
            _pcGameProxyScopeFactory = Require.NotNull(pcGameProxyScopeFactory);
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _delayer = Require.NotNull(delayer);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            // Exposes this object as the library controller only while the scope is active, named
            // with the library id.
            Controller = WhenActive().JustProvide<IPcGameLibraryController>(
                this, "IPcGameLibraryController[" + pcGameLibraryId.AsExplicitString() + "]");
        }

        /// <summary>
        /// Returns a scope that can be used in tests to get a PC game library with the given instances.
        /// </summary>
        public static PcGameLibraryScope CreateForTesting(IPcGameProxyScope.IFactory pcGameScopeFactory,
            IGatewayClientModule gatewayClientModule,
            IDelayer delayer,
            IPhenotypeModule phenotypeModule,
            PcGameLibraryId pcGameLibraryId,
            Scoped<IAccountController> accountScope,
            MutableProtoObservable<PcGameLibraryState> pcGameLibraryState)
        {
            // Goes through the same private constructor as Factory.Create, without dependency
            // injection.
            return new PcGameLibraryScope(pcGameScopeFactory, gatewayClientModule, delayer,
                phenotypeModule, pcGameLibraryId, accountScope, pcGameLibraryState);
        }

        /// <summary>
        /// Captures the injected services once and supplies the per-library id, account scope and
        /// state on each Create call.
        /// </summary>
        public class Factory : IPcGameLibraryScope.IFactory
        {
            private readonly IPcGameProxyScope.IFactory _pcGameProxyScopeFactory;
            private readonly IGatewayClientModule _gatewayClientModule;
            private readonly IDelayer _delayer;
            private readonly IPhenotypeModule _phenotypeModule;

            public Factory(IPcGameProxyScope.IFactory pcGameProxyScopeFactory,
                IGatewayClientModule gatewayClientModule, IDelayer delayer, IPhenotypeModule phenotypeModule)
            {
                _pcGameProxyScopeFactory = pcGameProxyScopeFactory;
                _gatewayClientModule = gatewayClientModule;
                _delayer = delayer;
                _phenotypeModule = phenotypeModule;
            }

            public IPcGameLibraryScope Create(PcGameLibraryId pcGameLibraryId,
                Scoped<IAccountController> accountScope,
                MutableProtoObservable<PcGameLibraryState> pcGameLibraryState) =>
                new PcGameLibraryScope(_pcGameProxyScopeFactory, _gatewayClientModule, _delayer,
                    _phenotypeModule, pcGameLibraryId, accountScope, pcGameLibraryState);
        }

        /// <summary>
        /// The PC game library id that this library is scoped to. Derived from the library directory location on disk.
        /// Should be invariant across system restarts and app upgrades.
        /// </summary>
        public PcGameLibraryId PcGameLibraryId { get; }

        /// <summary>
        /// Scope to a particular account.
        /// </summary>
        public Scoped<IAccountController> AccountScope { get; }

        /// <inheritdoc cref="IPcGameLibraryScope.PcGameLibraryState"/>
        public IAsyncObservable<PcGameLibraryState> PcGameLibraryState => _pcGameLibraryState;

        /// <summary>
        /// Controller that can be used to install or uninstall games.
        /// </summary>
        public Scoped<IPcGameLibraryController> Controller { get; }

        #region IPcGameLibraryController

        /// <summary>
        /// Request the installation of a pc game
        /// </summary>
        Scoped<IPcGameController> IPcGameLibraryController.InstallGame(Google.Hpe.Service.V1.InstallGameRequest installPcGameRequest)
        {
            _log.Info($"handling install request {installPcGameRequest}");
            // We only handle requests for pmi games - this should rarely happen.
            PcGameType gameType = ToPcGameType(installPcGameRequest.PackageType);
            // Only Pmi requests continue; Fw and Htfw requests get an invalidated scope, while
            // Android makes ToPcGameType throw out of this method.
            if (gameType != PcGameType.Pmi)
            {
                _log.Warn($"invalid InstallGame request for non-pmi, request: {installPcGameRequest}");
                return Scoped<IPcGameController>.Invalidated;
            }

            string packageName = installPcGameRequest.PackageName;
            // Lock-free fast path: a package that already has a scope gets its existing
            // controller, so a repeated install creates no second proxy.
            if (_scopeMap.TryGetValue(packageName, out var existingScope))
            {
                _log.Info($"returning existing game scope for {packageName}");
                return existingScope.Scope.Controller;
            }

            // Checked again under SyncRoot, because two concurrent requests for the same new
            // package can both miss the fast path; only the first one into the lock adds state and
            // a scope.
            using (Lock.On(_pcGameLibraryState.SyncRoot))
            {
                if (_scopeMap.TryGetValue(packageName, out var addedScope))
                {
                    _log.Info($"not adding a new scope; returning existing one for {packageName}");
                    return addedScope.Scope.Controller;
                }

                // The state entry is written before the scope is created, because the split
                // selector in AddPcGameScope reads PcGames[packageName].
                AddPcGameState(packageName, gameType, installPcGameRequest.WpkVersionName,
                    installPcGameRequest.WpkVersionCode);
                IAdopted<IPcGameProxyScope> pcGameProxyScope = AddPcGameScope(packageName, gameType);
                // The returned scoped controller resolves only after the proxy's install call
                // completes, and it then yields the proxy's own controller.
                return WhenActive().AsyncProvideFrom(async _ =>
                {
                    await pcGameProxyScope.Scope.InstallGameAsync(installPcGameRequest);
                    return pcGameProxyScope.Scope.Controller;
                });
            }
        }

        /// <summary>
        /// Maps Fw to Firmware, Htfw to HostTelemetryFirmware and Pmi to Pmi; Android and any
        /// unlisted value throw, so the caller propagates an exception instead of returning an
        /// invalidated scope.
        /// </summary>
        private static PcGameType ToPcGameType(Google.Hpe.Service.V1.InstallGameRequest.Types.PackageType packageType)
        {
            return packageType switch
            {
                Google.Hpe.Service.V1.InstallGameRequest.Types.PackageType.Android
                    => throw new InvalidOperationException($"Request for android game"),
                Google.Hpe.Service.V1.InstallGameRequest.Types.PackageType.Fw
                    => PcGameType.Firmware,
                Google.Hpe.Service.V1.InstallGameRequest.Types.PackageType.Htfw
                    => PcGameType.HostTelemetryFirmware,
                Google.Hpe.Service.V1.InstallGameRequest.Types.PackageType.Pmi
                    => PcGameType.Pmi,
                _ => throw new ArgumentOutOfRangeException(nameof(packageType), packageType, null)
            };
        }

        /// <summary>
        /// Cancels an issued install request if the game is in the middle of installing.
        /// </summary>
        Task IPcGameLibraryController.CancelInstallAsync(Google.Hpe.Service.V1.CancelInstallRequest cancelInstallRequest)
        {
            // A cancel for a package with no scope is logged and completes as a no-op.
            if (!_scopeMap.TryGetValue(cancelInstallRequest.PackageName, out IAdopted<IPcGameProxyScope>? pcGameProxyScope))
            {
                _log.Warn($"no game scope found to honor request: {cancelInstallRequest}");
                return Task.CompletedTask;
            }

            // Cancel goes ahead when the state has no operation session, or when the install
            // session is pending or downloading; with no current state, or any other session, it
            // logs and completes.
            if (pcGameProxyScope.Scope.PcGameState.TryGetCurrentState(out PcGameState? pcGameState)
                && (pcGameState.PcOperationSessionCase == PcGameState.PcOperationSessionOneofCase.None
                || pcGameState.InstallSession?.Pending is not null || pcGameState.InstallSession?.Downloading is not null))
            {
                _log.Info($"cancelling ongoing download for request: {cancelInstallRequest}");
                return pcGameProxyScope.Scope.CancelInstallAsync();
            }

            _log.Warn($"could not cancel install for request: {cancelInstallRequest}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pauses an issued install request if the game is in the middle of downloading.
        /// </summary>
        Task IPcGameLibraryController.PauseInstallAsync(string packageName)
        {
            // Pausable means the install session is pending or downloading; a null session is not
            // pausable.
            static bool IsPausable(PcGameInstallSession? session) => session?.Pending != null || session?.Downloading != null;

            if (!_scopeMap.TryGetValue(packageName, out IAdopted<IPcGameProxyScope>? pcGameProxyScope))
            {
                _log.Warn($"no game scope found to honor pause request for package: {packageName}");
                return Task.CompletedTask;
            }

            if (pcGameProxyScope.Scope.PcGameState.TryGetCurrentState(out PcGameState? pcGameState)
                && IsPausable(pcGameState.GetInstallSession()))
            {
                _log.Info($"pausing ongoing download for package: {packageName}");
                return pcGameProxyScope.Scope.PauseInstallAsync();
            }

            // Reports the install session's status case in the log, falling back to None when
            // there is no state or no install session.
            string stateName = (pcGameState == null)
                ? "None"
                : pcGameState.GetInstallSession()?.StatusCase.ToString() ?? "None";
            _log.Warn($"could not pause install for package: {packageName}; session state: {stateName}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Attempts to resume an issued/paused install request if the game was paused in the middle of a download.
        /// This has no-op semantics if the game is not paused.
        /// </summary>
        Task IPcGameLibraryController.ResumeInstallAsync(string packageName)
        {
            // A pause ends the game's scope and keeps its state, so the scope is added again.
            using (Lock.On(_pcGameLibraryState.SyncRoot))
            {
                // A scope is re-added only when none is live and the stored entry is paused; every
                // other case falls through to the lookup below unchanged.
                if (!_scopeMap.ContainsKey(packageName)
                    && _pcGameLibraryState.GetCurrentState().PcGames.TryGetValue(packageName, out var pausedState)
                    && pausedState.IsPaused)
                {
                    AddPcGameScope(packageName, pausedState.PcGameType);
                }
            }

            // Read outside the lock; this finds either the scope just re-added or one that was
            // already present.
            if (!_scopeMap.TryGetValue(packageName, out IAdopted<IPcGameProxyScope>? pcGameProxyScope))
            {
                _log.Warn($"no game scope found to honor resume request for package: {packageName}");
                return Task.CompletedTask;
            }

            // The proxy itself must report paused, so a resume for an active or finished install
            // is logged and ignored.
            if (pcGameProxyScope.Scope.PcGameState.TryGetCurrentState(out PcGameState? pcGameState)
                && pcGameState.IsPaused)
            {
                _log.Info($"resuming paused download for package: {packageName}");
                return pcGameProxyScope.Scope.ResumeInstallAsync();
            }

            _log.Warn($"could not resume install for {packageName}; previous install attempt was not paused");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Partial implementation of <see cref="IPcGameLibraryController.GetPcGameControllerScope"/> that returns a
        /// a scoped instance that is already invalidated.
        /// </summary>
        private Scoped<IPcGameController> GameNotFoundInvalidatedInstance
        {
            get
            {
                // Built once and invalidated with PcGameNotFoundReason before it is first
                // returned, so every caller sees the not-found reason immediately.
                if (_gameNotFoundInvalidatedInstance == null)
                {
                    _gameNotFoundInvalidatedInstance = CreateScopedEntitySource<IPcGameController>();
                    _gameNotFoundInvalidatedInstance.Invalidate<PcGameNotFoundReason>();
                }

                return _gameNotFoundInvalidatedInstance;
            }
        }

        /// <summary>
        /// Returns a scope of a game for a given package if one has been installed, or an
        /// already-invalidated scope with an invalidation reason indicating the game could
        /// not be found.
        /// </summary>
        Scoped<IPcGameController> IPcGameLibraryController.GetPcGameControllerScope(string packageName)
        {
            // The lookup runs under SyncRoot, so it cannot interleave with an install or resume
            // that is adding the same package.
            using (Lock.On(_pcGameLibraryState.SyncRoot))
            {
                return _scopeMap.TryGetValue(packageName, out IAdopted<IPcGameProxyScope>? adopted)
                    ? adopted.Scope.Controller
                    : GameNotFoundInvalidatedInstance;
            }
        }

        #endregion IPcGameLibraryController

        #region Scoping

        protected override async Task OnActivatingAsync()
        {
            // The guardians are awaited first because AddPcGameScope and the reconciliation code
            // read the controllers they return.
            _accountController = await AddGuardiansAsync(AccountScope);
            _phenotypeFlagsController = await AddGuardiansAsync(_phenotypeModule.FlagsController);

            // Recreates a proxy scope for every stored game; an entry with a null or empty key is
            // skipped with a warning instead of failing activation.
            foreach ((string? packageName, PcGameState state)
                    in (await _pcGameLibraryState.GetCurrentStateAsync()).PcGames)
            {
                if (string.IsNullOrEmpty(packageName))
                {
                    _log.Warn($"A game in the library has a missing package name.");
                    continue;
                }

                AddPcGameScope(packageName, state.PcGameType);
            }

            // Only update the library status after all games have been successfully reloaded.
            _pcGameLibraryState.Mutate(state =>
            {
                // Only Unknown or Empty move to Complete, and true is returned only in that case;
                // any other status is left as it is.
                if (state.LibraryStatus is Api.PcGameLibraryState.Types.LibraryStatus.Unknown
                    or Api.PcGameLibraryState.Types.LibraryStatus.Empty)
                {
                    state.LibraryStatus = Api.PcGameLibraryState.Types.LibraryStatus.Complete;
                    return true;
                }
                return false;
            });
        }

        protected override Task OnActiveAsync()
        {
            // The loop is started without being awaited, so activation finishes at once; the loop
            // ends itself when the library is invalidated.
            _ = ReconcileEntitlementsLoopAsync();
            return Task.CompletedTask;
        }

        private async Task ReconcileEntitlementsLoopAsync()
        {
            _log.Info($"Starting proactive entitlement reconciliation loop for library {PcGameLibraryId}");

            // Each pass reconciles and then waits for the flag-configured period; both steps take
            // InvalidationToken, so invalidation stops the loop at either point.
            while (IsValid)
            {
                try
                {
                    await ReconcileEntitlementsAsync(InvalidationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation here comes from InvalidationToken, so the library is going
                    // away and the loop ends.
                    break;
                }
                catch (Exception e)
                {
                    // Any other error is logged and the loop moves on to the delay, so one failed
                    // pass does not stop later passes.
                    _log.Warn($"Error during proactive entitlement reconciliation: {e}");
                }

                if (!IsValid)
                {
                    break;
                }

                // A zero or negative flag value falls back to 86400 seconds, one day; for example,
                // a flag of 3600 gives a pass every hour.
                int refreshSeconds = _phenotypeFlagsController!.Flags.AppLibraryFeature.PmiLibraryRefreshTimeSeconds;
                if (refreshSeconds <= 0)
                {
                    refreshSeconds = 86400;
                }

                try
                {
                    await _delayer.Delay(TimeSpan.FromSeconds(refreshSeconds), InvalidationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ReconcileEntitlementsAsync(CancellationToken cancellationToken)
        {
            // The flag is read on every pass, so a change takes effect at the next pass without
            // restarting the loop.
            if (!_phenotypeFlagsController!.Flags.AppLibraryFeature.EnablePmiProactiveEviction)
            {
                _log.Info($"EnablePmiProactiveEviction feature flag is disabled for library {PcGameLibraryId}");
                return;
            }

            // Without a valid authenticated scope the pass is skipped and tried again after the
            // next delay.
            Scoped<IAuthenticatedAccountController> authScope = _accountController!.GetAuthenticatedScope();
            if (!authScope.IsValid)
            {
                _log.Warn($"Authenticated scope not valid; skipping entitlement reconciliation.");
                return;
            }

            List<Google.Play.Gateway.Adapter.Battlestar.V1.Proto.DynastyGame>? entitledGames = null;
            try
            {
                // The fetch runs only while the authenticated scope is active, and its token is
                // linked with the library's token so that either one cancels the request.
                entitledGames = await WhenActive(authScope).AsyncReturn(async (authController, ct) =>
                {
                    using var linkedCts = LinkedCancellationToken.Create(ct, cancellationToken);
                    return await _gatewayClientModule.GetDynastyGamesAsync(authController, linkedCts.Token);
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only this library's own cancellation is rethrown, so the loop can stop. Every
                // other failure, a cancelled fetch included, leaves `entitledGames` null.
                throw;
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to fetch entitled games for reconciliation: {e:full}");
            }

            // If the fetch fails, we preserve the currently displayed local games to prevent aggressive cache clearing.
            if (entitledGames == null)
            {
                _log.Warn($"Entitled games list is null. Skipping eviction to prevent aggressive cache clearing.");
                return;
            }

            var entitledPackages = entitledGames
                .Select(g => g.PackageName)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToHashSet();

            // Example: if games A and B are entitled and the local Pmi games are A and C, only C
            // is listed; games of any other type are never evicted here.
            var unentitledPmiPackages = _pcGameLibraryState.GetCurrentState().PcGames
                .Where(kvp => kvp.Value.PcGameType == PcGameType.Pmi && !entitledPackages.Contains(kvp.Key))
                .Select(kvp => kvp.Key)
                .ToList();

            if (unentitledPmiPackages.Count > 0)
            {
                _log.Info($"Found {unentitledPmiPackages.Count} unentitled",
                    $"local packages for library {PcGameLibraryId}. Evicting.");

                // The scopes are collected under the lock but invalidated after it is released;
                // packages without a live scope are skipped.
                foreach ((string packageName, IAdopted<IPcGameProxyScope> gameScope)
                    in GetScopesToInvalidate(unentitledPmiPackages))
                {
                    _log.Info($"Invalidating unentitled package proxy scope: {packageName}");
                    gameScope.Invalidate(SingletonReason<PcGameUninstalledNotEntitledReason>.Instance);
                }
            }
        }

        private List<(string PackageName, IAdopted<IPcGameProxyScope> Scope)> GetScopesToInvalidate(
            List<string> unentitledLocalPackages)
        {
            // The list built under SyncRoot is what the caller invalidates, so invalidation does
            // not iterate the live map.
            using (Lock.On(_pcGameLibraryState.SyncRoot))
            {
                var unentitledScopes = new List<(string PackageName, IAdopted<IPcGameProxyScope> Scope)>();
                foreach (string package in unentitledLocalPackages)
                {
                    if (_scopeMap.TryGetValue(package, out IAdopted<IPcGameProxyScope>? gameScope))
                    {
                        unentitledScopes.Add((package, gameScope));
                    }
                }

                return unentitledScopes;
            }
        }

        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // Every proxy is invalidated and awaited before state control goes back, so the games
            // finish invalidating before the parent regains the library state.
            await Task.WhenAll(GetInvalidationTasks());

            // An AccountRemovedReason returns control with EraseStateOnly; any other reason, or
            // none, uses Normal.
            _pcGameLibraryState.ReturnControlToParent(
                FindInvalidationReason() is AccountRemovedReason
                    ? ReturnControlMode.EraseStateOnly
                    : ReturnControlMode.Normal);
        }

        #endregion Scoping

        private IEnumerable<Task> GetInvalidationTasks()
        {
            using (Lock.On(_pcGameLibraryState.SyncRoot))
            {
                // ToList forces each invalidation to run while the lock is held; a lazy Select
                // would run them later inside Task.WhenAll, outside the lock.
                return _scopeMap.Values.Select(pcGameScope =>
                {
                    // Every child receives PcGameNotFoundReason, whatever reason invalidated the
                    // library.
                    pcGameScope.Invalidate(SingletonReason<PcGameNotFoundReason>.Instance);
                    return pcGameScope.Scope.WaitForInvalidationAsync();
                }).ToList();
            }
        }

        private IAdopted<IPcGameProxyScope> AddPcGameScope(string packageName, PcGameType pcGameType)
        {
            // Each proxy gets a split of the library state focused on its PcGames entry; the
            // callback removes the map entry when that split hands control back.
            IPcGameProxyScope pcGameProxyScope = _pcGameProxyScopeFactory.Create(packageName, pcGameType, _accountController,
                _pcGameLibraryState.SplitControl(s => s.PcGames[packageName], null,
                    (_, _) =>
                    {
                        _log.Info($"removing scope for {packageName}");
                        _scopeMap.TryRemove(packageName, out var _);
                    }));
            // GetOrAdd keeps the first entry stored for a package name, and the value returned is
            // the one held in the map.
            return _scopeMap.GetOrAdd(packageName, Adopt(pcGameProxyScope));
        }

        private void AddPcGameState(string packageName, PcGameType pcGameType, string wpkVersionName, long wpkVersionCode)
        {
            using Mutation mutation = _pcGameLibraryState.Mutate(out PcGameLibraryState state);
            // Add throws on a duplicate package name; InstallGame reaches this point only after
            // finding no scope for the name under SyncRoot, and the using block ends the mutation
            // when the method returns.
            state.PcGames.Add(packageName, new PcGameState
            {
                PcGameType = pcGameType,
                PackageName = packageName,
                VersionName = wpkVersionName,
                VersionCode = wpkVersionCode
            });
        }
    }
}

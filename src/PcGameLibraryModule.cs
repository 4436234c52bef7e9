/*
 * Tracks a map from library ids to adopted library scopes and exposes it through a controller that
 * becomes available once the state module's mutable state is active. When the state is provided,
 * two background loops start: one logs every state change, and the other compares installed
 * package names across changes and deletes cached icons for packages that are gone from all
 * libraries. Looking up, creating, recreating and cleaning up libraries all do nothing useful when
 * the PMI flag snapshot is off. Creating and recreating run under the state's SyncRoot lock while
 * they check the map and build a scope. All RecreatePcGameLibraryScope calls must come before the
 * single CleanUpUnlinkedPcGameLibraries call, which drops library states that no recreated scope
 * claimed.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using static Google.Hpe.Scoping.ScopeHost;

namespace Google.Play.Games.Service.PcGameLibrary.Impl;

public sealed class PcGameLibraryModule :
    Module<BssStages.Runnable>,
    IPcGameLibraryModule,
    IPcGameLibraryModuleController
{
    /// <summary>
    /// Holds at most one adopted scope per library id. Entries are removed by the callback passed
    /// to SplitControl in CreateAndActivateNewScopeLocked, so an id with state but no entry has no
    /// live scope.
    /// </summary>
    private readonly ConcurrentDictionary<PcGameLibraryId, IAdopted<IPcGameLibraryScope>>
        _scopeMap = new();
    private readonly IPcGameLibraryScope.IFactory _pcGameLibraryScopeFactory;
    private readonly IPmiGameIconManager _pmiGameIconManager;
    /// <summary>
    /// Set once by CleanUpUnlinkedPcGameLibraries. After that, the precondition in
    /// RecreatePcGameLibraryScope fails.
    /// </summary>
    private AtomicBoolean _isRestorationComplete;
    /// <summary>
    /// Null until the controller provider runs. Members that use it with ! assume the provider has
    /// already stored it.
    /// </summary>
    private MutableProtoObservable<PcGameLibraryModuleState>? _pcGameLibraryModuleState;
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Feature flag value that is a snapshot of what was read from the feature flag during
    /// the module initialization which corresponds to Play Games startup.
    /// </summary>
    private bool IsPmiFlagEnabled { get; set; }

    public PcGameLibraryModule(
        IPcGameLibraryStateModule pcGameLibraryStateModule,
        IPcGameLibraryScope.IFactory pcGameLibraryScopeFactory,
        IPmiGameIconManager pmiGameIconManager)
    {
        _pcGameLibraryScopeFactory = Require.NotNull(pcGameLibraryScopeFactory);
        _pmiGameIconManager = Require.NotNull(pmiGameIconManager);
        // The provider runs once the mutable state is active. It stores the state, snapshots the
        // flag, starts both loops without awaiting them, and yields this instance as the
        // controller.
        Controller = WhenActive(Require.NotNull(pcGameLibraryStateModule).GetMutableState())
            .BlockingProvide<IPcGameLibraryModuleController>(state =>
            {
                _pcGameLibraryModuleState = state;
                IsPmiFlagEnabled = pcGameLibraryStateModule.IsPmiEnabled;

                _ = PrintStateAsync();
                _ = MonitorUninstallationsAsync();

                return this;
            });
    }

    private async Task PrintStateAsync()
    {
        // Enumeration ends when ModuleShutdownToken is cancelled.
        await foreach (
            PcGameLibraryModuleState state in _pcGameLibraryModuleState
                .AllChangesAsync(ModuleShutdownToken))
        {
            _log.Debug($"pc library updated: {state}");
        }
    }

    private async Task MonitorUninstallationsAsync()
    {
        // Each change yields the previous and current projection of every package name across all
        // libraries. When there is no previous projection, oldPackages is null and nothing is
        // compared.
        await foreach (
            var (oldPackages, newPackages) in
                _pcGameLibraryModuleState!.AllChangesOfAsync(
                    state => state.PcGameLibraries.Values
                        .SelectMany(library => library.PcGames.Values)
                        .Select(game => game.PackageName)))
        {
            if (oldPackages != null)
            {
                // Except compares distinct names, so a package installed in two libraries counts
                // as uninstalled only once it is gone from both. For example, old {a, b, a} and
                // new {a} yield b once.
                foreach (var uninstalledPackage in oldPackages.Except(newPackages))
                {
                    _log.Info(
                        $"Package '{uninstalledPackage}' has been uninstalled from all libraries.");
                    _pmiGameIconManager.DeleteCachedImages(uninstalledPackage);
                }
            }
        }
    }

    public Scoped<IPcGameLibraryModuleController> Controller { get; }

    /// <summary>
    /// Locates the package's library in a state snapshot, then walks the module, library and game
    /// controller scopes with nested WhenActive calls to reach the game's uninstall. Failures are
    /// logged rather than thrown.
    /// </summary>
    public async Task UninstallGameAsync(string packageName)
    {
        // Take a snapshot of the observable module state.
        var state = await _pcGameLibraryModuleState!
            .GetCurrentStateAsync(ModuleShutdownToken);

        PcGameLibraryId libraryId;
        try
        {
            // If several libraries hold the package, only the first one found is used.
            libraryId = state.PcGameLibraries.Values
                .Where(lib => lib.PcGames.ContainsKey(packageName))
                .Select(lib => lib.LibraryId)
                .First();
        }
        catch (InvalidOperationException)
        {
            _log.Error($"{packageName} not installed in any libraries.");
            return;
        }
        try
        {
            // GetPcGameLibrary yields an invalidated scope when the flag is off or no scope exists
            // for the id.
            var succeeded = await WhenActive(Controller)
                .AsyncReturn(async (moduleController, _) =>
                    await WhenActive(moduleController.GetPcGameLibrary(libraryId))
                        .AsyncReturn(async (libraryController, _) =>
                            await WhenActive(libraryController.GetPcGameControllerScope(packageName))
                                .AsyncReturn((gameController, _) => gameController.UninstallGameAsync())));

            if (succeeded)
            {
                _log.Info($"Successfully uninstalled {packageName}");
                return;
            }
        }
        catch (Exception e)
        {
            _log.Error(
                $"Exception when uninstalling PMI game {packageName}: {e:full}");
        }
        // Reached both when the game's uninstall returned false and after an exception was logged.
        _log.Error($"Failed to uninstall {packageName}.");
    }

    IAsyncObservable<PcGameLibraryModuleState>
        IPcGameLibraryModuleController.PcGameLibraryModuleState => _pcGameLibraryModuleState;

    Scoped<IPcGameLibraryController> IPcGameLibraryModuleController.GetPcGameLibrary(
        PcGameLibraryId pcGameLibraryId)
    {
        if (!IsPmiFlagEnabled)
        {
            _log.Warn($"PMI flag is disabled, returning invalidated scope from",
                $"{nameof(IPcGameLibraryModuleController.GetPcGameLibrary)}");
            return Scoped<IPcGameLibraryController>.Invalidated;
        }
        // Only scopes already in the map are returned. A library that has state but has not been
        // recreated yet yields Invalidated.
        if (_scopeMap.TryGetValue(
                pcGameLibraryId,
                out var scope)
        )
        {
            _log.Info($"returning existing scope for {pcGameLibraryId}");
            return scope.Scope.Controller;
        }

        _log.Warn($"no scope found for {pcGameLibraryId}");
        return Scoped<IPcGameLibraryController>.Invalidated;
    }

    CreateGameLibraryResult IPcGameLibraryModuleController.CreateNewPcGameLibrary(
        Scoped<IAccountController> accountScope)
    {
        if (!IsPmiFlagEnabled)
        {
            _log.Warn($"PMI flag is disabled, returning invalidated scope from",
                $"{nameof(IPcGameLibraryModuleController.CreateNewPcGameLibrary)}");
            return CreateGameLibraryResult.InvalidResult;
        }
        // Holding SyncRoot makes the duplicate-account check and the scope creation one step, so
        // two concurrent calls for the same account cannot both pass the check.
        using var _ = Lock.On(_pcGameLibraryModuleState!.SyncRoot);

        // On an empty match, FirstOrDefault gives a default pair whose key is null. A null
        // libraryId therefore means no existing library uses this account.
        _scopeMap.FirstOrDefault(
            entry => entry.Value.Scope.AccountScope == accountScope).Deconstruct(
                out var libraryId,
                out var existingEntry
        );
        // If found another pc game library with the same account, return invalid result
        if (libraryId is not null)
        {
            _log.Error(
                $"not creating library; found existing library with the requested account");
            return CreateGameLibraryResult.InvalidResult;
        }
        // The state entry must be added before the scope is created, because the split control in
        // CreateAndActivateNewScopeLocked reads s.PcGameLibraries[id].
        var newPcGameLibraryId = PcGameLibraryId.FromNewGuid();
        AddLibraryState(newPcGameLibraryId);

        // Activate scope which triggers a chain of activation events on different PgsServices.
        return new CreateGameLibraryResult(
            newPcGameLibraryId,
            CreateAndActivateNewScopeLocked(newPcGameLibraryId, accountScope).Controller);
    }

    Scoped<IPcGameLibraryController> IPcGameLibraryModuleController
        .RecreatePcGameLibraryScope(
            PcGameLibraryId pcGameLibraryId,
            Scoped<IAccountController> accountScope)
    {
        // Recreation is only valid during restoration, before cleanup decides which states are
        // unlinked.
        Require.False(_isRestorationComplete.Value,
            $"{nameof(IPcGameLibraryModuleController.RecreatePcGameLibraryScope)} must not be" +
            $" called after {nameof(IPcGameLibraryModuleController.CleanUpUnlinkedPcGameLibraries)}"
        );
        if (!IsPmiFlagEnabled)
        {
            _log.Warn($"PMI flag is disabled, returning invalidated scope from",
                $"{nameof(IPcGameLibraryModuleController.RecreatePcGameLibraryScope)}");
            return Scoped<IPcGameLibraryController>.Invalidated;
        }

        using var _ = Lock.On(_pcGameLibraryModuleState!.SyncRoot);

        // Check that a scope doesn't already exist.
        if (_scopeMap.TryGetValue(pcGameLibraryId, out var existingEntry))
        {
            if (existingEntry.Scope.AccountScope == accountScope)
            {
                _log.Info(
                    $"not recreating library; found existing one");
                return existingEntry.Scope.Controller;
            }
            _log.Error(
                $"not recreating library; found existing id ({pcGameLibraryId}) with",
                $"account mismatch.");
            return Scoped<IPcGameLibraryController>.Invalidated;
        }
        // Check for a library with the provided account
        if (_scopeMap.Any(entry => entry.Value.Scope.AccountScope == accountScope))
        {
            _log.Error(
                $"not recreating library; found existing library with the requested account",
                $"but different id");
            return Scoped<IPcGameLibraryController>.Invalidated;
        }
        // If fail to find a library state with the requested id,
        // it was unlinked by PGS restart and cleaned up. Return Invalid.
        if (!_pcGameLibraryModuleState!.GetCurrentState().PcGameLibraries.ContainsKey(pcGameLibraryId))
        {
            _log.Error($"not recreating library; no state for id ({pcGameLibraryId}) found.");
            return Scoped<IPcGameLibraryController>.Invalidated;
        }

        return CreateAndActivateNewScopeLocked(pcGameLibraryId, accountScope).Controller;
    }

    void IPcGameLibraryModuleController.CleanUpUnlinkedPcGameLibraries()
    {
        // GetAndSet flips the flag before the PMI check. A second call therefore fails even when
        // the flag is off.
        Require.False(_isRestorationComplete.GetAndSet(true),
            $"{nameof(IPcGameLibraryModuleController.CleanUpUnlinkedPcGameLibraries)}" +
            $"cannot be called multiple times");
        if (!IsPmiFlagEnabled)
        {
            _log.Error($"PMI flag is disabled, ignoring",
                $"{nameof(IPcGameLibraryModuleController.CleanUpUnlinkedPcGameLibraries)}");
            return;
        }

        // The mutation is disposed at the end of the method. When every state is still in use, it
        // is told not to commit, so observers see no change.
        using var mutation = _pcGameLibraryModuleState!.Mutate(out var state);
        var unusedLibraryStateCount = state.PcGameLibraries.Keys.Count(id => !_scopeMap.ContainsKey(id));

        if (unusedLibraryStateCount == 0)
        {
            _log.Info($"all PcGameLibrary states reused by recreated libraries");
            mutation.SetShouldCommit(false);
        }
        else
        {
            _log.Warn($"cleaning up {unusedLibraryStateCount} unlinked PcGameLibrary states");
            // Only the states that no recreated library uses are cleared.
            foreach (var id in state.PcGameLibraries.Keys.Where(id => !_scopeMap.ContainsKey(id)).ToList())
            {
                // The ids were copied with ToList first, so removing entries does not change the
                // sequence being enumerated.
                state.PcGameLibraries.Remove(id);
            }
        }
    }

    private IPcGameLibraryScope CreateAndActivateNewScopeLocked(
        PcGameLibraryId pcGameLibraryId,
        Scoped<IAccountController> accountScope)
    {
        _log.Info($"creating new scope for {pcGameLibraryId}");

        // The scope receives a split view of its own library state. The removal delegate ties the
        // map entry's lifetime to that split control.
        var scope = _pcGameLibraryScopeFactory.Create(
            pcGameLibraryId,
            accountScope,
            _pcGameLibraryModuleState!.SplitControl(
                s => s.PcGameLibraries[pcGameLibraryId],
                (container, _) => _scopeMap.TryRemove(pcGameLibraryId, out var _)
            )
        );

        // Adopt(scope) runs before GetOrAdd. Callers hold the lock and have already checked that
        // the id is absent, so the new scope is the one stored.
        return _scopeMap.GetOrAdd(pcGameLibraryId, Adopt(scope)).Scope;
    }

    /// <summary>
    /// Inserts an Active state for the id. It is only called with a fresh id from FromNewGuid, so
    /// Add does not meet an existing key.
    /// </summary>
    private void AddLibraryState(PcGameLibraryId pcGameLibraryId)
    {
        // Concurrency: acquire a mutation.
        using var mutation = _pcGameLibraryModuleState!.Mutate(out var state);

        state.PcGameLibraries.Add(
            pcGameLibraryId,
            new Api.PcGameLibraryState
            {
                LibraryId = pcGameLibraryId,
                LibraryStatus = Api.PcGameLibraryState.Types.LibraryStatus.Active,
            });
    }
}

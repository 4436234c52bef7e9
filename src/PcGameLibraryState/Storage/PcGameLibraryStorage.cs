using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState.Storage;

/// <summary>
/// Persists the device-level state of every game.
/// </summary>
public interface IPcGameLibraryStorage
{
    Task<SystemPcGameModuleState> LoadSystemStateAsync();

    /// <summary>
    /// Ignored until LoadSystemStateAsync has run, so the empty state a module starts with never
    /// overwrites the saved one.
    /// </summary>
    Task SaveSystemStateAsync(SystemPcGameModuleState state);
}

public sealed class PcGameLibraryStorage : IPcGameLibraryStorage
{
    public const string SystemStateFileName = "system_pc_game_state.json";
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly string _systemStateFile;
    private readonly object _sync = new();
    private SystemPcGameModuleState? _loaded;
    private bool _confirmed;

    public PcGameLibraryStorage(string dataFolder)
    {
        _systemStateFile = Path.Combine(dataFolder, SystemStateFileName);
    }

    public Task<SystemPcGameModuleState> LoadSystemStateAsync()
    {
        lock (_sync)
        {
            _loaded = ProtoJsonFile.Load<SystemPcGameModuleState>(_systemStateFile);
            _confirmed = _loaded.PcGameStates.Count == 0;
            return Task.FromResult(_loaded.Clone());
        }
    }

    public Task SaveSystemStateAsync(SystemPcGameModuleState state)
    {
        lock (_sync)
        {
            // Until the loaded state has been committed, an empty state is the module's initial
            // one, not a change.
            if (_loaded == null || (!_confirmed && state.PcGameStates.Count == 0))
            {
                return Task.CompletedTask;
            }

            _confirmed = true;
            ProtoJsonFile.Save(_systemStateFile, state);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves every change of the device state until the token is cancelled, then the last one.
    /// </summary>
    public async Task SaveAllChangesAsync(IAsyncObservable<SystemPcGameModuleState> state,
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var changed in state.AllChangesAsync(cancellationToken))
            {
                await SaveSystemStateAsync(changed);
            }
        }
        catch (OperationCanceledException)
        {
            await SaveSystemStateAsync(state.GetCurrentState());
        }
        catch (Exception e)
        {
            _log.Error($"saving the device state failed: {e:full}");
        }
    }
}

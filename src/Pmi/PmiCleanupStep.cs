/*
 * Runs a ppm cleanup command for one package and reports through a bool whether it went through.
 * The library root and package name are read from the game state once, in the constructor, so
 * later changes to that state do not reach the request. ExecuteAsync builds the cleanup request
 * and hands it to the step executor under the step name "cleanup". Any exception from that call is
 * logged and becomes a false result, so callers never see it thrown.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

/// <summary>
/// Run ppm process to clean up resource downloaded by Cloud PC.
/// </summary>
public sealed class PmiCleanupStep : IPmiOperation<bool>
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public interface IFactory
    {
        /// <summary>
        /// Create a new instance of the PMI cleanup step.
        /// </summary>
        IPmiOperation<bool> Create(
            IPpmStepExecutor executor,
            MutableProtoObservable<PcGameState> pcGameState);
    }

    /// <summary>
    /// Passes both arguments straight to the constructor, which needs no other dependencies.
    /// </summary>
    public class Factory : IFactory
    {
        public IPmiOperation<bool> Create(
            IPpmStepExecutor executor,
            MutableProtoObservable<PcGameState> pcGameState
        ) => new PmiCleanupStep(executor, pcGameState);
    }

    private readonly IPpmStepExecutor _executor;
    /// <summary>
    /// Snapshot taken at construction, not re-read when ExecuteAsync runs.
    /// </summary>
    private readonly string _libraryRoot;
    private readonly string _packageName;

    [AutoFactory(
        ReturnType = typeof(IPmiOperation<bool>),
        FactoryBaseType = typeof(IFactory)
    )]
    public PmiCleanupStep(IPpmStepExecutor executor, MutableProtoObservable<PcGameState> pcGameState)
    {
        _executor = executor;
        var state = pcGameState.GetCurrentState();
        _libraryRoot = state.LibraryRoot;
        _packageName = state.PackageName;
    }

    public async Task<bool> ExecuteAsync()
    {
        _log.Info($"running cleanup command for {_packageName}");
        try
        {
            var request = new PpmCommandRequest()
            {
                PpmCleanupCommand = new PpmCleanupCommand()
                {
                    LibraryRoot = _libraryRoot,
                    PackageName = _packageName,
                },
            };

            // Only the absence of an exception counts as success here, since nothing the executor
            // returns is inspected.
            await _executor.ExecuteStepAsync("cleanup", request);

            _log.Info($"cleanup command for {_packageName} done");
            return true;
        }
        catch (Exception ex)
        {
            // Every exception type is caught, so a failed cleanup never propagates to the caller.
            _log.Error($"running cleanup command failed: {ex:full}");
        }

        return false;
    }
}

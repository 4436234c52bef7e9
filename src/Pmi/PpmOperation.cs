/*
 * Defines the shared vocabulary for running PPM commands as named steps: the statuses a step can
 * end with, the step executor contract, a generic operation that yields a result, and the possible
 * outcomes of an update flow.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

public enum PpmStepStatus
{
    Success,
    Failure,
    Interrupted,
    Canceled,
    Paused
}

public interface IPpmStepExecutor : IScopeHosted
{
    /// <summary>
    /// The generic overload also observes process state: stateSelector picks a candidate from each
    /// process state change, and stateProcessor turns a non-null candidate into the step result,
    /// which is returned with the status and any command error.
    /// </summary>
    Task<(
        PpmStepStatus,
        TState?,
        PpmCommandError?)> ExecuteStepAsync<TState>(
        string stepName, 
        PpmCommandRequest ppmCommandRequest,
        Func<PpmProcessState, TState?> stateSelector,
        Func<TState, TState> stateProcessor,
        bool runElevated = false)
        where TState : class;
    
    Task<PpmStepStatus> ExecuteStepAsync(
        string stepName,
        PpmCommandRequest ppmCommandRequest,
        bool runElevated = false);
}

public interface IPmiOperation<T>
{
    Task<T> ExecuteAsync();
}

public enum UpdateFlowResult
{
    Success,
    Interrupted,
    Paused,
    FallbackToFullDownload,
    PatchUnavailableOrCorrupted,
    FatalFailure
}

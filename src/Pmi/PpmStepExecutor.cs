/*
 * Runs one PPM command per call in a newly created, adopted process controller, and turns the way
 * that process ended into a step status. Both public overloads funnel into
 * ExecuteStepInternalAsync; the generic overload adds a local task that watches the controller's
 * process state until the processor yields a result. If the host scope is invalidated, the
 * resulting cancellation is mapped to interrupted, canceled or paused according to the host's
 * invalidation reason, and any other exception becomes a failure. After a command has been
 * attempted, the lease is invalidated and the linked token is cancelled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.Handoff;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

internal sealed class PpmStepExecutor : ScopeHosted, IPpmStepExecutor
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly PpmProcessController.Factory _factory;

    public PpmStepExecutor(PpmProcessController.Factory factory)
    {
        _factory = factory;
    }

    public async Task<(PpmStepStatus, TState?, PpmCommandError?)> ExecuteStepAsync<TState>(
        string stepName,
        PpmCommandRequest ppmCommandRequest,
        Func<PpmProcessState, TState?> stateSelector,
        Func<TState, TState> stateProcessor,
        bool runElevated = false)
        where TState : class
    {
        // Iterates over each change of the selected state, skips null selections, and returns the
        // first non-null value that stateProcessor produces. For example, if the processor returns
        // null for progress states and a value once a final state appears, the task completes only
        // at that final state.
        async Task<TState> StateTaskFactory(IAdopted<PpmProcessController> controller, CancellationToken ct)
        {
            var processState = controller.Scope.PpmProcessState;
            await foreach (TState state in processState.AllChangesOfAsync(stateSelector, ct))
            {
                if (state == null)
                {
                    continue;
                }

                if (stateProcessor(state) is { } result)
                {
                    return result;
                }
            }

            // this is a programming error. The assumed requirement for the state of the PpmProcessState
            // scope would have to be updated to accommodate this scenario.
            throw new InvalidOperationException($"State observation for {stepName} ended unexpectedly.");
        }

        return await ExecuteStepInternalAsync(stepName, ppmCommandRequest, StateTaskFactory, runElevated);
    }

    public async Task<PpmStepStatus> ExecuteStepAsync(
        string stepName,
        PpmCommandRequest ppmCommandRequest,
        bool runElevated = false)
    {
        // Using object as the state type with no factory means no state is observed, so the state
        // element is always default and only the status is kept; the command error is discarded as
        // well.
        var (status, _, _) = await ExecuteStepInternalAsync<object>(
            stepName,
            ppmCommandRequest,
            stateTaskFactory: null,
            runElevated);
        return status;
    }

    private async Task<(
        PpmStepStatus,
        TState?,
        PpmCommandError? ppmCommandError)> ExecuteStepInternalAsync<TState>(
        string stepName,
        PpmCommandRequest ppmCommandRequest,
        Func<IAdopted<PpmProcessController>, CancellationToken, Task<TState>>? stateTaskFactory,
        bool runElevated = false)
        where TState : class
    {
        // Linked to the host's invalidation token, so invalidating the host cancels both the
        // command and the state watcher; it is also cancelled in finally, so a watcher still
        // pending when the step returns stops.
        using var cts = HostInvalidationToken.CreateLinkedCancellationTokenSource();

        _log.Info($"Invoking PPM process for {stepName} with command {ppmCommandRequest}");

        // A null lease is reported as a plain failure without any process being started; the
        // finally block is not reached on this path.
        var ppmProcessControllerLease = Adopt(_factory.Create());

        if (ppmProcessControllerLease == null)
        {
            return (PpmStepStatus.Failure, default, null);
        }
        
        try
        {
            // The process outcome is read afterwards from the controller scope's invalidation and
            // its reason, not from this call.
            var scopeExecution = WhenActive(ppmProcessControllerLease.Scope)
                .BlockingCall(() =>
                    ppmProcessControllerLease.Scope
                        .ExecutePpmCommand(ppmCommandRequest, runElevated, cts.Token));

            await scopeExecution;

            // The task is null when no state was requested; otherwise the watcher shares the
            // linked token, so it stops with the host or when finally cancels it.
            var stateTask = stateTaskFactory?.Invoke(ppmProcessControllerLease, cts.Token);
            var ppmProcessCompletionTask = ppmProcessControllerLease.Scope.WaitForInvalidationAsync();

            // With only the completion task, this simply waits for the process scope to be
            // invalidated; with both tasks, the step continues as soon as either a state result
            // arrives or the process ends.
            var completedTask = stateTask == null
                ? await Task.WhenAny(ppmProcessCompletionTask)
                : await Task.WhenAny(stateTask, ppmProcessCompletionTask);

            _log.Debug($"ppm command waiting done for {stepName}.");

            // Only a faulted watcher that finished first is handled here; a watcher that faults
            // later rethrows when it is awaited below and is caught as a general failure.
            if (stateTask is not null && ReferenceEquals(completedTask, stateTask) && stateTask.IsFaulted)
            {
                _log.Warn($"state processing task completed in faulted state. {stateTask.Exception:full}");
                // Surface faults explicitly instead of falling through to the process exit code
                // checks below.
                return (PpmStepStatus.Failure, default, null);
            }

            // Check if the process finished with an error.
            switch (ppmProcessControllerLease.Scope.FindInvalidationReason())
            {
                // When the state watcher finished first, the process may not be invalidated yet,
                // and any reason this switch does not list falls through the same way a normal
                // exit does, so the step is marked successful.
                case PpmProcessNormalExitReason:
                {
                    break;
                }

                // This is the only branch that returns the PPM command error, so callers can react
                // to the specific failure.
                case PpmProcessExitErrorReason exitError:
                {
                    var commandError = exitError.PpmCommandError;
                    _log.Error(
                        $"failed {stepName}, ppm exited with exit code {exitError.ExitCode}",
                        $"error {commandError}");
                    return (PpmStepStatus.Failure, default, commandError);
                }

                case PpmProcessStartFailureReason:
                {
                    _log.Error($"failed {stepName}, error initializing the ppm process.");
                    return (PpmStepStatus.Failure, default, null);
                }

                case PpmProcessStartTimeoutReason:
                {
                    _log.Error($"failed {stepName}, timeout initializing the ppm process.");
                    return (PpmStepStatus.Failure, default, null);
                }
            }

            ppmProcessControllerLease.Scope.MarkAsSuccess();
            _log.Info($"PPM process for {stepName} completed successfully.");

            if (stateTask is null)
            {
                return (PpmStepStatus.Success, default, null);
            }

            // If the process ended first, the watcher may still be pending; waiting on the host
            // token lets a host invalidation abandon it, which then lands in the cancellation
            // handling below.
            var stepState = await stateTask.WaitAsync(HostInvalidationToken);
            return (PpmStepStatus.Success, stepState, null);
        }
        catch (Exception e)
        {
            if (e is OperationCanceledException)
            {
                // The host's invalidation reason, not the exception itself, decides the status: a
                // host invalidated with PcGameInstallationPausedReason yields Paused, while a
                // cancellation with any unlisted reason or no reason is treated as a failure.
                var reason = HostScope.FindInvalidationReason();
                switch (reason)
                {
                    case AppShutdownReason:
                    {
                        _log.Info($"interrupted during {stepName} process");
                        return (PpmStepStatus.Interrupted, default, null);
                    }
                    case PcGameInstallationCanceledReason:
                    {
                        _log.Info($"canceled during {stepName} process");
                        return (PpmStepStatus.Canceled, default, null);
                    }

                    case PcGameInstallationPausedReason:
                    {
                        _log.Info($"paused during {stepName} process");
                        return (PpmStepStatus.Paused, default, null);
                    }
                    
                    default:
                    {
                        _log.Warn($"Unhandled reason: {reason}. Treating as failure.");
                        return (PpmStepStatus.Failure, default, null);
                    }
                }
            }
            _log.Error($"Error during {stepName} process: {e:full}");

            return (PpmStepStatus.Failure, default, null);
        }
        finally
        {
            // Invalidating the lease ends the controller scope even if the command or watcher is
            // still running, and cancelling the source stops a watcher left pending after an early
            // return.
            ppmProcessControllerLease.Invalidate();
            cts.Cancel();
        }
    }
}

/*
 * Runs a single package-manager command in a child process and ties that process's life to this
 * scope. ExecutePpmCommand starts the process, normally or elevated. It then registers IPC
 * handlers, sends the request and watches for a receipt under a timeout token. Status messages
 * from the process update an observable state. When the process exits, the exit code and the
 * marked-as-success flag decide whether a success or a failure event is recorded, and the scope is
 * invalidated with a matching reason. Any invalidation then flags cancellation in the state and
 * exits the process.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Lock;
using Google.Hpe.Utils.ProcessWrapper;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm
{
    public sealed class PpmProcessController : Scope
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Holds the latest status reported by the process. Each status handler replaces one
        /// command-specific sub-message, and invalidation sets CancellationRequested. Subscribers
        /// see it through PpmProcessState.
        /// </summary>
        private readonly MutableProtoObservable<PpmProcessState> _ppmState =
            new(new PpmProcessState(), logChanges: true);
        /// <summary>
        /// Restarted when the command is sent and stopped both on exit and on invalidation.
        /// Stopping an already stopped stopwatch keeps the elapsed time, so a command that ran 1500
        /// ms reports 1500 ms in the exit log and again in any cancellation log.
        /// </summary>
        private readonly Stopwatch _cmdStopwatch = new();
        private readonly IPpmProcessWrapper _processWrapper;
        private readonly IPpmRecordDetailsProvider _ppmRecordDetailsProvider;
        private readonly IRecorderModule _recorderModule;
        /// <summary>
        /// Completed by the receipt handler and awaited by the timeout watcher.
        /// RunContinuationsAsynchronously keeps the watcher's continuation off the IPC handler
        /// thread that calls TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<bool> _ppmCommandReceiptTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private IIpcRequestHandlerManager<PackageManagerDatagram> _ipcManager;
        /// <summary>
        /// Last error reported by the process over IPC, or null if none arrived. It is read on the
        /// exit path, which can run on another thread, and is passed into the failure details and
        /// the exit error reason.
        /// </summary>
        private volatile PpmCommandError _ppmCommandError;
        /// <summary>
        /// Flipped from false to true by the first ExecutePpmCommand call and never reset, which
        /// makes each controller single-use.
        /// </summary>
        private AtomicBoolean _ppmCommandReceived;
        private PpmCommandRequest _currentRequest;
        private AtomicBoolean _markedAsSuccess;
        private readonly IPhenotypeModule _phenotypeModule;
        private IPhenotypeFlagsController _phenotypeFlagsController;

        [AutoFactory]
        private PpmProcessController(
            [Injected] IPpmProcessWrapperFactory ppmProcessFactory,
            [Injected] IPpmRecordDetailsProvider ppmRecordDetailsProvider,
            [Injected] IRecorderModule recorderModule,
            [Injected] IPhenotypeModule phenotypeModule
        ) : this(ppmProcessFactory.Create(), ppmRecordDetailsProvider, recorderModule, phenotypeModule) { }

        private PpmProcessController(IPpmProcessWrapper processWrapper, IPpmRecordDetailsProvider ppmDetailsProvider,
            IRecorderModule recorderModule, IPhenotypeModule phenotypeModule)
        {
            // Only the process wrapper and the phenotype module are checked for null here. The
            // record details provider and the recorder module are stored as given.
            _processWrapper = Require.NotNull(processWrapper);
            _ppmRecordDetailsProvider = ppmDetailsProvider;
            _recorderModule = recorderModule;
            _phenotypeModule = Require.NotNull(phenotypeModule);
        }

        // We receive “not a real failure” error messages from Ppm in other places
        // (e.g. OPK interacting).
        // Mark the current Ppm process as success, so we don't invalidate the process
        // and break the current installation/... after receiving such not-a-real-failure error messages.
        public void MarkAsSuccess()
        {
            _log.Info($"Ppm process marked as success.");
            _markedAsSuccess.Value = true;
        }

        /// <summary>
        /// Cancellation metrics are recorded before the process is told to exit. Every invalidation
        /// path goes through this method, whether the cause is a normal exit, a failure, a start
        /// failure or a timeout; only the ones that are not a process exit record a cancellation.
        /// </summary>
        protected override void OnInvalidated()
        {
            ProcessMetricsForPpmExit();
            ExitProcessOnInvalidation();
        }

        private void ExitProcessOnInvalidation()
        {
            _log.Info(
                $"Exiting process on invalidation. Is process still running: ",
                $"{_processWrapper.IsProcessRunning()}");
            // Exit runs after ProcessMetricsForPpmExit in OnInvalidated, so cancellation metrics
            // and the state flag are already written when the process is told to stop.
            _processWrapper.Exit();
        }

        /// <summary>
        /// Subscribed to the wrapper's Exited event by ExecutePpmCommand. The IPC manager is
        /// disposed before the outcome is chosen, so no status or error message is handled after
        /// this point. An exit code of 0 always counts as success. A non-zero code counts as
        /// success only if MarkAsSuccess was called earlier; otherwise it is recorded as a failure.
        /// </summary>
        private void HandleProcessExit(object sender, ExitInfoArgs e)
        {
            _cmdStopwatch.Stop();
            var durationMs = _cmdStopwatch.ElapsedMilliseconds;
            _log.Info($"PPM command {_currentRequest?.PpmCommandCase} finished with exit code {e.ExitCode} in",
                $"{durationMs}ms.");
            // Dumps the process output on every exit, whatever the exit code.
            _processWrapper.DumpProcessOutput();
            _log.Debug($"Disposing IPC Manager of PPM process.");
            _ipcManager?.Dispose();
            if (e.ExitCode == 0)
            {
                _log.Info($"PPM command {_currentRequest?.PpmCommandCase} succeeded with exit code 0.");
                LogSuccessAndInvalidate(durationMs);
            }
            else
            {
                if (_markedAsSuccess.Value)
                {
                    _log.Info(
                        $"PPM command {_currentRequest?.PpmCommandCase} succeeded with exit code {e.ExitCode}",
                        $" and was marked as success.");
                    LogSuccessAndInvalidate(durationMs);
                }
                else
                {
                    _log.Warn(
                        $"PPM command {_currentRequest?.PpmCommandCase} failed with exit code {e.ExitCode}.");
                    LogFailureAndInvalidate(durationMs, e.ExitCode);
                }
            }
        }

        // We should only create this log if PPM is successful, because we track success rates.
        private void LogSuccessAndInvalidate(long durationMs)
        {
            // With no current request the event is logged with null details rather than skipped.
            // The download mode is looked up only when a request exists.
            var recordDetails = _currentRequest == null ? null :
                _ppmRecordDetailsProvider.GetCommandSucceededDetails(
                    durationMs, _currentRequest, GetDownloadMode());
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.BSEVENT_PMI_PPM_COMMAND_SUCCEEDED, recordDetails);
            Invalidate<PpmProcessNormalExitReason>();
        }

        private void LogFailureAndInvalidate(long durationMs, int exitCode)
        {
            // Uses the most recent _ppmCommandError, which may be null when the process exited
            // non-zero without sending an error.
            var recordDetails = _currentRequest == null ? null :
                _ppmRecordDetailsProvider.GetCommandFailedDetails(
                    durationMs, _currentRequest, _ppmCommandError);
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.BSEVENT_PMI_PPM_COMMAND_FAILED, recordDetails);
            // The exit error reason carries both the exit code and the reported error.
            // ProcessMetricsForPpmExit recognises this reason type and skips the cancellation
            // event.
            Invalidate(new PpmProcessExitErrorReason()
            {
                ExitCode = exitCode, PpmCommandError = _ppmCommandError
            });
        }

        /// <summary>
        /// Needs _currentRequest to be non-null, as its only caller guarantees. For a download
        /// command whose current state reports a download mode, that mode is returned. For an
        /// install, finalize or uninstall command, or when no state or mode is available, the
        /// result is None.
        /// </summary>
        private DownloadStatusState.Types.PpmDownloadMode GetDownloadMode()
        {
            if (_currentRequest.PpmCommandCase == PpmCommandRequest.PpmCommandOneofCase.PpmDownloadCommand)
            {
                // The state observable may have no current value if the process never sent a
                // download status, which leads to the warning below.
                if (PpmProcessState.TryGetCurrentState(out var currentState))
                {
                    return currentState.DownloadCommandState?
                        .DownloadStatusState?.DownloadMode ?? DownloadStatusState.Types.PpmDownloadMode.None;
                }

                _log.Warn($"Could not get current PPM process state to determine download mode.");
            }

            return DownloadStatusState.Types.PpmDownloadMode.None;
        }

        private void PpmCommandErrorHandler(PpmCommandError request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            // Replaces any earlier error, so if several arrive only the last one reaches the exit
            // path.
            _ppmCommandError = request;
            _log.Info($"Received PPM command error: {request}");
            responder.Respond(new EmptyResponse());
        }

        private void StateHandler(DownloadStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            // The process is answered before the state is mutated, so its reply does not wait on
            // observers of the state change.
            responder.Respond(new EmptyResponse());
            using (_ppmState.Mutate(out var mutable))
            {
                // The whole DownloadCommandState is replaced with a new one wrapping the latest
                // status; nothing from the earlier status is merged in.
                mutable.DownloadCommandState = new DownloadCommandState { DownloadStatusState = request };
            }
        }

        private void StateHandler(InstallFilesStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            responder.Respond(new EmptyResponse());
            using (_ppmState.Mutate(out var mutable))
            {
                // Replaces the install-files sub-state outright with the latest status.
                mutable.InstallFilesCommandState = new InstallFilesCommandState()
                {
                    InstallFilesStatusState = request
                };
            }
        }

        private void StateHandler(FinalizeStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            responder.Respond(new EmptyResponse());
            using (_ppmState.Mutate(out var mutable))
            {
                // Replaces the finalize sub-state outright with the latest status.
                mutable.FinalizeCommandState = new FinalizeCommandState()
                {
                    FinalizeStatusState = request
                };
            }
        }

        private void StateHandler(UninstallStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            responder.Respond(new EmptyResponse());
            using (_ppmState.Mutate(out var mutable))
            {
                // Replaces the uninstall sub-state outright with the latest status.
                mutable.UninstallCommandState = new UninstallCommandState()
                {
                    UninstallStatusState = request
                };
            }
        }

        private void PpmCommandReceiptHandler(PpmCommandReceipt request, Responder<EmptyResponse, PackageManagerDatagram> responder)
        {
            responder.Respond(new EmptyResponse());
            // The acknowledgement event is logged on every receipt. Only the first one completes
            // the task, because TrySetResult ignores later calls.
            var recordDetails = _ppmRecordDetailsProvider.GetCommandAckDetails(_currentRequest);
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.BSEVENT_PMI_PPM_COMMAND_SENT_ACKNOWLEDGED, recordDetails);
            _ppmCommandReceiptTcs.TrySetResult(true);
        }

        public IAsyncObservable<PpmProcessState> PpmProcessState => _ppmState;

        protected override async Task OnActivatingAsync()
        {
            // Sets the flags controller that an elevated start reads. ExecutePpmCommand with
            // runElevated therefore depends on activation having finished first.
            _phenotypeFlagsController = await AddGuardiansAsync(_phenotypeModule.FlagsController);
        }

        private void ProcessMetricsForPpmExit()
        {
            // Also reached when the process exited normally, because that path invalidates the
            // scope. The stopwatch is then already stopped and the elapsed time stays the same.
            _cmdStopwatch.Stop();
            var durationMs = _cmdStopwatch.ElapsedMilliseconds;
            var ppmRequest = _currentRequest;
            // A process that exited, normally or with an error, has its own succeeded or failed
            // event, so only the other invalidations count as a cancellation.
            if (ppmRequest != null
                && FindInvalidationReason() is not (PpmProcessNormalExitReason or PpmProcessExitErrorReason))
            {
                _log.Info($"PPM command {ppmRequest.PpmCommandCase} cancelled after {durationMs}ms.");
                var recordDetails = _ppmRecordDetailsProvider.GetCommandCancelledDetails(ppmRequest);
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.BSEVENT_PMI_PPM_COMMAND_CANCELLED, recordDetails);
            }
            
            // Set on every invalidation, including a normal exit or an error exit, not only on the
            // cancellation branch above.
            using (_ppmState.Mutate(out var mutable))
            {
                mutable.CancellationRequested = true;
            }
        }
        
        /// <summary>
        /// Order matters here. The request and the Exited handler are set before Start, so an exit
        /// that happens immediately is still seen. IPC handlers are registered before the command
        /// is sent, so the process's first messages find a handler. The timeout watcher starts
        /// last.
        /// </summary>
        public void ExecutePpmCommand(PpmCommandRequest ppmCommandRequest, bool runElevated = false, CancellationToken timeoutCancellationToken = default)
        {
            if (!_ppmCommandReceived.CompareAndSet(false, true))
            {
                _log.Error($"Attempt to execute two or more commands in a single PpmProcessController.");
                // We should throw an exception here because we should never even be able to reach this state,
                // and something went wrong if we have.
                throw new InvalidOperationException($"ExecutePpmCommand called twice!");
            }
            _currentRequest = ppmCommandRequest;
            _processWrapper.Exited += HandleProcessExit;
            // The duration therefore covers process start, sending the command and the command's
            // own run time.
            _cmdStopwatch.Restart();

            try
            {
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.BSEVENT_PMI_PPM_ATTEMPTING_TO_START, 
                    _ppmRecordDetailsProvider.GetCommandAttemptDetails(_currentRequest, runElevated));
                if (runElevated)
                {
                    // Reads the phenotype flags controller. If activation has not set it yet, the
                    // resulting exception lands in the catch below as a start failure.
                    _processWrapper.StartElevated(_phenotypeFlagsController.Flags.PmiClientFeature.EnableElevatedCrashpad);
                }
                else
                {
                    _processWrapper.Start();
                }
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.BSEVENT_PMI_PPM_STARTED, 
                    _ppmRecordDetailsProvider.GetCommandAttemptDetails(_currentRequest, runElevated));
            }
            catch (Exception e)
            {
                _log.Warn($"starting ppm process failed: {e}");
                _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                    BattlestarEventCode.BSEVENT_PMI_PPM_PROCESS_START_FAILED,
                    _ppmRecordDetailsProvider.GetCommandAttemptDetails(_currentRequest, runElevated));
                // On a start failure the method returns without an IPC manager, without sending
                // the command and without a timeout watcher; the invalidation alone ends the
                // scope.
                Invalidate<PpmProcessStartFailureReason>();
                return;
            }

            _log.Info($"ppm started, sending command {ppmCommandRequest}");
            // Created only after a successful start, since it wraps the running process's
            // dispatcher. It stays null if the start fails, which is why the exit handler disposes
            // it with a null check.
            _ipcManager = new IpcRequestHandlerManager<PackageManagerDatagram>(_processWrapper.IpcDispatcher);
            _ipcManager.RegisterRequestHandler(IpcMethods.PpmCommandErrorMethod, 
                (PpmCommandError request, Responder<EmptyResponse, PackageManagerDatagram> responder) => 
                    PpmCommandErrorHandler(request, responder));
            _ipcManager.RegisterRequestHandler(IpcMethods.PpmCommandReceiptMethod,
                (PpmCommandReceipt request, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                    PpmCommandReceiptHandler(request, responder));
            // Only the status method matching the request's oneof case gets a handler. For
            // example, a download command registers only DownloadStatusStateMethod, so only
            // DownloadCommandState can change in the state.
            switch (ppmCommandRequest.PpmCommandCase)
            {
                case PpmCommandRequest.PpmCommandOneofCase.PpmDownloadCommand:
                    _ipcManager.RegisterRequestHandler(IpcMethods.DownloadStatusStateMethod, 
                        (DownloadStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder) => 
                            StateHandler(request, responder));
                    break;
                case PpmCommandRequest.PpmCommandOneofCase.PpmInstallFilesCommand:
                    _ipcManager.RegisterRequestHandler(IpcMethods.InstallFilesStatusStateMethod, 
                        (InstallFilesStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                            StateHandler(request, responder));
                    break;
                case PpmCommandRequest.PpmCommandOneofCase.PpmFinalizeInstallationCommand:
                    _ipcManager.RegisterRequestHandler(IpcMethods.FinalizeStatusStateMethod,
                        (FinalizeStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                            StateHandler(request, responder));
                    break;
                case PpmCommandRequest.PpmCommandOneofCase.PpmUninstallCommand:
                    _ipcManager.RegisterRequestHandler(IpcMethods.UninstallStatusStateMethod,
                        (UninstallStatusState request, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                            StateHandler(request, responder));
                    break;
                // A request with no command set is still sent to the process; it just gets no
                // status handler.
                case PpmCommandRequest.PpmCommandOneofCase.None:
                default:
                    _log.Warn($"No request handler registered for PPM command.");
                    break;
            }
            
            _recorderModule.GlobalRecorderLogger.LogInstantEvent(
                BattlestarEventCode.BSEVENT_PMI_PPM_COMMAND_SEND_ATTEMPTED,
                _ppmRecordDetailsProvider.GetCommandAttemptDetails(_currentRequest, runElevated));
            // The response callback does nothing. Progress comes from the receipt, status and
            // error methods, and the outcome comes from the exit code.
            _processWrapper.IpcDispatcher.Request<PpmCommandRequest, EmptyResponse>(
                IpcMethods.PpmCommandMethod, ppmCommandRequest, _ => {});
            
            // Not awaited, so this method returns right after sending. With the default token
            // WaitAsync can never be cancelled, so no timeout invalidation happens and the watcher
            // ends only when a receipt arrives.
            InvalidateScopeOnTimeoutAsync(timeoutCancellationToken);
        }

        /// <summary>
        /// Races the receipt against the token. If the token is cancelled first, the scope is
        /// invalidated as a start timeout, which OnInvalidated records as a cancellation and
        /// follows with a process exit. A receipt that arrives after the token fires does not undo
        /// this.
        /// </summary>
        private async Task InvalidateScopeOnTimeoutAsync(CancellationToken timeoutCt)
        {
            try
            {
                _log.Debug($"waiting for PpmCommandReceipt");
                await _ppmCommandReceiptTcs.Task.WaitAsync(timeoutCt);
                _log.Debug($"done waiting for PpmCommandReceipt");
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"Timeout when executing PPM command");
                Invalidate<PpmProcessStartTimeoutReason>();
            }
        }

        /// <summary>
        /// A hand-written factory that passes the same four dependencies to the injected
        /// constructor, which creates a new process wrapper for each controller.
        /// </summary>
        public class Factory
        {
            private readonly IPpmProcessWrapperFactory _ppmProcessFactory;
            private readonly IPpmRecordDetailsProvider _ppmRecordDetailsProvider;
            private readonly IRecorderModule _recorderModule;
            private readonly IPhenotypeModule _phenotypeModule;

            public Factory(
                IPpmProcessWrapperFactory ppmProcessFactory,
                IPpmRecordDetailsProvider ppmRecordDetailsProvider,
                IRecorderModule recorderModule,
                IPhenotypeModule phenotypeModule)
            {
                _ppmProcessFactory = ppmProcessFactory;
                _ppmRecordDetailsProvider = ppmRecordDetailsProvider;
                _recorderModule = recorderModule;
                _phenotypeModule = phenotypeModule;
            }

            public PpmProcessController Create()
            {
                return new PpmProcessController(_ppmProcessFactory, _ppmRecordDetailsProvider, 
                    _recorderModule, _phenotypeModule);
            }
        }
    }
    
    /// <summary>
    /// The reason used when the process exits with a non-zero code and was not marked as success.
    /// </summary>
    public class PpmProcessExitErrorReason : IScopeInvalidationReason
    {
        public int ExitCode { get; init; }
        public PpmCommandError PpmCommandError { get; init; }
    }

    /// <summary>
    /// Reason used for an exit code of 0, or for a non-zero exit that was marked as success.
    /// </summary>
    public class PpmProcessNormalExitReason : SingletonReason<PpmProcessNormalExitReason>;

    /// <summary>
    /// Reason used when the receipt does not arrive before the timeout token is cancelled.
    /// </summary>
    public class PpmProcessStartTimeoutReason : SingletonReason<PpmProcessStartTimeoutReason>;
}

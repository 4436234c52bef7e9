/*
 * Uninstalls a game, but only if the state shows it as Installed or has an install session that
 * finished with Success. Otherwise it logs a failure event with descriptor 0 and shows an error
 * dialog. It marks an UninstallSession as Working and sends an uninstall command through the
 * executor, with elevation if the install requires it. The command is complete once every reported
 * operation is done. If no completion state arrives, it restores the captured install state, logs
 * descriptor 1 and shows the dialog. On success it marks the UninstallSession as Success and logs
 * the success event.
 */
using System;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <inheritdoc cref="IPmiOperation{TResult}"/>
    public sealed class PmiUninstallStep : IPmiOperation<bool>
    {
        private static readonly Google.Play.Games.Logging.Logger _log = Google
            .Play.Games.Logging.Logger.ForEnclosingType();
        private readonly IPpmStepExecutor _executor;
        private readonly Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> _pcGameState;
        private readonly IRecorderLogger _recorderLogger;
        private readonly RecordDetails _recordDetails;
        private readonly Google.Play.Games.Service.PcGameLibrary.Api.ILibraryDialogService _dialogService;

        public PmiUninstallStep(
            IPpmStepExecutor executor,
            Google.Play.Games.Observables.MutableProtoObservable<Google.Play.Games.Service.PcGameLibrary.Api.PcGameState> pcGameState,
            IRecorderLogger recorderLogger,
            RecordDetails recordDetails,
            Google.Play.Games.Service.PcGameLibrary.Api.ILibraryDialogService dialogService)
        {
            _executor = executor;
            _pcGameState = pcGameState;
            _recorderLogger = recorderLogger;
            _recordDetails = recordDetails;
            _dialogService = dialogService;
        }

        public async Task<bool> ExecuteAsync()
        {
            PcGameState currentState = _pcGameState.GetCurrentState();

            // A session that finished successfully counts as installed even before its result
            // moves into Installed.
            var installSessionCompleted = currentState.InstallSession?.Finished?.Status == Google
                .Play.Games.Service.PcGameLibrary.Api.PcGameInstallSession.Types.Finished.Types.Status.Success ? currentState.InstallSession : null;
            var installed = currentState.Installed;
            if (installed == null && installSessionCompleted == null)
            {
                _log.Info($"cannot uninstall, game not in installed state. current state {currentState}");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GAME_UNINSTALL_FAILURE,
                    0,
                    _recordDetails);
                // The dialog task is not awaited, so false is returned without waiting for the
                // dialog.
                _dialogService.ShowUninstallErrorDialogAsync(
                    _pcGameState.GetCurrentState().Title,
                    false);
                return false;
            }

            // Elevation is read only from Installed, so an uninstall based on a finished install
            // session never asks for it.
            var uninstallRequiresElevation = installed?.UninstallRequiresElevation ?? false;

            // The Installed and completed-session values were captured in locals above, so they
            // can be written back if the command fails.
            this.SetPcGameUninstalling();

            // PMI uninstall command.
            var uninstallCommand = new PpmUninstallCommand()
            {
                LibraryRoot = currentState.LibraryRoot,
                PackageName = currentState.PackageName,
                Version = currentState.VersionName,
                RunUninstallOperations = installed != null
            };

            // PMI package manager command request.
            var pmiPackageManagerCommandRequest = new PpmCommandRequest()
            {
                PpmUninstallCommand = uninstallCommand
            };

            _log.Info($"uninstall started, elevation required: {uninstallRequiresElevation}");

            // Uninstall operations.
            var result = await _executor.ExecuteStepAsync(
                "uninstall",
                pmiPackageManagerCommandRequest,
                (state) =>
                {
                    return state.UninstallCommandState?.UninstallStatusState;
                },
                (state) =>
                {
                    _log.Info($"uninstall status {state.CompletedOperations} completed of {state.TotalOperations}");
                    // Requires at least one completed operation, so zero of zero never counts as
                    // done.
                    if (state.CompletedOperations > 0 && state.CompletedOperations == state.TotalOperations)
                    {
                        return state;
                    }
                    else
                    {
                        return null;
                    }
                },
                uninstallRequiresElevation);

            // Only the completion state decides the result; the step status in Item1 is not
            // checked.
            if (result.Item2 == null)
            {
                _log.Error($"uninstall process failed, going back to installation state");
                // The rollback restores Installed or InstallSession, which share one oneof with
                // UninstallSession, so the Working session goes with it.
                RevertPcGameUninstalling();
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.GAME_UNINSTALL_FAILURE,
                    1,
                    _recordDetails);
                _dialogService.ShowUninstallErrorDialogAsync(
                    _pcGameState.GetCurrentState().Title,
                    true);
                return false;
            }

            // UninstallSession shares one oneof with Installed and InstallSession, so the game no
            // longer counts as installed.
            this.SetPcGameUninstalled();

            _log.Info($"uninstall process completed successfully");
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.GAME_UNINSTALL_SUCCESS,
                _recordDetails);
            return true;

            // Restore the state established by a successful install session. Writing back the
            // captured values rolls back to the last known good installed or updated state.
            void RevertPcGameUninstalling()
            {
                // Writes back the exact objects captured before the uninstall began, so no changes
                // made during the uninstall are kept.
                using (_pcGameState.Mutate(out var state))
                {
                    if (installed != null)
                    {
                        state.Installed = installed;
                    }
                    if (installSessionCompleted != null)
                    {
                        state.InstallSession = installSessionCompleted;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the game as being uninstalled while the command runs.
        /// </summary>
        private void SetPcGameUninstalling()
        {
            using (_pcGameState.Mutate(out var state))
            {
                state.UninstallSession = new PcGameUninstallSession()
                {
                    Status = PcGameUninstallSession.Types.Status.Working
                };
            }
        }

        /// <summary>
        /// Marks the uninstall as done after the command reports every operation complete.
        /// </summary>
        private void SetPcGameUninstalled()
        {
            using (_pcGameState.Mutate(out var state))
            {
                state.UninstallSession = new PcGameUninstallSession()
                {
                    Status = PcGameUninstallSession.Types.Status.Success
                };
            }
        }
    }
}

/*
 * Finalizes a downloaded package by running a ppm finalize command, then records the package as
 * installed in the shared game state. ExecuteAsync returns true at once if an Installed entry
 * already exists. It returns false unless the install session finished successfully and carries
 * package properties. Those properties decide whether finalize runs with elevation. The executor's
 * callback stops once all operations report completed. With a result, the local MutateInstalled
 * copies paths, arguments and the session's duration metrics into a new Installed record.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

/// <summary>
/// Run finalize process to finalize for a single package.
/// </summary>
public sealed class PmiFinalizeInstallationStep : IPmiOperation<bool>
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly MutableProtoObservable<PcGameState> _pcGameState;
    private readonly IPpmStepExecutor _executor;
    private readonly IClock _clock;
    private readonly string _libraryRoot;
    private readonly string _packageName;

    /// <summary>
    /// The library root and package name are passed in directly rather than read from the game
    /// state.
    /// </summary>
    public PmiFinalizeInstallationStep(
        IPpmStepExecutor executor,
        MutableProtoObservable<PcGameState> pcGameState,
        IClock clock,
        string libraryRoot,
        string packageName
    )
    {
        _executor = executor;
        _pcGameState = pcGameState;
        _clock = clock;
        _libraryRoot = libraryRoot;
        _packageName = packageName;
    }

    public async Task<bool> ExecuteAsync()
    {
        var state = _pcGameState.GetCurrentState();
        if (state.Installed != null)
        {
            _log.Info("already installed, do not need to run finalize");
            return true;
        }

        // Binds packageProperties only when Finished has Success status and non-null
        // PackageProperties; any other shape, including a null session, returns false.
        if (state.InstallSession is not
            { Finished.Status: PcGameInstallSession.Types.Finished.Types.Status.Success,
                Finished.PackageProperties: { } packageProperties })
        {
            _log.Info($"cannot running finalize, since package state is {state}");
            return false;
        }

        var elevationRequired = packageProperties.ElevationRequiredForFinalize;
        // Version comes from the state read at the start, not from the constructor.
        var request = new PpmCommandRequest()
        {
            PpmFinalizeInstallationCommand = new PpmFinalizeInstallationCommand()
            {
                LibraryRoot = _libraryRoot,
                PackageName = _packageName,
                Version = state.VersionName,
            }
        };

        _log.Info($"Finalize started, elevation required: {elevationRequired}");

        var (status, result, _) = await _executor.ExecuteStepAsync<FinalizeStatusState>(
            "finalize", request,
            state => state.FinalizeCommandState?.FinalizeStatusState,
            state =>
            {
                _log.Info($"finalize status {state.CompletedOperations} completed of {state.TotalOperations}");
                // Zero completed operations never ends the wait, even when the total is also zero.
                // For example, 3 of 3 returns the state, while 0 of 0 returns null.
                return state.CompletedOperations > 0 && state.CompletedOperations == state.TotalOperations
                    ? state
                    : null;
            }, elevationRequired);

        // A null result means the callback never returned a state, so nothing is written to the
        // game state.
        if (result == null)
        {
            _log.Error($"Finalize step failed with status {status}");
            return false;
        }

        // This elevation flag is about later uninstalling, separate from the finalize-time flag
        // taken from the package properties.
        var requiresElevation = result.UninstallStatus == FinalizeStatusState.Types.UninstallStatus.ElevationRequired;

        MutateInstalled(requiresElevation);

        _log.Info("finalize process completed successfully.");

        return true;

        void MutateInstalled(bool requiresElevation)
        {
            using var _ = _pcGameState.Mutate(out var gameState);
            // Re-checks inside the mutation because the state may have changed while finalize ran,
            // and throws instead of returning false.
            var finished = gameState.InstallSession?.Finished;
            if (finished == null)
                throw new InvalidOperationException("not in finished state");

            var operationMs = gameState.InstallSession.OperationDurationMs;
            var downloadMs = gameState.InstallSession.DownloadDurationMs;
            var installMs = gameState.InstallSession.InstallDurationMs;

            // LastLaunchedTimestampMs starts at zero and InstalledTimestampMs takes the current
            // clock time.
            gameState.Installed = new PcGameInstalled
            {
                LauncherPath = finished.PackageProperties.LauncherPath,
                InstallationRootPath = finished.PackageProperties.InstallationRootPath,
                WpkManifestPath = finished.PackageProperties.WpkManifestPath,
                WpkManifestSignaturePath = finished.PackageProperties.WpkManifestSignaturePath,
                Arguments = { finished.PackageProperties.Arguments },
                InstalledTimestampMs = _clock.UtcNow.ToUnixTimeMilliseconds(),
                LastLaunchedTimestampMs = 0,
                UninstallRequiresElevation = requiresElevation,
                InstallationMetrics = new PcGameInstallationMetrics
                {
                    OperationDurationMs = operationMs,
                    DownloadDurationMs = downloadMs,
                    InstallDurationMs = installMs,
                }
            };
        }
    }
}

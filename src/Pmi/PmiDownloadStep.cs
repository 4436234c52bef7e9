/*
 * Drives the download of a wpk package through a ppm process and mirrors its progress into the
 * shared game state. ExecuteAsync checks that the relevant session, the fresh install session or
 * the update's install session, is pending or downloading, then sends a download request. The
 * executor calls back with each reported status. The local UpdateInstallSession writes each report
 * into that session along with speed, ETA and accumulated durations. The callback returns the
 * state once the status is Downloaded, and the executor's status and error come back as a tuple.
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
/// Run a ppm process to download a wpk file.
/// </summary>
public sealed class PmiDownloadStep
    : IPmiOperation<(PpmStepStatus, PpmCommandError)>
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public interface IFactory
    {
        /// <summary>
        /// Creates an instance of <see cref="PmiDownloadStep"/>.
        /// </summary>
        IPmiOperation<(PpmStepStatus, PpmCommandError)> Create(
            IPpmStepExecutor executor,
            MutableProtoObservable<PcGameState> pcGameState,
            string downloadUrl,
            long downloadSize,
            string version,
            bool updating);
    }

    /// <summary>
    /// Holds the injected clock and speed-calculator factory and combines them with the
    /// per-download arguments the caller supplies.
    /// </summary>
    public class Factory : IFactory
    {
        private readonly IClock _clock;
        private readonly IDownloadSpeedCalculator.IFactory _speedCalculatorFactory;

        public Factory(IClock clock, IDownloadSpeedCalculator.IFactory speedCalculatorFactory)
        {
            _clock = clock;
            _speedCalculatorFactory = speedCalculatorFactory;
        }

        public IPmiOperation<(PpmStepStatus, PpmCommandError)> Create(
            IPpmStepExecutor executor,
            MutableProtoObservable<PcGameState> pcGameState,
            string downloadUrl,
            long downloadSize,
            string version,
            bool updating
        ) => new PmiDownloadStep(
            _clock,
            _speedCalculatorFactory,
            executor,
            pcGameState,
            downloadUrl,
            downloadSize,
            version,
            updating
        );
    }

    private readonly IPpmStepExecutor _executor;
    private readonly string _downloadUrl;
    private readonly long _downloadSize;
    private readonly string _version;
    private readonly MutableProtoObservable<PcGameState> _pcGameState;
    private readonly IClock _clock;
    private readonly string _libraryRoot;
    private readonly string _packageName;
    private readonly bool _updating;
    /// <summary>
    /// Owned by this step alone and reset when the download reports Downloaded.
    /// </summary>
    private readonly IDownloadSpeedCalculator _speedCalculator;

    /// <summary>
    /// Start time for current ppm process.
    /// </summary>
    private long _startTimeMs;

    [AutoFactory(
        ReturnType = typeof(IPmiOperation<(PpmStepStatus, PpmCommandError)>),
        FactoryBaseType = typeof(IFactory)
    )]
    public PmiDownloadStep(
        [Injected] IClock clock,
        [Injected] IDownloadSpeedCalculator.IFactory speedCalculatorFactory,
        IPpmStepExecutor executor,
        MutableProtoObservable<PcGameState> pcGameState,
        string downloadUrl,
        long downloadSize,
        string version,
        bool updating
    )
    {
        _executor = executor;
        _pcGameState = pcGameState;
        _clock = clock;
        _speedCalculator = speedCalculatorFactory.Create();
        _downloadUrl = downloadUrl;
        _downloadSize = downloadSize;
        _version = version;
        _updating = updating;
        {
            // Library root and package name are fixed at construction, while ExecuteAsync reads
            // the session state fresh.
            var state = pcGameState.GetCurrentState();
            _libraryRoot = state.LibraryRoot;
            _packageName = state.PackageName;
        }
    }

    public async Task<(PpmStepStatus, PpmCommandError)> ExecuteAsync()
    {
        // Start of this ppm session only; DownloadDurationMs adds time elapsed since this point to
        // the duration carried over from earlier sessions.
        _startTimeMs = _clock.UtcNow.ToUnixTimeMilliseconds();
        var state = _pcGameState.GetCurrentState();
        // Store the duration from the previous sessions. This indicates the duration of the
        // install so far, previous to the ongoing session.
        var previousSessionDuration = (_updating
                ? state.UpdateSession?.UpdateInstallSession
                : state.InstallSession)?.OperationDurationMs
            ?? 0;
        // Same as previousSessionDuration, but for the download part.
        var previousDownloadDuration = (_updating
                ? state.UpdateSession?.UpdateInstallSession
                : state.InstallSession)?.DownloadDurationMs
            ?? 0;

        // A missing session counts as not pending, so updating with a null UpdateSession throws
        // here before any request is sent.
        if (!_updating && !IsPendingOrDownloading(state.InstallSession))
            throw new InvalidOperationException(
                "cannot start download; not in pending or downloading state");
        if (_updating &&
            !IsPendingOrDownloading(state.UpdateSession?.UpdateInstallSession))
            throw new InvalidOperationException(
                "cannot start download for update; not in pending or downloading state");

        var request = new PpmCommandRequest()
        {
            PpmDownloadCommand = new PpmDownloadCommand()
            {
                LibraryRoot = _libraryRoot,
                PackageName = _packageName,
                Version = _version,
                WpkDownloadUrl = _downloadUrl,
                WpkSizeBytes = _downloadSize,
            }
        };

        // The selector pulls the download status out of each command state, and the callback
        // returns the state to finish or null to keep going.
        var (status, _, error) = await _executor.ExecuteStepAsync<DownloadStatusState>(
            "download", request,
            state => state.DownloadCommandState?.DownloadStatusState,
            state =>
            {
                // Without a byte count, bytes are estimated from the percentage. For example, a
                // 1,000,000 byte download at Progress 37 gives 370,000.
                var finishedBytes = state.DownloadProgress?.BytesDownloaded ??
                                    (long)(_downloadSize * (state.Progress / 100.0));
                _log.Info($"ppm download reported finishedBytes={finishedBytes},",
                    $" progress={state.Progress}, status={state.Status}");

                // State is written before the stop decision, so the final Downloaded report also
                // lands in the session.
                UpdateInstallSession(
                    finishedBytes, state.Progress, state.Status);

                // continue download if it is still downloading or not started.
                return state.Status switch
                {
                    DownloadStatusState.Types.Status.UpdateRequested => null, // continue looping
                    DownloadStatusState.Types.Status.Downloading => null, // continue the loop
                    DownloadStatusState.Types.Status.Downloaded => state,
                    _ => null
                };
            }
        );

        _log.Info($"download finished with status {status}");
        if (status == PpmStepStatus.Success)
        {
            // Reads state again because UpdateInstallSession has changed it while the download
            // ran.
            var currentState = _pcGameState.GetCurrentState();
            var session = _updating
                ? currentState.UpdateSession?.UpdateInstallSession
                : currentState.InstallSession;
            _log.Info($"Download step completed in {session?.DownloadDurationMs} ms.");
        }

        return (status, error);

        void UpdateInstallSession(
            long finishedBytes, int progress,
            DownloadStatusState.Types.Status downloadStatus)
        {
            // Every write below happens inside this using scope over the mutable game state.
            using var _ = _pcGameState.Mutate(out var gameState);

            // The null-forgiving operators rely on the session found by the check at the start of
            // ExecuteAsync still being present.
            var installSession = _updating
                ? gameState.UpdateSession!.UpdateInstallSession!
                : gameState.InstallSession!;
            // Speed and ETA are computed on every report, including the Downloaded one.
            var speed = _speedCalculator.RecordProgress(finishedBytes, _downloadSize);

            switch (downloadStatus)
            {
                case DownloadStatusState.Types.Status.UpdateRequested:
                case DownloadStatusState.Types.Status.Downloading:
                    installSession.Downloading = new PcGameInstallSession.Types.Downloading
                    {
                        ProgressPercentage = progress,
                        DownloadProgress = new DownloadProgress()
                        {
                            SpeedMetrics = new DownloadSpeedMetrics()
                            {
                                LatestRecordedBytesPerSecond = speed.SpeedBytesPerSec
                            },
                            BytesDownloaded = finishedBytes,
                            BytesTotal = _downloadSize,
                            EtaSeconds = speed.EtaSeconds
                        }
                    };
                    break;

                case DownloadStatusState.Types.Status.Downloaded:
                    _speedCalculator.Reset();

                    installSession.Downloaded = new PcGameInstallSession.Types.Downloaded();
                    break;

                // This throw runs before the callback's switch is reached, so any other status
                // ends in an exception rather than the switch's null arm.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(downloadStatus), downloadStatus, null);
            }

            var currentTimeMs = _clock.UtcNow.ToUnixTimeMilliseconds();

            // Operation time counts from the session's own start stamp, while download time counts
            // from this step's start. For example, a previous download duration of 60,000 and
            // 5,000 ms since _startTimeMs gives 65,000.
            installSession.OperationDurationMs =
                previousSessionDuration + (currentTimeMs - installSession.StartedTimestampMs);
            installSession.DownloadDurationMs =
                previousDownloadDuration + (currentTimeMs - _startTimeMs);
        }
    }

    /// <summary>
    /// A null session yields false because both null-conditional checks are null.
    /// </summary>
    internal static bool IsPendingOrDownloading(PcGameInstallSession? session) =>
        session?.Pending != null || session?.Downloading != null;
}

/*
 * ScriptedExecutor plays a list of download reports through the step's selector and processor.
 * Before each report it moves the FakeClock forward, and after each it keeps a snapshot of the
 * game state. The test runs PmiDownloadStep on an install session and on an update session. It
 * reads progress, speed, ETA and durations from the snapshots.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Xunit;
using Status = Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types.Status;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PmiDownloadStepTests
{
    /// <summary>Feeds the reports to the step's callbacks, moving the clock before each.</summary>
    private sealed class ScriptedExecutor(FakeClock clock, MutableProtoObservable<PcGameState> game,
        params (int AfterMs, DownloadStatusState Report)[] reports) : IPpmStepExecutor
    {
        public List<PcGameState> Snapshots { get; } = new();

        /// <summary>
        /// A report whose selection is null skips the processor, but its snapshot is still taken.
        /// The first non-null processor result ends the step with Success. If all reports pass
        /// without one, the step fails.
        /// </summary>
        public Task<(PpmStepStatus, TState?, PpmCommandError?)> ExecuteStepAsync<TState>(string stepName,
            PpmCommandRequest ppmCommandRequest, Func<PpmProcessState, TState?> stateSelector,
            Func<TState, TState> stateProcessor, bool runElevated = false) where TState : class
        {
            foreach (var (afterMs, report) in reports)
            {
                clock.UtcNow += TimeSpan.FromMilliseconds(afterMs);
                var selected = stateSelector(new PpmProcessState
                {
                    DownloadCommandState = new DownloadCommandState { DownloadStatusState = report },
                });
                var result = selected == null ? null : stateProcessor(selected);
                Snapshots.Add(game.GetCurrentState().Clone());
                if (result != null)
                {
                    return Task.FromResult<(PpmStepStatus, TState?, PpmCommandError?)>((PpmStepStatus.Success, result, null));
                }
            }
            return Task.FromResult<(PpmStepStatus, TState?, PpmCommandError?)>((PpmStepStatus.Failure, null, null));
        }

        public Task<PpmStepStatus> ExecuteStepAsync(string stepName, PpmCommandRequest ppmCommandRequest,
            bool runElevated = false) => throw new NotSupportedException();
    }

    /// <summary>Bytes (or the percentage of the size), speed, ETA; durations add to the earlier runs'.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Reports_UpdateProgressSpeedAndDurationsOfTheRunningSession(bool updating)
    {
        var clock = new FakeClock();
        long start = clock.UtcNow.ToUnixTimeMilliseconds();
        // The session started 1000 ms before the clock, with 10,000 ms of earlier operation time
        // and 4,000 ms of earlier download time.
        var session = new PcGameInstallSession
        {
            StartedTimestampMs = start - 1000, OperationDurationMs = 10_000, DownloadDurationMs = 4_000,
            Pending = new(),
        };
        var state = new PcGameState { PackageName = "game", LibraryRoot = "/games" };
        if (updating)
            (state.Installed, state.UpdateSession) = (new(), new() { UpdateInstallSession = session });
        else
            state.InstallSession = session;
        var game = new MutableProtoObservable<PcGameState>(state);
        // The reports arrive 2000, 4000 and 5000 ms after the start.
        var executor = new ScriptedExecutor(clock, game,
            (2000, new DownloadStatusState { Status = Status.Downloading, Progress = 25 }),
            (2000, new DownloadStatusState
            {
                Status = Status.Downloading, Progress = 75,
                DownloadProgress = new() { BytesDownloaded = 1_500_000, BytesTotal = 2_000_000 },
            }),
            (1000, new DownloadStatusState { Status = Status.Downloaded, Progress = 100 }));
        var step = new PmiDownloadStep.Factory(clock, new DownloadSpeedCalculator.Factory(clock))
            .Create(executor, game, "http://files/game.wpk", 2_000_000, "1.0", updating);

        Assert.Equal((PpmStepStatus.Success, null), await step.ExecuteAsync());

        PcGameInstallSession Session(int i) => updating
            ? executor.Snapshots[i].UpdateSession.UpdateInstallSession
            : executor.Snapshots[i].InstallSession;
        // The first report has only Progress 25, so the bytes are 25% of 2,000,000, which is
        // 500,000.
        Assert.Equal((25, 500_000L), (Session(0).Downloading.ProgressPercentage,
            Session(0).Downloading.DownloadProgress.BytesDownloaded));
        // From 500,000 to 1,500,000 bytes in 2 s gives 500,000 B/s. The 500,000 bytes left then
        // take an ETA of 1 s.
        Assert.Equal(new DownloadProgress
        {
            BytesDownloaded = 1_500_000, BytesTotal = 2_000_000, EtaSeconds = 1,
            SpeedMetrics = new DownloadSpeedMetrics { LatestRecordedBytesPerSecond = 500_000 },
        }, Session(1).Downloading.DownloadProgress);
        // The operation time is 10,000 plus 1000 before the start plus 2000, giving 13,000. The
        // download time is 4,000 plus 2,000, giving 6,000. Each later report adds its own gap to
        // both.
        Assert.Equal((13_000, 6_000), (Session(0).OperationDurationMs, Session(0).DownloadDurationMs));
        Assert.Equal((15_000, 8_000), (Session(1).OperationDurationMs, Session(1).DownloadDurationMs));
        // The Downloaded report moves the session to Downloaded and ends the step with Success.
        Assert.NotNull(Session(2).Downloaded);
        Assert.Equal((16_000, 9_000), (Session(2).OperationDurationMs, Session(2).DownloadDurationMs));
    }
}

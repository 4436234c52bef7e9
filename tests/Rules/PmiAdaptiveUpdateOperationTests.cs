/*
 * FakeSteps implements the download, install-files and cleanup step factories. It answers from a
 * result queue for each URL and a queue of install results, and logs every step in the order it
 * runs. The tests run PmiAdaptiveUpdateOperation with a patch URL and a full URL. They check how
 * many times the patch is tried and the pauses between attempts, then the fallback to the full
 * download, and that the update session is cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Xunit;
using RetriableError = Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features.Types.PmiClientFeature.Types.RetriableErrors.Types.RetriableError;
using WpkDeliveryInfo = Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

/// <summary>The steps, answering from per-URL and per-call scripts.</summary>
public sealed class FakeSteps : PmiDownloadStep.IFactory, PmiInstallFilesStep.IFactory, PmiCleanupStep.IFactory
{
    /// <summary>
    /// Each download of a URL takes that URL's next scripted result. A missing or empty queue gives
    /// Success with no error.
    /// </summary>
    public Dictionary<string, Queue<(PpmStepStatus, PpmCommandError?)>> Downloads { get; } = new();

    /// <summary>
    /// When no install result is queued, the install succeeds.
    /// </summary>
    public Queue<PpmStepStatus> Installs { get; } = new();

    public List<string> Calls { get; } = new();

    /// <summary>
    /// The function runs only when ExecuteAsync is called, so Calls follows execution order, not
    /// creation order.
    /// </summary>
    private sealed class Step<T>(Func<T> run) : IPmiOperation<T>
    {
        public Task<T> ExecuteAsync() => Task.FromResult(run());
    }

    public IPmiOperation<(PpmStepStatus, PpmCommandError)> Create(IPpmStepExecutor executor,
        MutableProtoObservable<PcGameState> pcGameState, string downloadUrl, long downloadSize, string version,
        bool updating) => new Step<(PpmStepStatus, PpmCommandError)>(() =>
    {
        Calls.Add("download " + downloadUrl);
        return Downloads.TryGetValue(downloadUrl, out var results) && results.Count > 0
            ? results.Dequeue()!
            : (PpmStepStatus.Success, null!);
    });

    public IPmiOperation<PpmStepStatus> Create(IPpmStepExecutor executor, MutableProtoObservable<PcGameState> pcGameState,
        WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo, GameMetadata gameMetadata, bool updating,
        bool enableIntegrityCheck = false) => new Step<PpmStepStatus>(() =>
    {
        Calls.Add("install");
        return Installs.Count > 0 ? Installs.Dequeue() : PpmStepStatus.Success;
    });

    /// <summary>
    /// Cleanup always succeeds; it is logged, so tests can filter it out.
    /// </summary>
    public IPmiOperation<bool> Create(IPpmStepExecutor executor, MutableProtoObservable<PcGameState> pcGameState) =>
        new Step<bool>(() =>
        {
            Calls.Add("cleanup");
            return true;
        });
}

public sealed class PmiAdaptiveUpdateOperationTests
{
    private const string Patch = "http://files/game-2.patch";
    private const string Full = "http://files/game-2.wpk";

    private readonly FakeSteps _steps = new();
    private readonly FakeFlags _flags = new();
    private readonly FakeClock _clock = new();
    private readonly MutableProtoObservable<PcGameState> _state =
        new(new PcGameState { PackageName = "game", Installed = new PcGameInstalled() });

    /// <summary>
    /// Each call builds a fresh operation for version 2, with a 10-byte patch and a 100-byte full
    /// package, over an installed game. It returns the operation's result.
    /// </summary>
    private Task<bool> UpdateAsync() =>
        new PmiAdaptiveUpdateOperation(_steps, _steps, _steps, _clock,
            new WpkDeliveryInfo
            {
                PmiInfo = new WpkDeliveryInfo.PmiWpkDeliveryInfo
                {
                    VersionName = "2", VersionCode = 2,
                    FullDownloadInfo = new WpkDeliveryInfo.WpkDownloadInfo { DownloadUrl = new Uri(Full), Size = 100 },
                    PatchDownloadInfo = new WpkDeliveryInfo.PatchWpkDownloadInfo { DownloadUrl = new Uri(Patch), Size = 10 },
                },
            },
            new GameMetadata(), new FakeRecorder(), _state, null!, "game", false, _flags).ExecuteAsync();

    private int CallsOf(string call) => _steps.Calls.Count(c => c == call);
    /// <summary>
    /// Retriable errors (configured ones replace 500, 502, 503, 504) are tried up to the count in all, with a
    /// growing pause; then the full download follows.
    /// </summary>
    [Theory]
    [InlineData(503, null, 3)]
    [InlineData(404, null, 1)]
    [InlineData(429, 429, 3)]
    [InlineData(503, 429, 1)]
    public async Task PatchDownload_IsRetriedOnlyOnRetriableErrorsThenFallsBackToFull(int httpError,
        int? configured, int expectedAttempts)
    {
        // The rows show this count is the total number of attempts, not extra retries.
        _flags.Flags.PmiClientFeature.DeltaPatchDownloadRetryCount = 3;
        if (configured is { } code)
        {
            _flags.Flags.PmiClientFeature.PatchDownloadRetriableErrors = new()
            {
                Errors = { new RetriableError { ErrorFieldNumber = PpmCommandError.HttpErrorFieldNumber, SubErrorCodes = { code } } },
            };
        }
        var error = new PpmCommandError { HttpError = new() { ErrorCode = httpError } };
        // Five failures are queued, more than three attempts use, so the patch never succeeds.
        _steps.Downloads[Patch] = new(Enumerable.Repeat((PpmStepStatus.Failure, (PpmCommandError?)error), 5));

        Assert.True(await UpdateAsync());

        Assert.Equal(expectedAttempts, CallsOf("download " + Patch));
        // The pauses are 500 ms times the attempt number: 500 and 1000 ms for 3 attempts, and none
        // for 1.
        Assert.Equal(Enumerable.Range(1, expectedAttempts - 1).Select(n => TimeSpan.FromMilliseconds(500 * n)),
            _clock.Delays);
        Assert.Equal(1, CallsOf("download " + Full));
        Assert.Equal(1, CallsOf("install"));
        Assert.Null(_state.GetCurrentState().UpdateSession);
    }

    [Fact]
    public async Task PatchDownload_WithoutTheClientFeatureFlags_IsTriedOnceThenFallsBackToFull()
    {
        // Without PmiClientFeature, even 503 gets a single attempt.
        _flags.Flags.PmiClientFeature = null;
        _steps.Downloads[Patch] = new([(PpmStepStatus.Failure, new PpmCommandError { HttpError = new() { ErrorCode = 503 } })]);

        Assert.True(await UpdateAsync());

        Assert.Equal(["download " + Patch, "download " + Full, "install"], _steps.Calls.Where(c => c != "cleanup"));
    }

    [Fact]
    public async Task PatchThatFailsToApply_FallsBackToTheFullDownload()
    {
        // Only the first install, the patch, fails; the full install after it succeeds.
        _steps.Installs.Enqueue(PpmStepStatus.Failure);

        Assert.True(await UpdateAsync());

        Assert.Equal(["download " + Patch, "install", "download " + Full, "install"],
            _steps.Calls.Where(c => c != "cleanup"));
        Assert.Null(_state.GetCurrentState().UpdateSession);
    }
}

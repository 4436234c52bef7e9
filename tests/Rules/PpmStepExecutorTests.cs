/*
 * Runs PpmStepExecutor against FakePpm, a scripted fake of the package-manager process, its
 * factory and its IPC pipe, all hosted in a TestHost. The executor gets the process through
 * PpmProcessController.Factory and sends the command. The fake acknowledges it on a pool thread
 * and then plays the test's script, which pushes messages into the handlers the executor
 * registered and ends the process with an exit code. The tests check how exit codes, start
 * failures and the host's invalidation reason become a PpmStepStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Protobuf;
using Xunit;
using ExitInfoArgs = Google.Hpe.Utils.ProcessWrapper.ProcessWrapper.ExitInfoArgs;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

/// <summary>A package-manager process and its pipe; the script runs on the command; Exit() ends it with -1.</summary>
public sealed class FakePpm : IPpmProcessWrapper, IPpmProcessWrapperFactory, IIpcDispatcher<PackageManagerDatagram>
{
    /// <summary>
    /// Handlers registered by the code under test, keyed by IPC method name; Send casts the stored
    /// delegate back to its message type, so a script can only send on a method whose handler is
    /// already registered.
    /// </summary>
    private readonly ConcurrentDictionary<string, Delegate> _handlers = new();
    /// <summary>
    /// 0 while the process runs, 1 once it has ended; IsProcessRunning reads it too.
    /// </summary>
    private int _exited;

    public bool FailStart { get; init; }
    public Action<FakePpm>? OnCommand { get; init; }
    /// <summary>
    /// Continuations run asynchronously, so a test awaiting this does not run inline on the pool
    /// thread before the script starts.
    /// </summary>
    public TaskCompletionSource CommandReceived { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public event EventHandler<ExitInfoArgs>? Exited;
    public event EventHandler? Invalidated;
    public IIpcDispatcher<PackageManagerDatagram> IpcDispatcher => this;
    public IPpmProcessWrapper Create() => this;

    public void Start()
    {
        if (FailStart)
        {
            throw new InvalidOperationException("cannot start");
        }
    }

    public void StartElevated(bool enableElevatedCrashpad = false) => Start();
    public void Exit() => ExitWith(-1);

    public void ExitWith(int code)
    {
        // The exchange lets only the first exit raise Exited, however many calls race.
        if (Interlocked.Exchange(ref _exited, 1) == 0)
        {
            Exited?.Invoke(this, new ExitInfoArgs(code));
        }
    }

    public void Send<T>(IpcMethod<T, EmptyResponse> method, T message) where T : IMessage<T>, new() =>
        ((Action<T, Action<EmptyResponse>>)_handlers[method.Name])(message, _ => { });

    public void Request<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method, TRequest request,
        Action<TResponse> onResponse)
        where TRequest : IMessage<TRequest>, new() where TResponse : IMessage<TResponse>, new()
    {
        // Only the command request has behavior; any other request gets no response.
        if (method.Name == IpcMethods.PpmCommandMethod.Name)
        {
            _ = Task.Run(() =>
            {
                // The receipt comes first, then CommandReceived, then the script. A test that has
                // seen CommandReceived therefore knows the receipt handler already ran and the
                // command is in flight.
                Send(IpcMethods.PpmCommandReceiptMethod, new PpmCommandReceipt());
                CommandReceived.TrySetResult();
                OnCommand?.Invoke(this);
            });
        }
    }

    public IDisposable HandleRequests<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
        Action<TRequest, Action<TResponse>> handler)
        where TRequest : IMessage<TRequest>, new() where TResponse : IMessage<TResponse>, new()
    {
        _handlers[method.Name] = handler;
        // Disposing the returned object removes the handler stored under that method name.
        return new Removal(() => _handlers.TryRemove(method.Name, out _));
    }

    public Task StartHandshakeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public string GetPpmLogPath() => "";
    public bool IsProcessRunning() => _exited == 0;
    public void DumpProcessOutput() { }
    /// <summary>
    /// Disposing raises Invalidated, not Exited.
    /// </summary>
    public void Dispose() => Invalidated?.Invoke(this, EventArgs.Empty);

    private sealed class Removal(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}

public sealed class PpmStepExecutorTests
{
    private static readonly PpmCommandRequest Download = new()
    {
        PpmDownloadCommand = new PpmDownloadCommand { PackageName = "game", Version = "1" },
    };

    private static async Task<(TestHost Host, PpmStepExecutor Executor)> StartAsync(FakePpm ppm)
    {
        var host = await TestHost.StartAsync();
        // The same FakePpm is the process factory, so the controller always receives this one
        // process.
        var factory = new PpmProcessController.Factory(ppm, new PpmRecordDetailsProvider(), new FakeRecorder(),
            new FakeFlags());
        return (host, host.Hosting(new PpmStepExecutor(factory)));
    }

    private static Task<(PpmStepStatus, DownloadStatusState?, PpmCommandError?)> DownloadAsync(PpmStepExecutor executor) =>
        executor.ExecuteStepAsync<DownloadStatusState>("download", Download,
            state => state.DownloadCommandState?.DownloadStatusState,
            state => state.Status == DownloadStatusState.Types.Status.Downloaded ? state : null);

    [Fact]
    public async Task ProcessEnds_MapToSuccessOrFailure()
    {
        async Task<(PpmStepStatus, DownloadStatusState?, PpmCommandError?)> RunAsync(FakePpm ppm) =>
            await DownloadAsync((await StartAsync(ppm)).Executor);
        var downloaded = new DownloadStatusState { Status = DownloadStatusState.Types.Status.Downloaded, Progress = 100 };
        var error = new PpmCommandError { HttpError = new() { ErrorCode = 503 } };

        // A Downloaded state followed by exit code 0 is Success carrying that state.
        Assert.Equal((PpmStepStatus.Success, downloaded, null), await RunAsync(new FakePpm
        {
            OnCommand = ppm => { ppm.Send(IpcMethods.DownloadStatusStateMethod, downloaded); ppm.ExitWith(0); },
        }));
        // An error message followed by exit code 1 is Failure carrying the error and no state.
        Assert.Equal((PpmStepStatus.Failure, null, error), await RunAsync(new FakePpm
        {
            OnCommand = ppm => { ppm.Send(IpcMethods.PpmCommandErrorMethod, error); ppm.ExitWith(1); },
        }));
        // A process that cannot start is Failure with neither state nor error.
        Assert.Equal((PpmStepStatus.Failure, null, null), await RunAsync(new FakePpm { FailStart = true }));
    }

    public static TheoryData<IScopeInvalidationReason, PpmStepStatus> HostReasons => new()
    {
        { AppShutdownReason.Instance, PpmStepStatus.Interrupted },
        { SingletonReason<PcGameInstallationCanceledReason>.Instance, PpmStepStatus.Canceled },
        { SingletonReason<PcGameInstallationPausedReason>.Instance, PpmStepStatus.Paused },
        { SingletonReason<PcGameUninstalledReason>.Instance, PpmStepStatus.Failure },
    };

    /// <summary>The host's reason classifies the end of a step that watches a state.</summary>
    [Theory]
    [MemberData(nameof(HostReasons))]
    public async Task HostInvalidatedDuringTheCommand_MapsItsReason(IScopeInvalidationReason reason,
        PpmStepStatus expected)
    {
        // With no script the command never finishes, so only the host's invalidation can end the
        // step.
        var ppm = new FakePpm();
        var (host, executor) = await StartAsync(ppm);
        Task<PpmStepStatus> step = DownloadAsync(executor).ContinueWith(t => t.Result.Item1);
        // Waiting for the command to arrive makes the invalidation land mid-command rather than
        // before the step has started.
        await ppm.CommandReceived.Task.WaitAsync(TimeSpan.FromSeconds(10));

        host.Invalidate(reason);

        Assert.Equal(expected, await step.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}

/*
 * These are test doubles for the library's dependencies. Each one records what it is given in a
 * list or queue that tests read back, and some take scripted failures. TestHost is an activated
 * module: a test uses it to host or adopt scopes, to wait for a scoped value to become active, and
 * to poll for results that arrive asynchronously. FakeClock and FakeGateway use counters that are
 * spent on the first calls. With them a test can let the first delays or fetches behave
 * differently from later ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Features = Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

/// <summary>An active module that hosts and adopts what a test hands it.</summary>
public sealed class TestHost : Module<Runnable>
{
    /// <summary>
    /// The host is activated before it is returned, so callers can host, adopt and read scoped
    /// values at once.
    /// </summary>
    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host.ActivateAsync();
        return host;
    }

    public T Hosting<T>(T hosted) where T : IScopeHosted => Host(hosted);
    public IAdopted<T> Adopting<T>(T scope) where T : IScope => Adopt(scope);

    /// <summary>
    /// This waits until the scoped value is active and returns it. WaitAsync throws a
    /// TimeoutException if that takes more than 10 seconds.
    /// </summary>
    public Task<T> ValueAsync<T>(Scoped<T> scoped) =>
        WhenActive(scoped).BlockingReturn(v => v).WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// This polls up to 500 times at 20 ms intervals, about 10 seconds in all. It returns the last
    /// read whether or not done held, so the caller's assertion reports any timeout.
    /// </summary>
    public static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
    {
        for (int i = 0; i < 500 && !done(read()); i++)
        {
            await Task.Delay(20);
        }
        return read();
    }
}

public sealed class FakeAuth(string id) : IAuthenticatedAccountController
{
    public Task<string> AccountId => Task.FromResult(id);
}

public sealed class FakeAccount : IAccountController
{
    /// <summary>
    /// Tests pass these sources wherever a scoped account or authenticated account is expected.
    /// </summary>
    public readonly ScopedEntitySource<IAccountController> Scope = new();
    public readonly ScopedEntitySource<IAuthenticatedAccountController> Authenticated = new();

    public FakeAccount(string email, bool authenticated = true)
    {
        Email = email;
        Scope.Provide(this);
        // If authenticated is false, the Authenticated source is never given a value.
        if (authenticated)
        {
            Authenticated.Provide(new FakeAuth("id-" + email));
        }
    }

    public string Email { get; }
    public Scoped<IAuthenticatedAccountController> GetAuthenticatedScope() => Authenticated;
    public Scoped<IAccountController> GetEnclosingAccountScope() => Scope;
}

public sealed class FakeFlags : IPhenotypeModule, IPhenotypeFlagsController
{
    private readonly ScopedEntitySource<IPhenotypeFlagsController> _controller = new();

    public FakeFlags()
    {
        _controller.Provide(this);
    }

    /// <summary>
    /// Both feature messages start out empty, so tests can set single fields or replace a whole
    /// feature with null.
    /// </summary>
    public Features Flags { get; } = new()
    {
        PmiClientFeature = new(), AppLibraryFeature = new(),
    };

    public Scoped<IPhenotypeFlagsController> FlagsController => _controller;
}

/// <summary>Time moves when a test moves it; delays are recorded.</summary>
public sealed class FakeClock(bool blockDelays = false) : IClock
{
    /// <summary>
    /// The clock starts at 1,000,000 ms after the Unix epoch and moves only when a test sets
    /// UtcNow.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.FromUnixTimeMilliseconds(1_000_000);

    public List<TimeSpan> Delays { get; } = new();

    /// <summary>With blocking delays, how many of the first delays still end at once.</summary>
    public int FreeDelays { get; set; }

    /// <summary>
    /// Every requested delay is recorded under a lock on Delays. Without blockDelays the condition
    /// short-circuits, so each delay completes at once and FreeDelays is untouched. With
    /// blockDelays and FreeDelays set to 1, the first call sees 1 and completes, leaving 0. Every
    /// later call sees 0 or less and waits until its token is cancelled.
    /// </summary>
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default)
    {
        lock (Delays)
        {
            Delays.Add(delay);
            return blockDelays && FreeDelays-- <= 0 ? Task.Delay(Timeout.Infinite, cancellationToken) : Task.CompletedTask;
        }
    }
}

/// <summary>
/// Descriptor and Metric are null when the logging overload used does not take them.
/// </summary>
public sealed record RecordedEvent(int Code, long? Descriptor, long? Metric, RecordDetails? Details);

public sealed class FakeRecorder : IRecorderModule, IRecorderLogger
{
    public ConcurrentQueue<RecordedEvent> Events { get; } = new();

    /// <summary>
    /// Global and per-account loggers are this one instance, so all events land in the same Events
    /// queue.
    /// </summary>
    public IRecorderLogger GlobalRecorderLogger => this;
    public IRecorderLogger GetAccountRecorderLogger(IAccountController account) => this;
    public void LogInstantEvent(int eventCode, RecordDetails? details) => Events.Enqueue(new(eventCode, null, null, details));
    public void LogInstantEventWithDescriptor(int eventCode, long descriptor, RecordDetails? details) =>
        Events.Enqueue(new(eventCode, descriptor, null, details));
    public void LogInstantEventWithMetric(int eventCode, long metricValue, RecordDetails? details) =>
        Events.Enqueue(new(eventCode, null, metricValue, details));
    public void LogInstantEventWithDescriptorAndMetric(int eventCode, long descriptor, long metricValue, RecordDetails? details) =>
        Events.Enqueue(new(eventCode, descriptor, metricValue, details));
}

public sealed class FakeGateway : IGatewayClientModule
{
    public ConcurrentQueue<(PublishPcEventToWaypointRequest Request, IAuthenticatedAccountController Account)> Published { get; } = new();

    /// <summary>How many of the first entitlement fetches are cancelled (a timeout) instead of answered.</summary>
    public int CancelledFetches { get; set; }

    /// <summary>
    /// The post-decrement spends the counter. With CancelledFetches set to 1, the first fetch
    /// faults with TaskCanceledException and later fetches return an empty game list.
    /// </summary>
    public Task<List<DynastyGame>> GetDynastyGamesAsync(IAuthenticatedAccountController account, CancellationToken ct) =>
        CancelledFetches-- > 0
            ? Task.FromException<List<DynastyGame>>(new TaskCanceledException("timed out"))
            : Task.FromResult(new List<DynastyGame>());
    /// <summary>
    /// Delivery info and metadata throw NotSupportedException, so tests using this fake must not
    /// reach them.
    /// </summary>
    public Task<WpkDeliveryInfo> GetWpkDeliveryInfoAsync(string packageName, IAuthenticatedAccountController account,
        WpkDeliveryParameters? parameters, CancellationToken ct) => throw new NotSupportedException();
    public Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames,
        IAuthenticatedAccountController account, CancellationToken ct) => throw new NotSupportedException();
    public Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request, IAuthenticatedAccountController account,
        CancellationToken ct)
    {
        // Each request is stored with the account it was sent under, so tests can check both.
        Published.Enqueue((request, account));
        return Task.CompletedTask;
    }
}

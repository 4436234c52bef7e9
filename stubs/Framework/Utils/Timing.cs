// Stands in for the maker's framework: clock and delays (Google.Hpe.Utils.Timing), with the system implementation.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils.Timing
{
    public interface IDelayer
    {
        /// <summary>Completes after <paramref name="delay"/>; throws OperationCanceledException when cancelled.</summary>
        Task Delay(TimeSpan delay, CancellationToken cancellationToken = default);
    }

    public interface IClock : IDelayer
    {
        DateTimeOffset UtcNow { get; }
    }

    /// <summary>The real clock and delayer.</summary>
    public sealed class SystemClock : IClock
    {
        public static SystemClock Instance { get; } = new();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default) => Task.Delay(delay, cancellationToken);
    }
}

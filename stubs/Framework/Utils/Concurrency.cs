// Stands in for the maker's framework: small concurrency helpers (Google.Hpe.Utils).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    /// <summary>A boolean with atomic operations; a mutable struct, so an unassigned field is false.</summary>
    public struct AtomicBoolean
    {
        private int _value;

        public bool Value
        {
            get => Volatile.Read(ref _value) != 0;
            set => Volatile.Write(ref _value, value ? 1 : 0);
        }

        /// <summary>Sets the value and returns the previous one.</summary>
        public bool GetAndSet(bool newValue) => Interlocked.Exchange(ref _value, newValue ? 1 : 0) != 0;

        /// <summary>Sets the value only if it equals <paramref name="expected"/>; true if it did.</summary>
        public bool CompareAndSet(bool expected, bool newValue)
        {
            int e = expected ? 1 : 0;
            return Interlocked.CompareExchange(ref _value, newValue ? 1 : 0, e) == e;
        }
    }

    /// <summary>A non-reentrant asynchronous mutual exclusion.</summary>
    public sealed class AsyncLock : IAsyncDisposable
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private readonly CancellationTokenSource _disposed = new();

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed.IsCancellationRequested, this);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            try
            {
                await _semaphore.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ObjectDisposedException(nameof(AsyncLock));
            }
            return new Releaser(_semaphore);
        }

        /// <summary>Fails pending and later waiters; a current holder still releases normally.</summary>
        public ValueTask DisposeAsync()
        {
            _disposed.Cancel();
            return ValueTask.CompletedTask;
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    semaphore.Release();
                }
            }
        }
    }

    public static class LinkedCancellationToken
    {
        public static CancellationTokenSource Create(CancellationToken first, CancellationToken second)
            => CancellationTokenSource.CreateLinkedTokenSource(first, second);
    }

    public static class CancellationTokenExtensions
    {
        public static CancellationTokenSource CreateLinkedCancellationTokenSource(this CancellationToken token)
            => CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    public static class TaskExtensions
    {
        public static bool IsSucceeded(this Task task) => task.IsCompletedSuccessfully;
    }

    public static class EventHandlerExtensions
    {
        /// <summary>Invokes each subscriber on its own; an exception goes to <paramref name="onError"/>.</summary>
        public static void TryInvoke<T>(this EventHandler<T>? handler, object? sender, T args, Action<Exception> onError)
        {
            if (handler == null)
            {
                return;
            }
            foreach (Delegate subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((EventHandler<T>)subscriber)(sender, args);
                }
                catch (Exception e)
                {
                    onError(e);
                }
            }
        }
    }
}

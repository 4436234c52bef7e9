// Stands in for the maker's observables library: interfaces, the mutation handle and the return modes.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Observables
{
    /// <summary>A state that can be read and watched; committed states are snapshots nobody modifies.</summary>
    public interface IAsyncObservable<T> where T : class
    {
        IObservableTestHooks ForTests { get; }

        T GetCurrentState();

        bool TryGetCurrentState([NotNullWhen(true)] out T? state);

        Task<T> GetCurrentStateAsync(CancellationToken cancellationToken = default);

        IAsyncEnumerable<T> AllChangesAsync(CancellationToken cancellationToken = default);

        /// <summary>The selection now, then each different selection, until <paramref name="cancellationToken"/> is cancelled.</summary>
        IAsyncEnumerable<TResult> AllChangesOfAsync<TResult>(Func<T, TResult> selector, CancellationToken cancellationToken);

        /// <summary>(previous, new) selection pairs; the first has no previous.</summary>
        IAsyncEnumerable<(TResult? Old, TResult New)> AllChangesOfAsync<TResult>(Func<T, TResult> selector);
    }

    public interface IObservableTestHooks
    {
        /// <summary>True when no mutation is open and every watcher has taken every change; false after a short wait otherwise.</summary>
        Task<bool> WaitUntilIdleAsync();
    }

    /// <summary>What ReturnControlToParent does with the parent's entry.</summary>
    public enum ReturnControlMode
    {
        Normal, // Keeps the entry, unless the split created it from an initial value.
        Preserve, // Keeps the entry with the child's last state.
        Delete, // Removes the entry.
        EraseStateOnly, // Removes the entry's state.
        CommitOnInvalidationIfChanged, // Keeps the entry; publishes nothing more if nothing changed.
        CommitOnInvalidationAlways, // Keeps the entry and publishes a parent change even if nothing changed.
    }

    /// <summary>An open mutation; disposing it commits the working copy unless SetShouldCommit(false) was called.</summary>
    public sealed class Mutation : IDisposable
    {
        private readonly Action<bool> _end;
        private bool _shouldCommit = true;
        private int _ended;

        internal Mutation(Action<bool> end)
        {
            _end = end;
        }

        public void SetShouldCommit(bool shouldCommit) => _shouldCommit = shouldCommit;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
            {
                _end(_shouldCommit);
            }
        }
    }
}

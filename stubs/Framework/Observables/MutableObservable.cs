// Stands in for the maker's observables library: a mutable state with snapshots, mutations and change streams.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Holds the current committed state. Mutate hands out a copy under <see cref="SyncRoot"/> (re-entrant) and
    /// commits it on dispose. A split child (see MutableProtoObservable.SplitControl) is a view of one map entry of
    /// its parent: it reads through to the parent and writes its commits into it, so every level publishes.
    /// </summary>
    public class MutableObservable<T> : IAsyncObservable<T> where T : class
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        internal readonly ObservableCore Core;
        private readonly bool _logChanges;
        private readonly Func<T?>? _readParent;
        private readonly Action<T?>? _writeParent;
        private readonly bool _removeOnNormalReturn;
        private readonly Action<T?>? _onReturned;
        private T? _state;
        private T? _last;
        private bool _ended;

        public MutableObservable(T initialState, bool logChanges = false)
        {
            Core = new ObservableCore();
            _state = _last = initialState ?? throw new ArgumentNullException(nameof(initialState));
            _logChanges = logChanges;
        }

        private protected MutableObservable(ObservableCore core, Func<T?> readParent, Action<T?> writeParent,
            bool removeOnNormalReturn, Action<T?> onReturned)
        {
            Core = core;
            _readParent = readParent;
            _writeParent = writeParent;
            _removeOnNormalReturn = removeOnNormalReturn;
            _onReturned = onReturned;
            _last = readParent();
        }

        /// <summary>The lock taken by Mutate and Commit; shared by a whole split tree.</summary>
        public object SyncRoot => Core.Sync;

        public IObservableTestHooks ForTests => Core;

        /// <summary>The current state, or null when there is none (for example a deleted split entry).</summary>
        private protected T? Current
        {
            get
            {
                if (_readParent == null || _ended)
                {
                    return _state;
                }
                T? state = _readParent();
                if (state != null)
                {
                    _last = state;
                }
                return state;
            }
        }

        /// <summary>The current state, or the last known one once there is none.</summary>
        public T GetCurrentState() => Current ?? _last ?? throw new InvalidOperationException("The observable has no state.");

        public bool TryGetCurrentState([NotNullWhen(true)] out T? state)
        {
            state = Current;
            return state != null;
        }

        public Task<T> GetCurrentStateAsync(CancellationToken cancellationToken = default) => WaitUntil(_ => true, cancellationToken);

        /// <summary>Completes with the first state (the current one or a later commit) that satisfies <paramref name="predicate"/>.</summary>
        public async Task<T> WaitUntil(Func<T, bool> predicate, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await foreach (T? state in StatesAsync(cancellationToken).ConfigureAwait(false))
            {
                if (state != null && predicate(state))
                {
                    return state;
                }
            }
            throw new OperationCanceledException("Control of the observable was returned.");
        }

        /// <summary>The current state, then every later committed state, until cancelled or control is returned.</summary>
        public async IAsyncEnumerable<T> AllChangesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            T? last = null;
            await foreach (T? state in StatesAsync(cancellationToken).ConfigureAwait(false))
            {
                // A root yields every commit; a split child only when its entry differs.
                if (state != null && !ReferenceEquals(state, last) && (_readParent == null || !state.Equals(last)))
                {
                    last = state;
                    yield return state;
                }
            }
        }

        public async IAsyncEnumerable<TResult> AllChangesOfAsync<TResult>(Func<T, TResult> selector,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            bool first = true;
            TResult last = default!;
            await foreach (T? state in StatesAsync(cancellationToken).ConfigureAwait(false))
            {
                if (state == null)
                {
                    continue;
                }
                TResult selected = selector(state);
                if (first || !SelectionEquals(last, selected))
                {
                    first = false;
                    last = selected;
                    yield return selected;
                }
            }
        }

        public async IAsyncEnumerable<(TResult? Old, TResult New)> AllChangesOfAsync<TResult>(Func<T, TResult> selector)
        {
            bool first = true;
            TResult? last = default;
            await foreach (TResult selected in AllChangesOfAsync(selector, CancellationToken.None).ConfigureAwait(false))
            {
                yield return (first ? default : last, selected);
                first = false;
                last = selected;
            }
        }

        /// <summary>Opens a mutation of a working copy; holds <see cref="SyncRoot"/> until it is disposed.</summary>
        public Mutation Mutate(out T state)
        {
            Monitor.Enter(Core.Sync);
            try
            {
                T current = Current ?? _last ?? throw new InvalidOperationException("The observable has no state.");
                T copy = Copy(current);
                state = copy;
                Core.OpenMutations++;
                return new Mutation(commit =>
                {
                    try
                    {
                        if (commit && (ReferenceEquals(copy, current) || !copy.Equals(current)))
                        {
                            CommitLocked(copy);
                        }
                    }
                    finally
                    {
                        Core.OpenMutations--;
                        Monitor.Exit(Core.Sync);
                    }
                });
            }
            catch
            {
                Monitor.Exit(Core.Sync);
                throw;
            }
        }

        /// <summary>Applies <paramref name="mutator"/> to a working copy and commits it if it returns true.</summary>
        public void Mutate(Func<T, bool> mutator)
        {
            lock (Core.Sync)
            {
                T copy = Copy(Current ?? _last ?? throw new InvalidOperationException("The observable has no state."));
                if (mutator(copy))
                {
                    CommitLocked(copy);
                }
            }
        }

        /// <summary>Replaces the whole state and publishes it.</summary>
        public void Commit(T newState)
        {
            ArgumentNullException.ThrowIfNull(newState);
            lock (Core.Sync)
            {
                CommitLocked(newState);
            }
        }

        private protected virtual T Copy(T state) => state is IDeepCloneable<T> cloneable ? cloneable.Clone() : state;

        /// <summary>Changes a copy of the current state and commits it; the caller holds the lock.</summary>
        private protected void UpdateLocked(Action<T> change)
        {
            T copy = Copy(Current ?? _last ?? throw new InvalidOperationException("The observable has no state."));
            change(copy);
            CommitLocked(copy);
        }

        /// <summary>Ends the split: applies <paramref name="mode"/> to the parent entry, then runs the callback once.</summary>
        private protected void ReturnControl(ReturnControlMode mode)
        {
            T? final;
            lock (Core.Sync)
            {
                if (_ended)
                {
                    return;
                }
                final = Current;
                bool remove = mode is ReturnControlMode.Delete or ReturnControlMode.EraseStateOnly
                    || (mode == ReturnControlMode.Normal && _removeOnNormalReturn);
                if (_writeParent != null && final != null)
                {
                    if (remove)
                    {
                        _writeParent(null);
                    }
                    else if (mode == ReturnControlMode.CommitOnInvalidationAlways)
                    {
                        _writeParent(Copy(final));
                    }
                }
                _state = remove ? null : final;
                _ended = true;
                Core.Publish();
            }
            _onReturned?.Invoke(final);
        }

        private void CommitLocked(T state)
        {
            if (_ended)
            {
                return;
            }
            if (_writeParent != null)
            {
                _writeParent(state);
            }
            else
            {
                _state = state;
                Core.Publish();
            }
            _last = state;
            if (_logChanges)
            {
                _log.Debug($"{typeof(T).Name} changed: {state}");
            }
        }

        /// <summary>The state at subscription, then the state at every later publication, in order.</summary>
        private async IAsyncEnumerable<T?> StatesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ObservableCore.Subscriber subscriber = Core.Subscribe(() => (Current, _ended));
            try
            {
                while (true)
                {
                    (object? State, bool Ended) item;
                    Task? wait;
                    lock (Core.Sync)
                    {
                        wait = subscriber.TryTake(out item) ? null : subscriber.WaitAsync();
                    }
                    if (wait != null)
                    {
                        await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    yield return (T?)item.State;
                    if (item.Ended)
                    {
                        yield break;
                    }
                }
            }
            finally
            {
                Core.Unsubscribe(subscriber);
            }
        }

        private static bool SelectionEquals<TResult>(TResult a, TResult b)
        {
            if (Equals(a, b))
            {
                return true;
            }
            return a is IEnumerable left && b is IEnumerable right && a is not string
                && left.Cast<object?>().SequenceEqual(right.Cast<object?>());
        }
    }

    /// <summary>The lock, the publications and the watchers shared by a root observable and its split children.</summary>
    internal sealed class ObservableCore : IObservableTestHooks
    {
        private readonly List<Subscriber> _subscribers = [];

        public object Sync { get; } = new();

        /// <summary>Mutations open now; changed under <see cref="Sync"/>.</summary>
        public int OpenMutations { get; set; }

        /// <summary>Gives every watcher its view of the new state; the caller holds <see cref="Sync"/>.</summary>
        public void Publish() => _subscribers.ForEach(subscriber => subscriber.Push());

        public Subscriber Subscribe(Func<(object? State, bool Ended)> read)
        {
            lock (Sync)
            {
                var subscriber = new Subscriber(read);
                subscriber.Push();
                _subscribers.Add(subscriber);
                return subscriber;
            }
        }

        public void Unsubscribe(Subscriber subscriber)
        {
            lock (Sync)
            {
                _subscribers.Remove(subscriber);
            }
        }

        public async Task<bool> WaitUntilIdleAsync()
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (IsIdle())
                {
                    return true;
                }
                await Task.Delay(5).ConfigureAwait(false);
            }
            return IsIdle();
        }

        private bool IsIdle()
        {
            if (!Monitor.TryEnter(Sync))
            {
                return false;
            }
            try
            {
                return OpenMutations == 0 && _subscribers.TrueForAll(subscriber => subscriber.IsIdle);
            }
            finally
            {
                Monitor.Exit(Sync);
            }
        }

        /// <summary>One watcher's queue of states not yet taken; used under <see cref="Sync"/>.</summary>
        internal sealed class Subscriber(Func<(object? State, bool Ended)> read)
        {
            private readonly Queue<(object? State, bool Ended)> _items = new();
            private TaskCompletionSource? _waiter;

            public bool IsIdle => _items.Count == 0;

            public void Push()
            {
                _items.Enqueue(read());
                _waiter?.TrySetResult();
                _waiter = null;
            }

            public bool TryTake(out (object? State, bool Ended) item) => _items.TryDequeue(out item);

            public Task WaitAsync() => (_waiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
    }
}

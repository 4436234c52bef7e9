// Stands in for the maker's scoping framework: the life cycle state shared by scopes and scoped values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Scoping
{
    /// <summary>
    /// Pending, then active, then invalidated (terminal, first reason wins). Dependents are told synchronously
    /// when it is invalidated; they must only do cheap work (store a reason, schedule handlers).
    /// </summary>
    internal sealed class Lifetime(string name)
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly TaskCompletionSource _active = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private List<Action>? _onActive = [];
        private HashSet<Dependent>? _dependents = [];
        private IScopeInvalidationReason? _reason;

        public string Name { get; } = name;

        public bool IsActive => _active.Task.IsCompletedSuccessfully;

        public IScopeInvalidationReason? Reason => Volatile.Read(ref _reason);

        public bool IsInvalidated => Reason != null;

        public CancellationToken Token => _cts.Token;

        public Task Activated => _active.Task;

        public Task Done => _done.Task;

        /// <summary>Becomes active and runs the queued actions; false if already active or invalidated.</summary>
        public bool Activate()
        {
            List<Action> actions;
            lock (_gate)
            {
                if (_reason != null || _onActive == null)
                {
                    return false;
                }
                actions = _onActive;
                _onActive = null;
                _active.TrySetResult();
            }
            actions.ForEach(action => action());
            return true;
        }

        /// <summary>Runs <paramref name="action"/> when active (now if already); never if invalidated first.</summary>
        public void WhenActive(Action action)
        {
            lock (_gate)
            {
                if (_reason != null)
                {
                    return;
                }
                if (_onActive != null)
                {
                    _onActive.Add(action);
                    return;
                }
            }
            action();
        }

        /// <summary>Calls <paramref name="onInvalidated"/> on invalidation (now if already); returns its remover.</summary>
        public Action AddDependent(Func<IScopeInvalidationReason, Task> onInvalidated)
        {
            var dependent = new Dependent(onInvalidated);
            lock (_gate)
            {
                if (_dependents != null)
                {
                    _dependents.Add(dependent);
                    return () =>
                    {
                        lock (_gate)
                        {
                            _dependents?.Remove(dependent);
                        }
                    };
                }
            }
            Run(dependent, Reason!);
            return () => { };
        }

        /// <summary>Invalidates if not yet; returns the dependents' tasks, or null when already invalidated.</summary>
        public Task[]? TryInvalidate(IScopeInvalidationReason reason)
        {
            HashSet<Dependent> dependents;
            lock (_gate)
            {
                if (_reason != null)
                {
                    return null;
                }
                // The reason is stored before the token is cancelled, so a canceled caller can read it.
                Volatile.Write(ref _reason, reason);
                dependents = _dependents!;
                _dependents = null;
                _onActive = null;
            }
            _active.TrySetCanceled();
            // Marks the token cancelled now; its callbacks run on the thread pool, not on the caller's stack.
            _ = _cts.CancelAsync();
            return dependents.Select(dependent => Run(dependent, reason)).ToArray();
        }

        public void Complete() => _done.TrySetResult();

        private static Task Run(Dependent dependent, IScopeInvalidationReason reason)
        {
            try
            {
                return dependent.OnInvalidated(reason);
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        private sealed class Dependent(Func<IScopeInvalidationReason, Task> onInvalidated)
        {
            public Func<IScopeInvalidationReason, Task> OnInvalidated { get; } = onInvalidated;
        }
    }
}

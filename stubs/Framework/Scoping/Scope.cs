// Stands in for the maker's scoping framework: a scope with activation, invalidation, adoption and hosting.
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Scoping
{
    /// <summary>
    /// Activated when adopted by an active parent (or by the start program for modules): OnActivatingAsync, then
    /// active (WaitForActivationAsync completes, WhenActive builders provide), then OnActiveAsync. Invalidate stores
    /// the first reason, cancels InvalidationToken, invalidates the dependents (adopted children, hosted objects,
    /// provided entities, guarded scopes) with the same reason, and runs OnInvalidated / OnInvalidatedAsync on the
    /// thread pool; WaitForInvalidationAsync completes after them.
    /// </summary>
    public abstract class Scope : IScope, IScopeHost
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        internal readonly Lifetime Life;
        private int _activationStarted;
        private Task _dependentsDone = Task.CompletedTask;

        protected Scope(string? name = null)
        {
            Life = new Lifetime(name ?? GetType().Name);
        }

        public bool IsValid => !Life.IsInvalidated;

        public bool IsInvalidated => Life.IsInvalidated;

        public CancellationToken InvalidationToken => Life.Token;

        public IScopeInvalidationReason? FindInvalidationReason() => Life.Reason;

        public Task WaitForActivationAsync() => Life.Activated;

        public Task WaitForInvalidationAsync() => Life.Done;

        /// <summary>Completes when this scope and everything depending on it have finished invalidating.</summary>
        internal Task WaitForAllInvalidatedAsync() => Task.WhenAll(Life.Done, _dependentsDone);

        public void Invalidate(IScopeInvalidationReason reason)
        {
            Task[]? dependents = Life.TryInvalidate(reason ?? ReleasedReason.Instance);
            if (dependents == null)
            {
                return;
            }
            _dependentsDone = Task.WhenAll(dependents);
            _ = Task.Run(() => RunInvalidationHandlersAsync(_dependentsDone));
        }

        public void Invalidate<TReason>() where TReason : IScopeInvalidationReason, new() => Invalidate(new TReason());

        public override string ToString() => Life.Name;

        protected virtual Task OnActivatingAsync() => Task.CompletedTask;

        protected virtual Task OnActiveAsync() => Task.CompletedTask;

        protected virtual void OnInvalidated()
        {
        }

        protected virtual Task OnInvalidatedAsync(Task dependentInvalidationTask) => Task.CompletedTask;

        protected ActivationBuilder WhenActive() => new(Life, []);

        protected ActivationBuilder<T> WhenActive<T>(Scoped<T> source) => new(Life, source);

        protected T Host<T>(T hosted) where T : IScopeHosted
        {
            Require.NotNull(hosted);
            if (hosted is ScopeHosted scopeHosted)
            {
                scopeHosted.AttachTo(this);
            }
            if (hosted is IDisposable disposable)
            {
                Life.AddDependent(_ => Task.Run(disposable.Dispose));
            }
            return hosted;
        }

        protected IAdopted<T> Adopt<T>(T scope) where T : IScope => AdoptCore(scope);

        /// <summary>
        /// Waits until <paramref name="guardian"/> is active and returns its value; from then on this scope is
        /// invalidated with the guardian's reason when the guardian goes. Throws OperationCanceledException if the
        /// guardian is invalidated first.
        /// </summary>
        protected async Task<T> AddGuardiansAsync<T>(Scoped<T> guardian)
        {
            Require.NotNull(guardian);
            Action remove = guardian.Life.AddDependent(reason =>
            {
                Invalidate(reason);
                return Task.CompletedTask;
            });
            Life.AddDependent(_ =>
            {
                remove();
                return Task.CompletedTask;
            });
            return await guardian.GetValueAsync().ConfigureAwait(false);
        }

        protected ScopedEntitySource<T> CreateScopedEntitySource<T>()
        {
            var source = new ScopedEntitySource<T>($"{Life.Name}/{typeof(T).Name}");
            Life.AddDependent(source.InvalidateCore);
            return source;
        }

        protected bool CanResolve<T, TStage>(IResolvable<T> resolvable) => Modules.CanResolve<T, TStage>(resolvable);

        protected Task<T> ResolveAsync<T, TStage>(IResolvable<T> resolvable)
            => Modules.ResolveAsync<T, TStage>(resolvable, InvalidationToken);

        internal IAdopted<T> AdoptCore<T>(T scope) where T : IScope
        {
            Require.NotNull(scope);
            if (scope is Scope child)
            {
                Action remove = Life.AddDependent(reason =>
                {
                    child.Invalidate(reason);
                    return child.WaitForAllInvalidatedAsync();
                });
                child.Life.AddDependent(_ =>
                {
                    remove();
                    return Task.CompletedTask;
                });
                Life.WhenActive(child.StartActivation);
            }
            else
            {
                Life.AddDependent(reason =>
                {
                    scope.Invalidate(reason);
                    return scope.WaitForInvalidationAsync();
                });
            }
            return new Adopted<T>(scope);
        }

        /// <summary>Starts activation once, on the thread pool; the caller never waits for it.</summary>
        internal void StartActivation()
        {
            if (Interlocked.Exchange(ref _activationStarted, 1) == 0)
            {
                _ = Task.Run(ActivateAsyncCore);
            }
        }

        private async Task ActivateAsyncCore()
        {
            try
            {
                if (IsInvalidated)
                {
                    return;
                }
                await OnActivatingAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (IsValid)
                {
                    _log.Warn($"{this} failed to activate: {e}");
                }
                Invalidate(new FailedReason(e));
                return;
            }
            if (!Life.Activate())
            {
                return;
            }
            try
            {
                await OnActiveAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Warn($"{this} OnActiveAsync failed: {e}");
            }
        }

        private async Task RunInvalidationHandlersAsync(Task dependents)
        {
            try
            {
                OnInvalidated();
            }
            catch (Exception e)
            {
                _log.Warn($"{this} OnInvalidated failed: {e}");
            }
            try
            {
                await OnInvalidatedAsync(dependents).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Warn($"{this} OnInvalidatedAsync failed: {e}");
            }
            Life.Complete();
        }
    }
}

// Stands in for the maker's scoping framework: the builders returned by WhenActive(...).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Scoping
{
    /// <summary>Provides values while the owner is active (and after the preconditions have completed).</summary>
    public sealed class ActivationBuilder
    {
        private readonly Lifetime _owner;
        private readonly List<Func<CancellationToken, Task>> _preconditions;

        internal ActivationBuilder(Lifetime owner, List<Func<CancellationToken, Task>> preconditions)
        {
            _owner = owner;
            _preconditions = preconditions;
        }

        /// <summary>Provides only after <paramref name="precondition"/> completes; if it fails, the value is invalidated.</summary>
        public ActivationBuilder After(Func<CancellationToken, Task> precondition) => new(_owner, [.. _preconditions, precondition]);

        public BuiltScopedEntity<T> JustProvide<T>(T value, string? name = null)
        {
            BuiltScopedEntity<T> entity = Entity<T>(_owner, name);
            if (_preconditions.Count == 0)
            {
                _owner.WhenActive(() => entity.ProvideCore(value));
            }
            else
            {
                StartWhenOwnerActive(entity, _ => Task.FromResult(value));
            }
            return entity;
        }

        /// <summary>Provides the result of <paramref name="factory"/>, run with the owner's token once it is active.</summary>
        public Scoped<T> AsyncProvide<T>(Func<CancellationToken, Task<T>> factory)
        {
            BuiltScopedEntity<T> entity = Entity<T>(_owner, null);
            StartWhenOwnerActive(entity, factory);
            return entity;
        }

        /// <summary>Like AsyncProvide, but mirrors the scoped value the factory yields (its value and its end).</summary>
        public Scoped<T> AsyncProvideFrom<T>(Func<CancellationToken, Task<Scoped<T>>> factory)
        {
            BuiltScopedEntity<T> entity = Entity<T>(_owner, null);
            StartWhenOwnerActive(entity, async ct =>
            {
                (await factory(ct).ConfigureAwait(false)).MirrorInto(entity);
                return default!;
            }, provide: false);
            return entity;
        }

        internal static BuiltScopedEntity<T> Entity<T>(Lifetime owner, string? name)
        {
            var entity = new BuiltScopedEntity<T>(name ?? $"{owner.Name}/{typeof(T).Name}");
            // A value provided by a scope is invalidated with it, and finishes once the scope's handlers have.
            Action remove = owner.AddDependent(reason =>
            {
                if (entity.Life.TryInvalidate(reason) != null)
                {
                    _ = owner.Done.ContinueWith(_ => entity.Life.Complete(), TaskScheduler.Default);
                }
                return Task.CompletedTask;
            });
            entity.Life.AddDependent(_ =>
            {
                remove();
                return Task.CompletedTask;
            });
            return entity;
        }

        /// <summary>The owner's reason when it is gone, otherwise a failure reason.</summary>
        internal static IScopeInvalidationReason FailureReason(Exception e, params Lifetime[] lifetimes)
        {
            foreach (Lifetime lifetime in lifetimes)
            {
                if (lifetime.Reason is { } reason)
                {
                    return reason;
                }
            }
            return new FailedReason(e);
        }

        private void StartWhenOwnerActive<T>(BuiltScopedEntity<T> entity, Func<CancellationToken, Task<T>> factory, bool provide = true)
        {
            _owner.WhenActive(() => _ = Task.Run(async () =>
            {
                try
                {
                    foreach (Func<CancellationToken, Task> precondition in _preconditions)
                    {
                        await precondition(_owner.Token).ConfigureAwait(false);
                    }
                    T value = await factory(_owner.Token).ConfigureAwait(false);
                    if (provide)
                    {
                        entity.ProvideCore(value);
                    }
                }
                catch (Exception e) when (!_owner.IsInvalidated)
                {
                    // A failure because the owner is going is left to the owner, which ends the value with it.
                    _ = entity.InvalidateCore(FailureReason(e, _owner));
                }
                catch (Exception)
                {
                }
            }));
        }
    }

    /// <summary>Works with the value of a source scope once it is active.</summary>
    public sealed class ActivationBuilder<TSource>
    {
        private readonly Lifetime _owner;
        private readonly Scoped<TSource> _source;

        internal ActivationBuilder(Lifetime owner, Scoped<TSource> source)
        {
            _owner = owner;
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        /// <summary>Once owner and source are active, calls <paramref name="factory"/> once and provides its result.</summary>
        public Scoped<TResult> BlockingProvide<TResult>(Func<TSource, TResult> factory)
            => Provide<TResult>((value, entity) => entity.ProvideCore(factory(value)));

        /// <summary>Like BlockingProvide, but mirrors the scoped value <paramref name="factory"/> returns.</summary>
        public Scoped<TResult> BlockingProvideFrom<TResult>(Func<TSource, Scoped<TResult>> factory)
            => Provide<TResult>((value, entity) => factory(value).MirrorInto(entity));

        public Task BlockingCall(Action<TSource> action) => BlockingReturn(value =>
        {
            action(value);
            return true;
        });

        public Task BlockingCall(Action action) => BlockingReturn(_ =>
        {
            action();
            return true;
        });

        /// <summary>
        /// Runs <paramref name="func"/> with the source's value once it is active. Fails with
        /// OperationCanceledException if the source is or becomes invalidated before the call.
        /// </summary>
        public async Task<TResult> BlockingReturn<TResult>(Func<TSource, TResult> func)
        {
            TSource value = await ValueAsync().ConfigureAwait(false);
            _source.Life.Token.ThrowIfCancellationRequested();
            return func(value);
        }

        /// <summary>
        /// Runs <paramref name="func"/> with the source's value and a token cancelled when the source goes. Fails with
        /// OperationCanceledException as soon as the source is invalidated before the result is there.
        /// </summary>
        public async Task<TResult> AsyncReturn<TResult>(Func<TSource, CancellationToken, Task<TResult>> func)
        {
            TSource value = await ValueAsync().ConfigureAwait(false);
            CancellationToken token = _source.Life.Token;
            token.ThrowIfCancellationRequested();
            return await func(value, token).WaitAsync(token).ConfigureAwait(false);
        }

        /// <summary>The source's value; if it is invalidated first, fails once it has finished invalidating.</summary>
        private async Task<TSource> ValueAsync()
        {
            try
            {
                return await _source.GetValueAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await _source.WaitForInvalidationAsync().ConfigureAwait(false);
                throw;
            }
        }

        private BuiltScopedEntity<TResult> Provide<TResult>(Action<TSource, BuiltScopedEntity<TResult>> provide)
        {
            BuiltScopedEntity<TResult> entity = ActivationBuilder.Entity<TResult>(_owner, null);
            Action remove = _source.Life.AddDependent(entity.InvalidateCore);
            entity.Life.AddDependent(_ =>
            {
                remove();
                return Task.CompletedTask;
            });
            _owner.WhenActive(() => _source.Life.WhenActive(() => _ = Task.Run(() =>
            {
                try
                {
                    provide(_source.Value, entity);
                }
                catch (Exception e)
                {
                    _ = entity.InvalidateCore(ActivationBuilder.FailureReason(e, _owner, _source.Life));
                }
            })));
            return entity;
        }
    }
}

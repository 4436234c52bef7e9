// Stands in for the maker's scoping framework: values available only while a scope is active.
using System;
using System.Threading.Tasks;

namespace Google.Hpe.Scoping
{
    /// <summary>A value that is pending, then active (value available), then invalidated with a reason.</summary>
    public abstract class Scoped<T>
    {
        internal readonly Lifetime Life;
        private T _value = default!;

        private protected Scoped(string? name)
        {
            Life = new Lifetime(name ?? $"Scoped<{typeof(T).Name}>");
        }

        /// <summary>A shared, already-invalidated instance.</summary>
        public static Scoped<T> Invalidated { get; } = CreateInvalidated();

        public bool IsValid => !Life.IsInvalidated;

        public bool IsInvalidated => Life.IsInvalidated;

        public IScopeInvalidationReason? FindInvalidationReason() => Life.Reason;

        public Task WaitForInvalidationAsync() => Life.Done;

        public override string ToString() => Life.Name;

        /// <summary>The value once active; OperationCanceledException if invalidated first.</summary>
        internal async Task<T> GetValueAsync()
        {
            await Life.Activated.ConfigureAwait(false);
            return _value;
        }

        internal T Value => _value;

        internal bool ProvideCore(T value)
        {
            if (Life.IsActive || Life.IsInvalidated)
            {
                return false;
            }
            _value = value;
            return Life.Activate();
        }

        internal Task InvalidateCore(IScopeInvalidationReason reason)
        {
            if (Life.TryInvalidate(reason ?? ReleasedReason.Instance) != null)
            {
                Life.Complete();
            }
            return Life.Done;
        }

        /// <summary>Makes <paramref name="target"/> follow this value: active with it, invalidated with its reason.</summary>
        internal void MirrorInto(Scoped<T> target)
        {
            Life.WhenActive(() => target.ProvideCore(_value));
            Action remove = Life.AddDependent(target.InvalidateCore);
            target.Life.AddDependent(_ =>
            {
                remove();
                return Task.CompletedTask;
            });
        }

        /// <summary>A scoped <paramref name="value"/> that is active and invalidated with <paramref name="scope"/>.</summary>
        internal static Scoped<T> Mirror(T value, Scope scope)
        {
            var mirror = new BuiltScopedEntity<T>(scope.ToString());
            scope.Life.WhenActive(() => mirror.ProvideCore(value));
            Action remove = scope.Life.AddDependent(mirror.InvalidateCore);
            mirror.Life.AddDependent(_ =>
            {
                remove();
                return Task.CompletedTask;
            });
            return mirror;
        }

        private static Scoped<T> CreateInvalidated()
        {
            var invalidated = new BuiltScopedEntity<T>($"Scoped<{typeof(T).Name}>.Invalidated");
            invalidated.InvalidateCore(ReleasedReason.Instance);
            return invalidated;
        }
    }

    /// <summary>A scoped value that its owner provides and invalidates explicitly.</summary>
    public class ScopedEntitySource<T> : Scoped<T>
    {
        public ScopedEntitySource(string? name = null) : base(name)
        {
        }

        /// <summary>Makes the value available; ignored once active or invalidated.</summary>
        public void Provide(T value) => ProvideCore(value);

        public void Invalidate(IScopeInvalidationReason reason) => InvalidateCore(reason);

        public void Invalidate<TReason>() where TReason : IScopeInvalidationReason, new() => InvalidateCore(new TReason());
    }

    /// <summary>A scoped value built by a WhenActive builder.</summary>
    public class BuiltScopedEntity<T> : Scoped<T>
    {
        internal BuiltScopedEntity(string? name) : base(name)
        {
        }
    }
}

// Stands in for the maker's scoping framework: scope interfaces.
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Scoping
{
    public interface IScope
    {
        bool IsValid { get; }

        bool IsInvalidated { get; }

        CancellationToken InvalidationToken { get; }

        IScopeInvalidationReason? FindInvalidationReason();

        /// <summary>Completes when the scope is active; cancelled if it is invalidated first.</summary>
        Task WaitForActivationAsync();

        /// <summary>Completes when the scope's invalidation handlers have finished.</summary>
        Task WaitForInvalidationAsync();

        void Invalidate(IScopeInvalidationReason reason);
    }

    /// <summary>Can host <see cref="IScopeHosted"/> objects and adopt scopes.</summary>
    public interface IScopeHost : IScope
    {
    }

    /// <summary>An object that lives as long as the scope hosting it.</summary>
    public interface IScopeHosted
    {
    }

    /// <summary>A module that becomes available at stage <typeparamref name="TStage"/>.</summary>
    public interface IModule<TStage> : IScopeHost
    {
    }

    /// <summary>A scope adopted by a parent; it goes with the parent, with the parent's reason.</summary>
    public interface IAdopted<out T> where T : IScope
    {
        T Scope { get; }

        /// <summary>Invalidates the child with a generic "released" reason.</summary>
        void Invalidate();

        void Invalidate(IScopeInvalidationReason reason);
    }

    internal sealed class Adopted<T>(T scope) : IAdopted<T> where T : IScope
    {
        public T Scope { get; } = scope;

        public void Invalidate() => Scope.Invalidate(ReleasedReason.Instance);

        public void Invalidate(IScopeInvalidationReason reason) => Scope.Invalidate(reason);
    }
}

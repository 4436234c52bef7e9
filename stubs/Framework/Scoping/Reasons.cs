// Stands in for the maker's scoping framework: invalidation reasons.
using System;

namespace Google.Hpe.Scoping
{
    /// <summary>Why a scope was invalidated; told apart by runtime type.</summary>
    public interface IScopeInvalidationReason
    {
    }

    /// <summary>A reason type with one shared instance.</summary>
    public abstract class SingletonReason<T> : IScopeInvalidationReason
        where T : IScopeInvalidationReason, new()
    {
        public static T Instance { get; } = new();

        public override string ToString() => typeof(T).Name;
    }

    /// <summary>The application shuts down; every module is invalidated with this reason.</summary>
    public sealed class AppShutdownReason : SingletonReason<AppShutdownReason>
    {
    }

    /// <summary>Generic reason: released by its owner without a specific reason.</summary>
    internal sealed class ReleasedReason : SingletonReason<ReleasedReason>
    {
    }

    /// <summary>Activation or a provider failed with an exception.</summary>
    internal sealed class FailedReason(Exception error) : IScopeInvalidationReason
    {
        public Exception Error { get; } = error;

        public override string ToString() => $"FailedReason({Error.GetType().Name}: {Error.Message})";
    }
}

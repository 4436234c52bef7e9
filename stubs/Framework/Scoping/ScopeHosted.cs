// Stands in for the maker's scoping framework: an object hosted by a scope, adopting and waiting on its behalf.
using System;
using System.Threading;

namespace Google.Hpe.Scoping
{
    public abstract class ScopeHosted : IScopeHosted
    {
        private Scope? _host;

        protected ScopeHosted()
        {
        }

        protected IScopeHost HostScope => Host;

        protected CancellationToken HostInvalidationToken => Host.InvalidationToken;

        private Scope Host => _host ?? throw new InvalidOperationException($"{GetType().Name} is not hosted.");

        /// <summary>The adopted scope lives no longer than the host.</summary>
        protected IAdopted<T> Adopt<T>(T scope) where T : IScope => Host.AdoptCore(scope);

        protected ActivationBuilder<T> WhenActive<T>(Scoped<T> source) => new(Host.Life, source);

        /// <summary>Works with <paramref name="scope"/> itself once it is active (it must be a <see cref="Scope"/>).</summary>
        protected ActivationBuilder<TScope> WhenActive<TScope>(TScope scope) where TScope : IScope
            => new(Host.Life, Scoped<TScope>.Mirror(scope, scope as Scope ?? throw new ArgumentException("Not a Scope.", nameof(scope))));

        internal void AttachTo(Scope host)
        {
            if (Interlocked.CompareExchange(ref _host, host, null) != null)
            {
                throw new InvalidOperationException($"{GetType().Name} is already hosted.");
            }
        }
    }
}

// Stands in for the maker's scoping framework: modules, their stages, and the ScopeHost type.
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Scoping
{
    /// <summary>A long-lived scope that the start program activates and shuts down.</summary>
    public abstract class Module<TStage> : Scope, IModule<TStage>
    {
        protected Module()
        {
        }

        /// <summary>Cancelled when the module is shut down (or otherwise invalidated).</summary>
        protected CancellationToken ModuleShutdownToken => InvalidationToken;

        /// <summary>Starts activation and completes when the module is active.</summary>
        public Task ActivateAsync()
        {
            StartActivation();
            return WaitForActivationAsync();
        }

        /// <summary>Invalidates the module with <see cref="AppShutdownReason"/> and waits for everything to finish.</summary>
        public Task ShutdownAsync()
        {
            Invalidate(AppShutdownReason.Instance);
            return WaitForAllInvalidatedAsync();
        }
    }

    /// <summary>Imported with `using static` by src; the DI helpers live on <see cref="Scope"/>.</summary>
    public static class ScopeHost
    {
    }
}

namespace Google.Hpe.Scoping.BssStages
{
    /// <summary>Stage of background services.</summary>
    public sealed class Runnable
    {
    }

    /// <summary>Stage at which the UI is visible (after Runnable).</summary>
    public sealed class Visible
    {
    }
}

/*
 * Declares the scope contracts for the game library, the system-level game module and per-game
 * proxies. A library scope is identified by a library id and is built from an account scope and a
 * writable library state observable. The system controller creates game controllers from a
 * package, delivery info, metadata and target volume, looks them up by package name, and cancels
 * or pauses installs for a given package. A proxy scope offers install, cancel and pause for a
 * single package, and can also resume. The test interfaces add waits for idle.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils.Lock;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.Handoff;
using Hpe.Service.Package.V1;
using Utils;

namespace Google.Play.Games.Service.PcGameLibrary.Impl
{
    using PcGameLibraryState = Google.Play.Games.Service.PcGameLibrary.Api.PcGameLibraryState;
    public interface IPcGameLibraryScope : IScope, IScopeHost
    {
        Scoped<IPcGameLibraryController> Controller { get; }
        PcGameLibraryId PcGameLibraryId { get; }
        Scoped<IAccountController> AccountScope { get; }
        IAsyncObservable<PcGameLibraryState> PcGameLibraryState { get; }
        
        public interface IFactory
        {
            IPcGameLibraryScope Create(
                PcGameLibraryId pcGameLibraryId,
                Scoped<IAccountController> accountScope,
                MutableProtoObservable<PcGameLibraryState> pcGameLibraryState
            );
        }
    }

    public interface ISystemPcGameController
    {
        /// <summary>
        /// Creation needs the full package, delivery info, metadata and volume, while lookup,
        /// cancel and pause need only the package name.
        /// </summary>
        PcGameControllerResult CreatePcGameController(
            Package package,
            WpkDeliveryInfo wpkDeliveryInfo,
            GameMetadata gameMetadata,
            VolumeId volumeId);

        PcGameControllerResult GetPcGameController(string packageName);
        
        Task<bool> CancelInstallAsync(string packageName);
        
        Task<bool> PauseInstallAsync(string packageName);
    }

    public interface ISystemPcGameModule : IModule<BssStages.Runnable>
    {
        Scoped<ISystemPcGameController> Controller { get; }
        IAsyncObservable<SystemPcGameModuleState> State { get; }
    }

    /// <summary>
    /// Combines the module and its controller so tests can call controller operations directly and
    /// wait until the module is idle.
    /// </summary>
    public interface ISystemPcGameModuleTestInterface : ISystemPcGameModule, ISystemPcGameController
    {
        Task WaitUntilIdleAsync();
    }
    
    public interface IPcGameProxyScope : IScope
    {
        Scoped<IPcGameController> Controller { get; }
        IAsyncObservable<PcGameState> PcGameState { get; }
        
        /// <summary>
        /// Unlike the controller scope, a proxy takes a single InstallGameRequest and can also
        /// resume an install.
        /// </summary>
        public Task<bool> InstallGameAsync(InstallGameRequest installRequest);
        Task<bool> CancelInstallAsync();
        Task<bool> PauseInstallAsync();
        Task<bool> ResumeInstallAsync();

        public interface IFactory
        {
            /// <summary>
            /// Each proxy is bound at creation to one package name, game type and account
            /// controller, and writes to the state observable it is given.
            /// </summary>
            IPcGameProxyScope Create(
                string packageName,
                PcGameState.Types.PcGameType pcGameType,
                IAccountController accountController,
                MutableProtoObservable<PcGameState> pcGameState
            );
        }
    }

    public interface IPcGameProxyScopeTestInterface : IPcGameProxyScope
    {
        Task ForTestsWaitForIdleAsync();
    }
}

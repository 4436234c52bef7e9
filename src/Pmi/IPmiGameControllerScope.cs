/*
 * Declares a scope that exposes a game controller and an observable of game state, along with
 * install, cancel-install and pause-install operations that each report a boolean outcome. Its
 * nested factory builds the scope from a PPM step executor and a writable game state observable.
 */
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.Handoff;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    public interface IPmiGameControllerScope : IScope
    {
        Scoped<IPcGameController> PcGameControllerScope { get; }

        IAsyncObservable<PcGameState> PcGameState { get; }

        Task<bool> InstallGameAsync(
            WpkDeliveryInfo wpkDeliveryInfo,
            GameMetadata gameMetadata); 

        Task<bool> CancelInstallAsync();
        Task<bool> PauseInstallAsync();
        public interface IFactory
        {
            IPmiGameControllerScope Create(
                IPpmStepExecutor systemPpmStepExecutor,
                MutableProtoObservable<PcGameState> pcGameState);
        }
    }
}

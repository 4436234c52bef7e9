/*
 * Publishes a game-install event to a waypoint service through the gateway client. The public
 * method hands off to a private async path. That path stamps the request with the injected clock's
 * UTC time, waits on the account scope, then on that account's authenticated scope, and sends the
 * request with the authenticated controller. The request builder is static and needs no instance.
 */
namespace Google.Play.Games.Service.PcGameLibrary.Impl;

using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf.WellKnownTypes;

public sealed class PcGameGameWaypointPublisher : Module<Runnable>, IPcGameWaypointPublisher
{
    private readonly IClock _clock;
    private readonly IGatewayClientModule _gatewayClientModule;

    public PcGameGameWaypointPublisher(
        IGatewayClientModule gatewayClientModule,
        IClock clock)
    {
        _clock = Require.NotNull(clock);
        _gatewayClientModule = Require.NotNull(gatewayClientModule);
    }

    public Task PublishInstallEventToWaypointAsync(string packageName, Scoped<Google.Hpe.Service.Accounts.IAccountController> accountScope)
    {
        return SendInstallEventToWaypointInternalAsync(packageName, accountScope);
    }

    private async Task SendInstallEventToWaypointInternalAsync(string packageName,
        Scoped<Google.Hpe.Service.Accounts.IAccountController> accountProvider)
    {
        // The time is read before waiting on the account scopes, so it records when publishing was
        // asked for, not when the request goes out.
        var request = BuildPublishInstallEventToWaypointRequest(packageName,
            Timestamp.FromDateTimeOffset(_clock.UtcNow));

        // Each level yields a task wrapped in another task, and Unwrap flattens it. The await
        // therefore ends only when the inner publish ends, and the publish's exceptions reach the
        // caller.
        await WhenActive(accountProvider).BlockingReturn(accountController =>
        {
            return WhenActive(accountController.GetAuthenticatedScope()).BlockingReturn(authenticatedAccountController =>
            {
                // With CancellationToken.None, nothing here can cancel the send.
                return _gatewayClientModule.PublishPcEventToWaypointAsync(request, authenticatedAccountController, CancellationToken.None);
            }).Unwrap();
        }).Unwrap();
    }

    internal static PublishPcEventToWaypointRequest BuildPublishInstallEventToWaypointRequest(
        string packageName,
        Timestamp timestamp)
    {
        return new PublishPcEventToWaypointRequest
        {
            Event =
            {
                new PcWaypointEvent
                {
                    Timestamp = timestamp,
                    GameInstall = new PcWaypointEvent.Types.GameInstall
                    {
                        Details = new PcWaypointEvent.Types.GameDetails
                        {
                            PackageName = packageName,
                        }
                    }
                }
            },
        };
    }
}

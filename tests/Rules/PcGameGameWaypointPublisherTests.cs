/*
 * PcGameGameWaypointPublisher is checked here against the fake gateway and clock. One install
 * event must be published, stamped with the clock's time and the package name, under the
 * authenticated controller taken from the account scope.
 */
using System.Linq;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PcGameGameWaypointPublisherTests
{
    [Fact]
    public async Task Install_PublishesOneInstallEventForThePackageUnderTheAuthenticatedAccount()
    {
        var gateway = new FakeGateway();
        var clock = new FakeClock();
        var account = new FakeAccount("a@example.com");
        // The host is only used below, to read the authenticated account's value for the identity
        // check.
        var host = await TestHost.StartAsync();

        await new PcGameGameWaypointPublisher(gateway, clock).PublishInstallEventToWaypointAsync("game", account.Scope);

        // Publishing may finish after the awaited call returns, so the test polls until a request
        // is queued.
        var published = await TestHost.Eventually(() => gateway.Published.ToList(), p => p.Count > 0);
        var expected = new PublishPcEventToWaypointRequest
        {
            Event =
            {
                new PcWaypointEvent
                {
                    Timestamp = Timestamp.FromDateTimeOffset(clock.UtcNow),
                    GameInstall = new PcWaypointEvent.Types.GameInstall
                    {
                        Details = new PcWaypointEvent.Types.GameDetails { PackageName = "game" },
                    },
                },
            },
        };
        // Protobuf equality compares the whole message, so any extra or missing field fails the
        // test.
        Assert.Equal(expected, Assert.Single(published).Request);
        // Assert.Same requires the exact controller from Authenticated, not the enclosing
        // IAccountController.
        Assert.Same(await host.ValueAsync(account.Authenticated), published[0].Account);
    }
}

using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.Impl;

/// <summary>
/// A device game's controller scope and state; InvalidResult carries an invalidated scope.
/// </summary>
public readonly record struct PcGameControllerResult(Scoped<IPcGameController> ControllerScope,
    IAsyncObservable<PcGameState> State)
{
    public static PcGameControllerResult InvalidResult => new(Scoped<IPcGameController>.Invalidated, null!);
}

public interface IPcGameWaypointPublisher
{
    Task PublishInstallEventToWaypointAsync(string packageName, Scoped<IAccountController> accountScope);
}

public static class PcGameStateExtensions
{
    /// <summary>
    /// The metrics package details of a game: name, platform and installed version.
    /// </summary>
    public static PackageDetails ToPackageDetails(this PcGameState state) => new()
    {
        PackageName = state.PackageName,
        Platform = GamePlatform.AmatPmi,
        VersionString = state.VersionName,
        VersionCode = (int)state.VersionCode
    };
}

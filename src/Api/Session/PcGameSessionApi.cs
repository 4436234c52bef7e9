using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.PcGameLibrary.Api.Session;

/// <summary>
/// Launches games with a session token and tracks one session per package until it stops.
/// </summary>
public interface IPcGameSessionModule : IModule<Visible>
{
    IAsyncObservable<PcGameSessionModuleState> PcGameSessionModuleState { get; }

    event EventHandler<string>? AppLaunched;

    Task<LaunchGameResult> LaunchGameAsync(LaunchGameRequest launchGameRequest, RecordDetails recordDetails,
        IAccountController accountController, string executablePath, PmiPackageInfo pmiPackageInfo,
        string? arguments);

    Task<LaunchGameResult> LaunchLegacyGameAsync(GameLauncherDetails gameLauncherDetails, bool requiresElevation,
        LaunchGameRequest launchRequest, Scoped<IAccountController> accountScope);

    Task<bool> StopGameAsync(string packageName);

    public sealed record GameLauncherDetails(string ExecutablePath, string Arguments);
}

/// <summary>
/// Where an installed PMI package lives, handed to the session token request.
/// </summary>
public sealed record PmiPackageInfo(string InstallationRootPath, string WpkManifestPath,
    string WpkManifestSignaturePath);

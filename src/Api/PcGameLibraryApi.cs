using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Play.Games.Service.PcGameLibrary.Api;

/// <summary>
/// One game of a library: its state, launch, update, uninstall and stop.
/// </summary>
public interface IPcGameController
{
    bool IsUpdatable { get; }
    bool IsUninstallable { get; }
    bool IsStoppable { get; }
    string LibraryRoot { get; }
    string PackageName { get; }
    IAsyncObservable<PcGameState> PcGameState { get; }
    Task<LaunchGameResult> LaunchGameAsync(LaunchGameRequest request, IAccountController accountController);
    Task<bool> UpdateGameAsync(WpkDeliveryInfo? info, GameMetadata? gameMetadata);
    Task<bool> UninstallGameAsync();
    Task<bool> StopGameAsync();
}

/// <summary>
/// One account's library: installs games and forwards pause, resume and cancel.
/// </summary>
public interface IPcGameLibraryController
{
    Scoped<IPcGameController> InstallGame(InstallGameRequest installPcGameRequest);
    Task CancelInstallAsync(CancelInstallRequest cancelInstallRequest);
    Task PauseInstallAsync(string packageName);
    Task ResumeInstallAsync(string packageName);
    Scoped<IPcGameController> GetPcGameControllerScope(string packageName);
}

public interface IPcGameLibraryModule : IModule<Runnable>
{
    Scoped<IPcGameLibraryModuleController> Controller { get; }
}

/// <summary>
/// Creates, restores and looks up the libraries, at most one per account.
/// </summary>
public interface IPcGameLibraryModuleController
{
    IAsyncObservable<PcGameLibraryModuleState> PcGameLibraryModuleState { get; }
    Scoped<IPcGameLibraryController> GetPcGameLibrary(PcGameLibraryId pcGameLibraryId);
    CreateGameLibraryResult CreateNewPcGameLibrary(Scoped<IAccountController> accountScope);
    Scoped<IPcGameLibraryController> RecreatePcGameLibraryScope(PcGameLibraryId pcGameLibraryId,
        Scoped<IAccountController> accountScope);
    void CleanUpUnlinkedPcGameLibraries();
}

/// <summary>
/// Dialogs the library asks the app to show; none is awaited for a result.
/// </summary>
public interface ILibraryDialogService
{
    Task ShowLaunchFailedDialogAsync(string gameTitle, LaunchGameResult result);
    void ShowGameUpdateErrorDialog();
    void ShowGameInstallErrorDialog();

    /// <summary>
    /// uninstallAttempted is true when the uninstall command ran and failed, false when the game
    /// could not be uninstalled at all (not installed, or a session is running).
    /// </summary>
    Task ShowUninstallErrorDialogAsync(string gameTitle, bool uninstallAttempted = false);
}

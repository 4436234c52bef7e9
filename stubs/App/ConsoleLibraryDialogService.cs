// Stands in for the app's dialogs (the UI side of the service): prints each dialog the code asks for.
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Play.Games.Service.PcGameLibrary.Host;

/// <summary>
/// Writes one line for each requested dialog to the given writer; the async methods complete at
/// once.
/// </summary>
public sealed class ConsoleLibraryDialogService(TextWriter output) : ILibraryDialogService
{
    public Task ShowLaunchFailedDialogAsync(string gameTitle, LaunchGameResult result)
    {
        output.WriteLine($"dialog: {gameTitle} could not be launched ({result})");
        return Task.CompletedTask;
    }

    public void ShowGameUpdateErrorDialog() => output.WriteLine("dialog: the game could not be updated");

    public void ShowGameInstallErrorDialog() => output.WriteLine("dialog: the game could not be installed");

    public Task ShowUninstallErrorDialogAsync(string gameTitle, bool uninstallAttempted = false)
    {
        output.WriteLine($"dialog: {gameTitle} could not be uninstalled"
            + (uninstallAttempted ? " (the uninstall failed)" : ""));
        return Task.CompletedTask;
    }
}

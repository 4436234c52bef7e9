namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

public static class PpmStepStatusExtensions
{
    /// <summary>
    /// Interrupted and Paused steps keep their session, so the operation can resume later.
    /// </summary>
    public static bool IsInterruptedOrPaused(this PpmStepStatus status) =>
        status is PpmStepStatus.Interrupted or PpmStepStatus.Paused;
}

/// <summary>
/// Descriptor of a refused uninstall.
/// </summary>
public enum UninstallPcGameFailure
{
    UninstallErrorDialog_SessionRunning = 1
}

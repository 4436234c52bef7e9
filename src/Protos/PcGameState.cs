namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// What the state of a game says about its install and update (pc_game_library_api.proto).
    /// </summary>
    public sealed partial class PcGameState
    {
        /// <summary>
        /// The install-phase session that is running: the install's own until it finishes, else
        /// the update's. Pause writes into it, so a pause works for installs and updates alike.
        /// </summary>
        public PcGameInstallSession? GetInstallSession() =>
            InstallSession is { StatusCase: not PcGameInstallSession.StatusOneofCase.Finished }
                ? InstallSession
                : UpdateSession?.UpdateInstallSession;

        /// <summary>
        /// The files are installed: finalized, or finished successfully and waiting for finalize,
        /// which runs at launch.
        /// </summary>
        public bool IsInstallComplete =>
            Installed != null || InstallSession?.Finished?.Status == PcGameInstallSession.Types.Finished.Types.Status.Success;

        /// <summary>
        /// An install session exists and has not finished.
        /// </summary>
        public bool IsInstalling =>
            InstallSession != null && InstallSession.StatusCase != PcGameInstallSession.StatusOneofCase.Finished;

        /// <summary>
        /// An install that started and did not finish, paused or not; resuming continues it.
        /// </summary>
        public bool NeedsResumeInstall => IsInstalling;

        /// <summary>
        /// The running install or update is paused.
        /// </summary>
        public bool IsPaused => GetInstallSession()?.StatusCase == PcGameInstallSession.StatusOneofCase.Paused;

        public bool IsUpdatePaused =>
            UpdateSession?.UpdateInstallSession?.StatusCase == PcGameInstallSession.StatusOneofCase.Paused;

        /// <summary>
        /// An update is in progress (interrupted ones included) and not paused.
        /// </summary>
        public bool IsUpdating => UpdateSession != null && !IsUpdatePaused;

        /// <summary>
        /// No update is in progress.
        /// </summary>
        public bool IsUpdateComplete => UpdateSession == null;

        /// <summary>
        /// The name shown to the user: the title from the game metadata, else the package name.
        /// </summary>
        public string Title => string.IsNullOrEmpty(GameMetadata?.Title) ? PackageName : GameMetadata.Title;
    }
}

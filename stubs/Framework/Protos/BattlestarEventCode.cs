// Stands in for the metrics schema's event-code enum. Hand-written instead of generated: the
// callers use both PascalCase and SHOUTY member names, and protoc emits only the first form.
// The numbers are the event codes the recorder writes; keep them stable.
namespace Google.Play.Games.Metrics
{
    public enum BattlestarEventCode
    {
        BootResumeGameInstall = 1001,
        BootResumeGameInstallFailed = 1002,
        BootResumeGameUpdate = 1003,
        BootResumeGameUpdateFailed = 1004,
        GetGameInstallFromApp = 1005,
        GetGameInstallSuccess = 1006,
        GetGameInstallFailure = 1007,
        GetGameUpdateFromApp = 1008,
        GetGameUpdateFailure = 1009,

        BssPcStartGameAttempt = 2001,
        BssPcLaunchGameSuccess = 2002,
        BssPcLaunchGameFailure = 2003,
        BssDedupePcStartGameSuccess = 2004,
        BssLaunchPcGameCommandExecution = 2005,
        BssLaunchPcGameCommandCommit = 2006,
        BssLaunchPcGameFailure = 2007,
        BssLaunchPcGameMaterialExit = 2008,

        PcLibraryClientUsersStartLogSessionTokenRetrieval = 3001,
        PcLibraryClientUsersSuccessLogSessionTokenRetrieval = 3002,
        PcLibraryClientUsersFailureLogSessionTokenRetrieval = 3003,

        GamePmiLaunchInvoked = 4001,
        GamePmiGameLaunched = 4002,
        GamePmiGameLaunchFailed = 4003,
        GamePmiUninstallInvoked = 4004,
        GamePmiUninstallFailed = 4005,
        GamePmiMetadataUpdated = 4006,
        GamePmiGameInstalationFailure = 4007,
        GamePmiGameInstallationCanceledViaSignal = 4008,
        GAME_INSTALL_SUCCESS = 4009,
        GAME_UNINSTALL_SUCCESS = 4010,
        GAME_UNINSTALL_FAILURE = 4011,

        PcGameUpdateFailed = 5001,
        PcGameInstallUpdateCanceled = 5002,
        PmiClientUpdatingWithDeltaPatchAttempted = 5003,
        PmiClientDeltaPatchingExecutableSucceeded = 5004,
        PmiClientDeltaPatchingExecutableFailed = 5005,
        PmiClientStartingFullUpdate = 5006,
        PmiClientUpdatingWithNonDeltaDownloadSucceeded = 5007,
        PmiClientUpdatingWithNonDeltaDownloadFailed = 5008,
        PmiClientUpdatingWithNonDeltaInstallSucceeded = 5009,
        PmiClientUpdatingWithNonDeltaInstallFailed = 5010,

        BSEVENT_PMI_PPM_ATTEMPTING_TO_START = 6001,
        BSEVENT_PMI_PPM_STARTED = 6002,
        BSEVENT_PMI_PPM_PROCESS_START_FAILED = 6003,
        BSEVENT_PMI_PPM_COMMAND_SEND_ATTEMPTED = 6004,
        BSEVENT_PMI_PPM_COMMAND_SENT_ACKNOWLEDGED = 6005,
        BSEVENT_PMI_PPM_COMMAND_SUCCEEDED = 6006,
        BSEVENT_PMI_PPM_COMMAND_FAILED = 6007,
        BSEVENT_PMI_PPM_COMMAND_CANCELLED = 6008,
    }
}

// Stands in for the package-manager program's IPC protocol constants: the method names both ends
// use on the pipe, with the request and response messages of each.
using Google.Play.Games.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    public static class IpcMethods
    {
        // service -> package manager
        public static readonly IpcMethod<PpmCommandRequest, EmptyResponse> PpmCommandMethod = new("PpmCommand");
        public static readonly IpcMethod<PpmGracefulShutdownRequest, EmptyResponse> PpmGracefulShutdownMethod =
            new("PpmGracefulShutdown");

        // package manager -> service
        public static readonly IpcMethod<PpmCommandError, EmptyResponse> PpmCommandErrorMethod = new("PpmCommandError");
        public static readonly IpcMethod<PpmCommandReceipt, EmptyResponse> PpmCommandReceiptMethod =
            new("PpmCommandReceipt");
        public static readonly IpcMethod<DownloadStatusState, EmptyResponse> DownloadStatusStateMethod =
            new("DownloadStatusState");
        public static readonly IpcMethod<InstallFilesStatusState, EmptyResponse> InstallFilesStatusStateMethod =
            new("InstallFilesStatusState");
        public static readonly IpcMethod<FinalizeStatusState, EmptyResponse> FinalizeStatusStateMethod =
            new("FinalizeStatusState");
        public static readonly IpcMethod<UninstallStatusState, EmptyResponse> UninstallStatusStateMethod =
            new("UninstallStatusState");
    }
}

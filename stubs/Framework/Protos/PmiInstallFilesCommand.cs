// Hand-written part of the package manager's install-files command (package_manager_ipc.proto):
// built from the delivery info and the game metadata.
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.GatewayClient.Api;

namespace Google.Play.Games.PackageManager.Exe.Ipc
{
    public sealed partial class PmiInstallFilesCommand
    {
        public PmiInstallFilesCommand(
            string libraryRoot,
            string packageName,
            WpkDeliveryInfo.PmiWpkDeliveryInfo pmiInfo,
            GameMetadata gameMetadata,
            bool enableIntegrityCheck) : this()
        {
            LibraryRoot = libraryRoot ?? "";
            PackageName = packageName ?? "";
            Version = pmiInfo.VersionName ?? "";
            VersionCode = pmiInfo.VersionCode;
            RepresentativeHash = pmiInfo.RepresentativeHash ?? "";
            Title = gameMetadata?.Title ?? "";
            EnableIntegrityCheck = enableIntegrityCheck;
        }

        /// <summary>
        /// The command for the log, one field a line.
        /// </summary>
        public string DebugLogString() =>
            $"library root: {LibraryRoot}\npackage: {PackageName}\nversion: {Version} ({VersionCode})\n" +
            $"representative hash: {RepresentativeHash}\ntitle: {Title}\nintegrity check: {EnableIntegrityCheck}";
    }
}

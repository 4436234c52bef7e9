// Stands in for the desktop services' game-session client (PrepareLaunchV2): no server is asked;
// each call issues a fresh session token for the account and package.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.GoogleDesktopServices.GameSession
{
    public interface IGdsGameSessionController
    {
        Task<PrepareLaunchV2Result> PrepareLaunchV2Async(string accountId, string packageName,
            PmiPackageParameters? pmi, CancellationToken ct);
    }

    public enum PrepareLaunchStatus
    {
        Success = 1,
        AlreadyInSession,
        AsyncOperationTimeout,
        InvalidArgument,
        PackageNotInstalled
    }

    public sealed record PrepareLaunchV2Result(PrepareLaunchStatus Status, string SessionToken);

    public sealed record PmiPackageParameters(string InstallationRootPath, string WpkManifestPath,
        string WpkManifestSignaturePath);

    /// <summary>
    /// The token is a hash of the account, the package and a random nonce, so no two calls get
    /// the same one. A missing account or package is an invalid argument, and PMI parameters whose
    /// installation folder does not exist mean the package is not installed.
    /// </summary>
    public sealed class GdsGameSessionController : IGdsGameSessionController
    {
        public Task<PrepareLaunchV2Result> PrepareLaunchV2Async(string accountId, string packageName,
            PmiPackageParameters? pmi, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(packageName))
            {
                return Task.FromResult(new PrepareLaunchV2Result(PrepareLaunchStatus.InvalidArgument, ""));
            }

            if (pmi != null && !Directory.Exists(pmi.InstallationRootPath))
            {
                return Task.FromResult(new PrepareLaunchV2Result(PrepareLaunchStatus.PackageNotInstalled, ""));
            }

            byte[] input = [.. Encoding.UTF8.GetBytes($"{accountId}\n{packageName}\n"), .. RandomNumberGenerator.GetBytes(16)];
            string token = Convert.ToBase64String(SHA256.HashData(input)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Task.FromResult(new PrepareLaunchV2Result(PrepareLaunchStatus.Success, token));
        }
    }
}

// Stands in for the gateway server and its client: answers come from a catalog file (JSON) on
// this machine, read on every call, and published waypoint events are appended to a log in the
// data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Metrics;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    public interface IGatewayClientModule
    {
        Task<List<DynastyGame>> GetDynastyGamesAsync(IAuthenticatedAccountController account, CancellationToken ct);

        Task<WpkDeliveryInfo> GetWpkDeliveryInfoAsync(string packageName, IAuthenticatedAccountController account,
            WpkDeliveryParameters? parameters, CancellationToken ct);

        Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames, IAuthenticatedAccountController account,
            CancellationToken ct);

        Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request, IAuthenticatedAccountController account,
            CancellationToken ct);
    }

    /// <summary>Where to get a package's WPK; without PmiInfo, WpkErrorInfo says why.</summary>
    public struct WpkDeliveryInfo
    {
        public PmiWpkDeliveryInfo? PmiInfo { get; init; }

        public WpkErrorInfo? WpkErrorInfo { get; init; }

        public struct PmiWpkDeliveryInfo
        {
            public string VersionName { get; init; }

            public long VersionCode { get; init; }

            public string RepresentativeHash { get; init; }

            public WpkDownloadInfo FullDownloadInfo { get; init; }

            /// <summary>A patch from the installed version, when one fits the request.</summary>
            public PatchWpkDownloadInfo? PatchDownloadInfo { get; init; }
        }

        public struct WpkDownloadInfo
        {
            public Uri DownloadUrl { get; init; }

            public long Size { get; init; }
        }

        public struct PatchWpkDownloadInfo
        {
            public Uri? DownloadUrl { get; init; }

            public long Size { get; init; }

            public PatchIdentifier? PatchIdentifier { get; init; }
        }
    }

    /// <summary>Why a delivery has no PMI details; RpcErrorCode (a gRPC status code) is set when the call itself failed.</summary>
    public struct WpkErrorInfo
    {
        public int? RpcErrorCode { get; init; }

        public string Message { get; init; }

        public GatewayRpcErrorDetails GetGatewayErrorDetails() =>
            new() { RpcErrorCode = RpcErrorCode ?? 0, ErrorMessage = Message ?? "" };
    }

    /// <summary>
    /// The catalog (path given by the start program) is a JSON object {"packages": [...]}; each
    /// package has packageName, title, iconUrl, entitled and versions; each version has code, name,
    /// wpkUrl, size, representativeHash and patches; each patch has baseVersionCode, url, size and
    /// format (a PatchFormat value name). Relative URLs are relative to the catalog's folder.
    /// Published waypoint events go to waypoint_events.log in the data folder, one JSON line each.
    /// </summary>
    public sealed class GatewayClientModule(string catalogPath, string dataFolder) : IGatewayClientModule
    {
        public const string WaypointLogFileName = "waypoint_events.log";
        private const int NotFound = 5;
        private const int PermissionDenied = 7;
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly string _catalogPath = Path.GetFullPath(catalogPath);
        private readonly object _sync = new();

        public async Task<List<DynastyGame>> GetDynastyGamesAsync(IAuthenticatedAccountController account, CancellationToken ct) =>
            (await ReadCatalogAsync(ct)).Packages.Where(p => p.Entitled).Select(p => new DynastyGame { PackageName = p.PackageName }).ToList();

        public async Task<WpkDeliveryInfo> GetWpkDeliveryInfoAsync(string packageName, IAuthenticatedAccountController account,
            WpkDeliveryParameters? parameters, CancellationToken ct)
        {
            Catalog catalog = await ReadCatalogAsync(ct);
            CatalogPackage? package = catalog.Packages.FirstOrDefault(p => p.PackageName == packageName);
            if (package is null || !package.Entitled)
            {
                return Error(package is null ? NotFound : PermissionDenied,
                    $"{packageName} is {(package is null ? "not in the catalog" : "not entitled")}");
            }

            CatalogVersion? newest = package.Versions.MaxBy(v => v.Code);
            if (newest is null || string.IsNullOrEmpty(newest.WpkUrl))
            {
                return Error(null, $"{packageName} has no deliverable version");
            }

            return new WpkDeliveryInfo
            {
                PmiInfo = new WpkDeliveryInfo.PmiWpkDeliveryInfo
                {
                    VersionName = newest.Name,
                    VersionCode = newest.Code,
                    RepresentativeHash = newest.RepresentativeHash,
                    FullDownloadInfo = new WpkDeliveryInfo.WpkDownloadInfo { DownloadUrl = Resolve(newest.WpkUrl), Size = newest.Size },
                    PatchDownloadInfo = FindPatch(package, newest, parameters)
                }
            };
        }

        public async Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames, IAuthenticatedAccountController account,
            CancellationToken ct)
        {
            Catalog catalog = await ReadCatalogAsync(ct);
            return packageNames.Select(name => catalog.Packages.FirstOrDefault(p => p.PackageName == name))
                               .OfType<CatalogPackage>()
                               .Select(p => new GameMetadata
                               {
                                   PackageName = p.PackageName,
                                   Title = p.Title,
                                   AppIcon = string.IsNullOrEmpty(p.IconUrl) ? null : new GameMetadata.Types.Image { Url = Resolve(p.IconUrl).AbsoluteUri }
                               })
                               .ToList();
        }

        public async Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request, IAuthenticatedAccountController account,
            CancellationToken ct)
        {
            string accountId = await account.AccountId;
            var lines = request.Event.Select(e => JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["time"] = DateTimeOffset.UtcNow,
                ["accountId"] = accountId,
                ["event"] = JsonDocument.Parse(JsonFormatter.Default.Format(e)).RootElement
            }));
            lock (_sync)
            {
                File.AppendAllLines(Path.Combine(dataFolder, WaypointLogFileName), lines);
            }
        }

        /// <summary>
        /// A patch of the newest version whose base is the installed version, in a format the
        /// client supports; none when the installed files' hash differs from the catalog's hash of
        /// that version, since the patch would not apply to them.
        /// </summary>
        private WpkDeliveryInfo.PatchWpkDownloadInfo? FindPatch(CatalogPackage package, CatalogVersion newest, WpkDeliveryParameters? parameters)
        {
            if (parameters?.InstalledVersion is not { } installed || installed.VersionCode == newest.Code)
            {
                return null;
            }

            CatalogVersion? baseVersion = package.Versions.FirstOrDefault(v => v.Code == installed.VersionCode);
            if (baseVersion != null && baseVersion.RepresentativeHash != "" && installed.RepresentativeHash != baseVersion.RepresentativeHash)
            {
                return null;
            }

            foreach (CatalogPatch patch in newest.Patches.Where(p => p.BaseVersionCode == installed.VersionCode))
            {
                if (ParsePatchFormat(patch.Format) is { } format && parameters.SupportedPatchFormat.Contains(format))
                {
                    return new WpkDeliveryInfo.PatchWpkDownloadInfo
                    {
                        DownloadUrl = Resolve(patch.Url),
                        Size = patch.Size,
                        PatchIdentifier = new PatchIdentifier
                        {
                            BaseVersion = new VersionIdentifier { VersionCode = installed.VersionCode, RepresentativeHash = installed.RepresentativeHash },
                            TargetVersion = new VersionIdentifier { VersionCode = newest.Code, RepresentativeHash = newest.RepresentativeHash }
                        }
                    };
                }
            }

            return null;
        }

        /// <summary>Accepts the C# name or the schema name of a PatchFormat value.</summary>
        private static PatchFormat? ParsePatchFormat(string name)
        {
            foreach (PatchFormat value in Enum.GetValues<PatchFormat>())
            {
                string schemaName = typeof(PatchFormat).GetField(value.ToString())!.GetCustomAttribute<OriginalNameAttribute>()?.Name ?? "";
                if (value != default && (string.Equals(name, value.ToString(), StringComparison.OrdinalIgnoreCase) || name == schemaName))
                {
                    return value;
                }
            }
            return null;
        }

        private static WpkDeliveryInfo Error(int? rpcErrorCode, string message) =>
            new() { WpkErrorInfo = new WpkErrorInfo { RpcErrorCode = rpcErrorCode, Message = message } };

        private Uri Resolve(string url) => new(new Uri(_catalogPath), url);

        private async Task<Catalog> ReadCatalogAsync(CancellationToken ct)
        {
            await using var stream = File.OpenRead(_catalogPath);
            return await JsonSerializer.DeserializeAsync<Catalog>(stream, JsonOptions, ct) ?? new Catalog();
        }

        private sealed class Catalog
        {
            public List<CatalogPackage> Packages { get; set; } = [];
        }

        private sealed class CatalogPackage
        {
            public string PackageName { get; set; } = "";

            public string Title { get; set; } = "";

            public string IconUrl { get; set; } = "";

            public bool Entitled { get; set; } = true;

            public List<CatalogVersion> Versions { get; set; } = [];
        }

        private sealed class CatalogVersion
        {
            public long Code { get; set; }

            public string Name { get; set; } = "";

            public string WpkUrl { get; set; } = "";

            public long Size { get; set; }

            public string RepresentativeHash { get; set; } = "";

            public List<CatalogPatch> Patches { get; set; } = [];
        }

        private sealed class CatalogPatch
        {
            public long BaseVersionCode { get; set; }

            public string Url { get; set; } = "";

            public long Size { get; set; }

            public string Format { get; set; } = "";
        }
    }
}

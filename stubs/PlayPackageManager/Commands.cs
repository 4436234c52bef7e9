// Stand-in for the package-manager program's commands. Files live under the command's library root:
//   Downloads/<package>/<version>.wpk       downloaded WPK (".part" while incomplete, ".url" = its source)
//   <package>/                              installed game files
//   <package>/.wpk/manifest.json, .sig      the installed WPK's manifest and its SHA-256
// A WPK is a zip archive with manifest.json at its root:
//   { "version": "1.0", "launcher": "bin/game.sh", "arguments": ["--fullscreen"],
//     "files": { "bin/game.sh": "<sha256 hex>" }, "patch": false, "delete": ["old.dat"] }
// A patch WPK ("patch": true) is extracted over the installed files and removes the "delete" paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe
{
    internal sealed record WpkManifest(string? Version, string? Launcher, string[]? Arguments,
        Dictionary<string, string>? Files, bool Patch, string[]? Delete);

    internal sealed class Commands(Reporter reporter, CancellationToken cancellationToken)
    {
        private const string ManifestName = "manifest.json";
        private static readonly Logger _log = Logger.ForEnclosingType();
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        public Task RunAsync(PpmCommandRequest request)
        {
            if (request.PpmDownloadCommand is { } download) return DownloadAsync(download);
            if (request.PpmInstallFilesCommand is { } install) return InstallFilesAsync(install);
            if (request.PpmFinalizeInstallationCommand is { } finalize) return FinalizeAsync(finalize);
            if (request.PpmUninstallCommand is { } uninstall) return UninstallAsync(uninstall);
            if (request.PpmCleanupCommand is { } cleanup) return CleanupAsync(cleanup);
            throw new InvalidDataException("The command request holds no command.");
        }

        private static string DownloadsDir(string libraryRoot, string package) =>
            Path.Combine(libraryRoot, "Downloads", package);

        private static string WpkPath(string libraryRoot, string package, string version) =>
            Path.Combine(DownloadsDir(libraryRoot, package), version + ".wpk");

        private static string InstallRoot(string libraryRoot, string package) => Path.Combine(libraryRoot, package);

        /// <summary>Downloads the WPK; a partial download of the same URL is resumed, any other
        /// source starts fresh.</summary>
        private async Task DownloadAsync(PpmDownloadCommand command)
        {
            string target = WpkPath(command.LibraryRoot, command.PackageName, command.Version);
            string part = target + ".part";
            string source = target + ".url";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            bool sameSource = File.Exists(source) && File.ReadAllText(source) == command.WpkDownloadUrl;
            if (sameSource && File.Exists(target))
            {
                long size = new FileInfo(target).Length;
                await ReportDownloadAsync(DownloadStatusState.Types.Status.Downloaded, size, size);
                return;
            }
            if (!sameSource)
            {
                File.Delete(target);
                File.Delete(part);
                File.WriteAllText(source, command.WpkDownloadUrl);
            }
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            var uri = new Uri(command.WpkDownloadUrl);
            using var http = new HttpClient();
            Stream input;
            long total;
            if (uri.IsFile)
            {
                input = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1, true);
                total = input.Length;
                offset = Math.Min(offset, total);
                input.Position = offset;
            }
            else
            {
                var get = new HttpRequestMessage(HttpMethod.Get, uri);
                if (offset > 0) get.Headers.Range = new RangeHeaderValue(offset, null);
                var response = await http.SendAsync(get, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    response.EnsureSuccessStatusCode();
                    offset = 0; // The server sent the whole file.
                }
                total = response.Content.Headers.ContentLength is { } length ? offset + length : command.WpkSizeBytes;
                input = await response.Content.ReadAsStreamAsync(cancellationToken);
            }
            _log.Info($"Downloading {uri} from byte {offset} of {total}.");
            await using (input)
            await using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create))
            {
                var buffer = new byte[81920];
                long done = offset;
                var lastReport = DateTime.MinValue;
                await ReportDownloadAsync(DownloadStatusState.Types.Status.Downloading, done, total);
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    if (DateTime.UtcNow - lastReport >= ProgressInterval)
                    {
                        lastReport = DateTime.UtcNow;
                        await output.FlushAsync(cancellationToken);
                        await ReportDownloadAsync(DownloadStatusState.Types.Status.Downloading, done, total);
                    }
                }
                total = done;
            }
            File.Move(part, target, overwrite: true);
            await ReportDownloadAsync(DownloadStatusState.Types.Status.Downloaded, total, total);
        }

        private Task ReportDownloadAsync(DownloadStatusState.Types.Status status, long done, long total) =>
            reporter.SendAsync(IpcMethods.DownloadStatusStateMethod, new DownloadStatusState
            {
                Status = status,
                Progress = total > 0 ? (int)(done * 100 / total) : 0,
                DownloadProgress = new() { BytesDownloaded = done, BytesTotal = total },
                DownloadMode = DownloadStatusState.Types.PpmDownloadMode.BaseGameAndBaseApks,
            });

        /// <summary>Extracts the downloaded WPK into the package's folder (a patch over the
        /// installed files) and reports where the launcher is.</summary>
        private async Task InstallFilesAsync(PmiInstallFilesCommand command)
        {
            string wpk = WpkPath(command.LibraryRoot, command.PackageName, command.Version);
            string root = InstallRoot(command.LibraryRoot, command.PackageName);
            string metaDir = Path.Combine(root, ".wpk");
            using var archive = ZipFile.OpenRead(wpk);
            var manifestEntry = archive.GetEntry(ManifestName)
                ?? throw new InvalidDataException($"{wpk} has no {ManifestName}.");
            var manifestBuffer = new MemoryStream();
            using (var entryStream = manifestEntry.Open()) entryStream.CopyTo(manifestBuffer);
            byte[] manifestBytes = manifestBuffer.ToArray();
            var manifest = JsonSerializer.Deserialize<WpkManifest>(manifestBytes, JsonOptions);
            if (manifest?.Launcher is not { Length: > 0 } launcher)
            {
                throw new InvalidDataException($"{ManifestName} in {wpk} names no launcher.");
            }
            if (manifest.Patch && !Directory.Exists(root))
            {
                throw new InvalidDataException($"Patch {wpk} needs an installed {command.PackageName}.");
            }
            if (!manifest.Patch && Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
            foreach (var entry in archive.Entries.Where(e => e.FullName != ManifestName))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string destination = Path.Combine(root, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (entry.Name.Length > 0) entry.ExtractToFile(destination, overwrite: true);
            }
            foreach (var deleted in manifest.Delete ?? [])
            {
                File.Delete(Path.Combine(root, deleted));
            }
            Directory.CreateDirectory(metaDir);
            string manifestPath = Path.Combine(metaDir, ManifestName);
            string signaturePath = Path.Combine(metaDir, ManifestName + ".sig");
            await File.WriteAllBytesAsync(manifestPath, manifestBytes, cancellationToken);
            await File.WriteAllTextAsync(signaturePath, Convert.ToHexStringLower(SHA256.HashData(manifestBytes)),
                cancellationToken);
            if (command.EnableIntegrityCheck)
            {
                VerifyFiles(root, manifest, manifestPath);
            }
            string launcherPath = Path.Combine(root, launcher);
            if (!File.Exists(launcherPath))
            {
                throw new InvalidDataException($"The launcher {launcher} is not in {wpk}.");
            }
            MakeExecutable(launcherPath);
            await reporter.SendAsync(IpcMethods.InstallFilesStatusStateMethod, new InstallFilesStatusState
            {
                LauncherPath = launcherPath,
                InstallationRootPath = root,
                WpkManifestPath = manifestPath,
                WpkManifestSignaturePath = signaturePath,
                Version = manifest.Version ?? command.Version,
                Arguments = { manifest.Arguments ?? [] },
                FinalizeStatus = InstallFilesStatusState.Types.FinalizeStatus.ElevationNotRequired,
            });
        }

        private static void VerifyFiles(string root, WpkManifest manifest, string manifestPath)
        {
            foreach (var (file, expected) in manifest.Files ?? [])
            {
                string path = Path.Combine(root, file);
                string actual = File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) : "missing";
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error($"Integrity check failed for {file}: expected {expected}, found {actual}.");
                    throw new PpmCommandException(new PpmCommandError
                    {
                        InstallationIntegrityCheckError = new() { ManifestSource = manifestPath, Message = $"{file} does not match" },
                    });
                }
            }
        }

        private static void MakeExecutable(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }

        /// <summary>Checks the installed launcher and marks the installation as finalized.</summary>
        private async Task FinalizeAsync(PpmFinalizeInstallationCommand command)
        {
            string root = InstallRoot(command.LibraryRoot, command.PackageName);
            string manifestPath = Path.Combine(root, ".wpk", ManifestName);
            Action[] operations =
            [
                () =>
                {
                    var manifest = JsonSerializer.Deserialize<WpkManifest>(File.ReadAllBytes(manifestPath), JsonOptions);
                    string launcher = Path.Combine(root, manifest?.Launcher ?? "");
                    if (!File.Exists(launcher)) throw new FileNotFoundException("The launcher is missing.", launcher);
                    MakeExecutable(launcher);
                },
                () => File.WriteAllText(Path.Combine(root, ".wpk", "finalized"), command.Version),
            ];
            await RunOperationsAsync(operations, (done, total) =>
                reporter.SendAsync(IpcMethods.FinalizeStatusStateMethod, new FinalizeStatusState
                {
                    CompletedOperations = done,
                    TotalOperations = total,
                    UninstallStatus = FinalizeStatusState.Types.UninstallStatus.ElevationNotRequired,
                }));
        }

        /// <summary>Deletes the installed files and the package's downloads.</summary>
        private Task UninstallAsync(PpmUninstallCommand command)
        {
            Action[] operations =
            [
                () => DeleteDirectory(InstallRoot(command.LibraryRoot, command.PackageName)),
                () => DeleteDirectory(DownloadsDir(command.LibraryRoot, command.PackageName)),
            ];
            return RunOperationsAsync(operations, (done, total) =>
                reporter.SendAsync(IpcMethods.UninstallStatusStateMethod,
                    new UninstallStatusState { CompletedOperations = done, TotalOperations = total }));
        }

        /// <summary>Deletes the package's downloads, complete or partial.</summary>
        private Task CleanupAsync(PpmCleanupCommand command)
        {
            DeleteDirectory(DownloadsDir(command.LibraryRoot, command.PackageName));
            return Task.CompletedTask;
        }

        private async Task RunOperationsAsync(Action[] operations, Func<int, int, Task> report)
        {
            for (int i = 0; i < operations.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                operations[i]();
                await report(i + 1, operations.Length);
            }
        }

        private static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
    }
}

/*
 * Keeps a per-package cache of app icons under a fixed folder in local app data. It downloads the
 * image, writes it as a PNG, and converts that PNG into an ICO through the shortcut utility. It
 * can also delete both files on request. The PNG and ICO paths are built the same way, so lookup,
 * download and delete all agree on where a package's files live. An existing ICO counts as
 * "already cached". Download or conversion errors are logged and any partial files removed instead
 * of being rethrown.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.ShellUtils;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <inheritdoc cref="IPmiGameIconManager"/>
    public class PmiGameIconManager : IPmiGameIconManager
    {
        private static readonly Google.Play.Games.Logging.Logger _log = Google
            .Play.Games.Logging.Logger.ForEnclosingType();
        /// <summary>
        /// Subfolder of LocalAppDataDir that holds every cached PNG and ICO, one pair per package
        /// name.
        /// </summary>
        private const string PmiImageCacheDirName = "pmi_image_cache";
        /// <summary>
        /// Appended to the icon URL after an equals sign, so a url ending in "abc" is requested as
        /// "abc=rp-s1920-br16".
        /// </summary>
        private const string RoundedIconUrlParameter = "rp-s1920-br16";

        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IFileSystem _fileSystem;
        private readonly IHttpDownloader _httpDownloader;
        private readonly IShortcutUtil _shortcutUtil;

        public PmiGameIconManager(
            IBattlestarEnvironment battlestarEnvironment,
            IFileSystem fileSystem,
            IHttpDownloader httpDownloader,
            IShortcutUtil shortcutUtil)
        {
            _battlestarEnvironment = battlestarEnvironment;
            _fileSystem = fileSystem;
            _httpDownloader = httpDownloader;
            _shortcutUtil = shortcutUtil;
        }

        /// <summary>
        /// The package name goes into the file name as given, e.g. "pkg" maps to LocalAppDataDir,
        /// then pmi_image_cache, then "pkg.ico". Nothing checks it for path separators or invalid
        /// characters.
        /// </summary>
        public string GetAppIconFilePath(string packageName)
        {
            return _fileSystem.Path.Combine(
                _battlestarEnvironment.LocalAppDataDir,
                PmiImageCacheDirName,
                $"{packageName}.ico");
        }

        /// <summary>
        /// Same folder and naming as the ICO path with a .png extension; the PNG is the download
        /// target and the input for conversion.
        /// </summary>
        private string GetAppIconPngPath(string packageName)
        {
            return _fileSystem.Path.Combine(
                _battlestarEnvironment.LocalAppDataDir,
                PmiImageCacheDirName,
                $"{packageName}.png");
        }

        /// <summary>
        /// Deletes the PNG and the ICO independently, so a failed PNG delete still lets the ICO
        /// delete run. Missing files are skipped silently, and delete errors are only logged.
        /// </summary>
        public void DeleteCachedImages(string packageName)
        {
            string pngFilePath = GetAppIconPngPath(packageName);
            string icoFilePath = GetAppIconFilePath(packageName);

            _log.Info($"Attempting to delete cached images for package: {packageName}");
            if (_fileSystem.File.Exists(pngFilePath))
            {
                try
                {
                    _fileSystem.File.Delete(pngFilePath);
                    _log.Info($"Deleted cached PNG for {packageName}: {pngFilePath}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete cached PNG for {packageName}: {pngFilePath}. Error: {ex}");
                }
            }

            if (_fileSystem.File.Exists(icoFilePath))
            {
                try
                {
                    _fileSystem.File.Delete(icoFilePath);
                    _log.Info($"Deleted cached ICO for {packageName}: {icoFilePath}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete cached ICO for {packageName}: {icoFilePath}. Error: {ex}");
                }
            }
        }

        /// <summary>
        /// Does nothing if the ICO already exists or the URL is empty. Otherwise it downloads the
        /// image, writes it to the PNG path, and converts it to the ICO path. Any exception in that
        /// sequence is logged and both output files are removed, so the next call starts from
        /// scratch.
        /// </summary>
        public async Task DownloadAndCacheAppIconAsync(string packageName, string url)
        {
            string pngFilePath = GetAppIconPngPath(packageName);
            string icoFilePath = GetAppIconFilePath(packageName);

            // Only the ICO is checked: a leftover PNG without an ICO does not stop a new download,
            // and an existing ICO is never refreshed here.
            if (_fileSystem.File.Exists(icoFilePath))
            {
                _log.Warn($"Not downloading icon for {packageName} since it already exists.");
                return;
            }

            // Checked after the cache test, so a cached package with an empty URL returns without
            // this warning.
            if (string.IsNullOrEmpty(url))
            {
                _log.Warn($"App icon URL for {packageName} is null or empty.");
                return;
            }

            try
            {
                // Ensure directory exists.
                string? directoryPath = _fileSystem.Path.GetDirectoryName(icoFilePath);
                // A null directory would only come from a path with no parent, which cannot happen
                // while LocalAppDataDir and the cache folder are both combined in.
                if (directoryPath != null)
                {
                    _fileSystem.Directory.CreateDirectory(directoryPath);
                }
                else
                {
                    _log.Error($"directoryPath was null, which should not be possible");
                    return;
                }

                // Download the image.
                using HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, $"{url}={RoundedIconUrlParameter}");
                using HttpResponseMessage httpResponse = await _httpDownloader.SendAsync(httpRequest, HttpCompletionOption.ResponseContentRead);
                // A non-success HTTP status throws here and goes to the catch block, which removes
                // any partial files.
                httpResponse.EnsureSuccessStatusCode();
                byte[] imageBytes = await httpResponse.Content.ReadAsByteArrayAsync();

                // Write the raw blob to a PNG file.
                using (FileSystemStream stream = _fileSystem.FileStream.New(
                    pngFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    useAsync: true))
                {
                    await stream.WriteAsync(imageBytes, 0, imageBytes.Length);
                    // Note: the stream is closed when it goes out of scope at the end of this clause.
                }
                // Create an ICO file from the PNG file.
                await _shortcutUtil.CreateIconFromImageAsync(pngFilePath, icoFilePath);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to download and cache app icon for {packageName} from {url}: {ex}");
                // Clean up potentially partial files
                if (_fileSystem.File.Exists(pngFilePath))
                {
                    _fileSystem.File.Delete(pngFilePath);
                }
                if (_fileSystem.File.Exists(icoFilePath))
                {
                    _fileSystem.File.Delete(icoFilePath);
                }
            }
        }
    }
}

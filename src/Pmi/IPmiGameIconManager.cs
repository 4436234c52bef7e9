/*
 * Declares per-package icon handling: resolving a cached icon's file path, downloading an icon
 * from a URL into the cache, and deleting cached images.
 */
using System.Threading.Tasks;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

public interface IPmiGameIconManager
{
    string GetAppIconFilePath(string packageName);
    Task DownloadAndCacheAppIconAsync(string packageName, string url);
    void DeleteCachedImages(string packageName);
}

/*
 * Exercises PmiGameIconManager against an in-memory file system, with the test class itself acting
 * as its environment, its downloader and its shortcut utility. The fake downloader logs each
 * request URL and answers with _status over the fixed Png bytes. The fake icon conversion builds
 * the ICO from the cached PNG, or throws when _convertFails is set. The tests check that a
 * package's icons are fetched once, that a failed fetch or conversion is retried on the next call,
 * and that deletion touches only the named package.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions.TestingHelpers;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.ShellUtils;
using Xunit;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PmiGameIconManagerTests : IBattlestarEnvironment, IHttpDownloader, IShortcutUtil
{
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
    private readonly MockFileSystem _files = new();
    private readonly List<string> _requests = new();
    private readonly PmiGameIconManager _icons;
    /// <summary>
    /// Read on every request, so a test can switch the answer between calls; the Png body is sent
    /// even with an error status.
    /// </summary>
    private HttpStatusCode _status = HttpStatusCode.OK;
    private bool _convertFails;

    public PmiGameIconManagerTests()
    {
        // The same instance serves as environment, downloader and shortcut utility; its
        // LocalAppDataDir decides the cache folder that Dir spells out.
        _icons = new PmiGameIconManager(this, _files, this, this);
    }

    public string UserAppDataFolderDriveLetter => "/";
    public string LocalAppDataDir => "/data/LocalAppData";
    public string DefaultLogDir => "";
    public string ServiceExeDir => "";
    public string VersionCode => "";
    public string ProductName => "";
    public string CrashpadHandlerExePath => "";

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option)
    {
        _requests.Add(request.RequestUri!.ToString());
        return Task.FromResult(new HttpResponseMessage(_status) { Content = new ByteArrayContent(Png) });
    }

    public Task CreateIconFromImageAsync(string pngPath, string icoPath)
    {
        if (_convertFails)
        {
            throw new InvalidDataException("not an image");
        }
        // The ICO is the cached PNG's bytes behind a fixed four-byte prefix, so it can only be
        // written once the PNG is already in the file system.
        _files.File.WriteAllBytes(icoPath, [0, 0, 1, 0, .. _files.File.ReadAllBytes(pngPath)]);
        return Task.CompletedTask;
    }

    private const string Dir = "/data/LocalAppData/pmi_image_cache/";

    [Fact]
    public async Task Download_CachesThePngAndIcoOnce()
    {
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");

        // One request for two calls shows the second is answered from the cache; the icon URL is
        // fetched with =rp-s1920-br16 appended.
        Assert.Equal(["http://images/icon=rp-s1920-br16"], _requests);
        Assert.Equal(Png, _files.File.ReadAllBytes(Dir + "game.png"));
        Assert.True(_files.File.Exists(Dir + "game.ico"));
    }

    [Fact]
    public async Task FailedDownloadOrConversion_LeavesNoFilesAndIsTriedAgain()
    {
        _status = HttpStatusCode.NotFound;
        // Neither a 404 nor a conversion failure escapes the call; these awaits complete, and only
        // the files show the outcome.
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");
        Assert.False(_files.File.Exists(Dir + "game.png"));

        _status = HttpStatusCode.OK;
        _convertFails = true;
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");
        Assert.False(_files.File.Exists(Dir + "game.png"));
        // The conversion read the PNG, so it had been written; a failed conversion removes it
        // again, leaving no partial entry that would block the retry.
        Assert.False(_files.File.Exists(Dir + "game.ico"));

        _convertFails = false;
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");
        // Three requests mean neither failure was remembered: every call fetched again.
        Assert.Equal(3, _requests.Count);
        Assert.True(_files.File.Exists(Dir + "game.ico"));
    }

    [Fact]
    public async Task Delete_RemovesOnlyThatPackagesImages()
    {
        await _icons.DownloadAndCacheAppIconAsync("game", "http://images/icon");
        await _icons.DownloadAndCacheAppIconAsync("other", "http://images/other");

        _icons.DeleteCachedImages("game");

        Assert.False(_files.File.Exists(Dir + "game.png"));
        Assert.False(_files.File.Exists(Dir + "game.ico"));
        Assert.True(_files.File.Exists(Dir + "other.png"));
        Assert.True(_files.File.Exists(Dir + "other.ico"));
    }
}

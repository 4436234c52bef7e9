// Stands in for the shell utilities (icon conversion) and the service's HTTP downloader.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Google.Play.Games.ShellUtils
{
    public interface IShortcutUtil
    {
        Task CreateIconFromImageAsync(string pngPath, string icoPath);
    }

    /// <summary>
    /// Writes an .ico file that holds the PNG as its one image: ICONDIR, one ICONDIRENTRY, then
    /// the PNG bytes (the ICO format allows PNG payloads). The size comes from the PNG header.
    /// </summary>
    public sealed class ShortcutUtil : IShortcutUtil
    {
        public async Task CreateIconFromImageAsync(string pngPath, string icoPath)
        {
            byte[] png = await File.ReadAllBytesAsync(pngPath);
            // A PNG starts with an 8-byte signature, then the IHDR chunk: width at 16, height at 20.
            if (png.Length < 24 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            {
                throw new InvalidDataException($"{pngPath} is not a PNG file");
            }

            int width = ReadBigEndian(png, 16);
            int height = ReadBigEndian(png, 20);
            using var ico = new BinaryWriter(File.Create(icoPath));
            ico.Write((ushort)0); // reserved
            ico.Write((ushort)1); // type: icon
            ico.Write((ushort)1); // image count
            ico.Write((byte)(width >= 256 ? 0 : width)); // 0 means 256 or more
            ico.Write((byte)(height >= 256 ? 0 : height));
            ico.Write((byte)0); // no palette
            ico.Write((byte)0); // reserved
            ico.Write((ushort)1); // color planes
            ico.Write((ushort)32); // bits per pixel
            ico.Write((uint)png.Length);
            ico.Write((uint)(6 + 16)); // the image follows the header and the one entry
            ico.Write(png);
        }

        private static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }

    public interface IHttpDownloader
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option);
    }

    /// <summary>
    /// Sends http(s) requests with one shared HttpClient. A file: URL is answered from the local
    /// file, so a catalog can point at files on this machine; an image-server size suffix ("=s96")
    /// after the path is dropped when the path with it does not exist.
    /// </summary>
    public sealed class HttpDownloader : IHttpDownloader
    {
        private readonly HttpClient _client = new();

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option)
        {
            Uri? uri = request.RequestUri;
            if (uri is not { IsAbsoluteUri: true, IsFile: true })
            {
                return _client.SendAsync(request, option);
            }

            string path = uri.LocalPath;
            if (!File.Exists(path) && path.LastIndexOf('=') is var cut and > 0)
            {
                path = path.Substring(0, cut);
            }

            var response = new HttpResponseMessage(File.Exists(path) ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                RequestMessage = request
            };
            if (response.IsSuccessStatusCode)
            {
                response.Content = new ByteArrayContent(File.ReadAllBytes(path));
            }

            return Task.FromResult(response);
        }
    }
}

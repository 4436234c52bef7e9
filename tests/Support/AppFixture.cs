/*
 * Runs PcGameLibraryApp end to end for tests. Each fixture gets a fresh temporary root holding a
 * data folder for the app and a files folder served over a loopback HttpListener. Tests write
 * catalog.json and flags.json with Catalog and Flags, build WPK archives with Wpk, and describe
 * them with Package, Version and Patch. They then start the app and type commands with Do, while
 * Next waits for printed lines in print order through a shared cursor. Missing, Slow and Hits
 * shape and count the HTTP answers, and DisposeAsync stops the app, closes the server and deletes
 * the root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.PcGameLibrary.Host;
using Xunit;

// The framework keeps a process-wide module registry: one app at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Support;

/// <summary>
/// A data folder, an HTTP server for the test's files and the app started on that folder, with
/// its printed lines collected.
/// </summary>
public sealed class AppFixture : IAsyncDisposable
{
    // A 1x1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// A fresh GUID-named root per fixture keeps each test's data and files apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pgl-tests", Guid.NewGuid().ToString("N"));
    private readonly HttpListener _http = new();
    private readonly Lines _lines = new();
    /// <summary>
    /// Index just past the last line Next returned. Each search starts here, so successive waits
    /// match lines in print order and never match the same line twice.
    /// </summary>
    private int _cursor;

    public AppFixture()
    {
        Directory.CreateDirectory(Files);
        Directory.CreateDirectory(Data);
        File.WriteAllBytes(Path.Combine(Files, "icon"), Png);
        // Binding to port 0 lets the system pick a free port, which the HttpListener takes once
        // the probe is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _http.Prefixes.Add(Url);
        _http.Start();
        // The serve loop runs unawaited for the fixture's lifetime and ends when DisposeAsync
        // closes the listener.
        _ = ServeAsync();
    }

    public string Data => Path.Combine(_root, "data");

    public string Files => Path.Combine(_root, "files");

    public string Url { get; }

    public string Games => Path.Combine(Data, "LocalAppData", "GooglePlayInstalledGames");

    public string Icons => Path.Combine(Data, "LocalAppData", "pmi_image_cache");

    /// <summary>Paths that answer 404.</summary>
    public HashSet<string> Missing { get; } = new();

    /// <summary>Paths sent slowly (32 KB every 100 ms).</summary>
    public HashSet<string> Slow { get; } = new();

    /// <summary>Requests per path.</summary>
    public ConcurrentDictionary<string, int> Hits { get; } = new();

    public PcGameLibraryApp? App { get; private set; }

    public IReadOnlyList<string> Printed => _lines.Snapshot();

    public async Task StartAsync()
    {
        Logger.DebugEnabled = false;
        Logger.SetLogFile(Path.Combine(Data, "host.log"));
        // The app prints into _lines, which Next and Printed read.
        App = await PcGameLibraryApp.StartAsync(Data, _lines);
    }

    public async Task RestartAsync()
    {
        // The new app starts on the same data folder, so files written under Data remain. _cursor
        // is kept, so Next continues after the lines printed before the restart.
        await App!.StopAsync();
        await StartAsync();
    }

    /// <summary>Types one request line.</summary>
    public Task<bool> Do(string line) => App!.HandleAsync(line);

    /// <summary>Waits for the next line (after the last one waited for) that contains every part.</summary>
    public Task<string> Next(params string[] parts) => Next(line => parts.All(line.Contains), string.Join("', '", parts));

    /// <summary>Waits for the next line (after the last one waited for) that matches.</summary>
    public async Task<string> Next(Func<string, bool> match, string what = "a match")
    {
        // Thirty seconds from the call, shared by every round of the loop.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var lines = _lines.Snapshot();
            for (int i = _cursor; i < lines.Count; i++)
            {
                if (match(lines[i]))
                {
                    _cursor = i + 1;
                    return lines[i];
                }
            }
            // Fails only once the deadline has passed with no match, and lists every printed line
            // to show what came instead.
            Assert.True(DateTime.UtcNow < deadline,
                $"no line with '{what}' after line {_cursor} of:\n{string.Join("\n", lines)}");
            // Wakes on the next completed line or when the time left runs out. It never throws, so
            // the loop scans once more and the assert above reports the timeout.
            await _lines.ChangedAsync(deadline - DateTime.UtcNow);
        }
    }

    /// <summary>Installs the package and waits until its install finished.</summary>
    public async Task Install(string package)
    {
        await Do("install " + package);
        await Next($"{package}: Finished Success");
        // Logged once the proxy holds the device controller, which launch and uninstall use, and once
        // the install's cleanup is done, so a following command does not race it.
        await Until(() => DataFile("events.log").Split('\n').Any(line => line.Contains("\"GetGameInstallSuccess\"")
            && line.Contains($"\"{package}\"")), "install success metric");
        await Until(() => DataFile("events.log").Split('\n').Any(line => line.Contains("PPM_COMMAND_TYPE_CLEANUP")
            && line.Contains("COMMAND_SUCCEEDED") && line.Contains($"\"{package}\"")), "install cleanup");
    }

    /// <summary>The downloaded bytes that a game's line shows.</summary>
    public static long Bytes(string line) =>
        long.Parse(System.Text.RegularExpressions.Regex.Match(line, @" (\d+)/\d+ bytes").Groups[1].Value);

    /// <summary>Waits until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then checks once more so the assert
        // reports the final state.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition(), what);
    }

    /// <summary>
    /// A missing file reads as empty, so polls on events.log stay false until the app writes it.
    /// </summary>
    public string DataFile(string name) => File.Exists(Path.Combine(Data, name)) ? File.ReadAllText(Path.Combine(Data, name)) : "";

    /// <summary>Builds a WPK (zip with manifest.json) holding a launcher that records its arguments
    /// in ran.txt beside it and then sleeps for <paramref name="sleep"/> seconds, plus the given files.</summary>
    public void Wpk(string name, string version, int sleep = 20, bool patch = false,
        Dictionary<string, byte[]>? files = null)
    {
        // Entries are stored uncompressed; the using declaration finishes the archive at the end
        // of the method, which must happen before Version or Patch read its size.
        using var zip = ZipFile.Open(Path.Combine(Files, name), ZipArchiveMode.Create);
        void Add(string path, byte[] content)
        {
            using var stream = zip.CreateEntry(path, CompressionLevel.NoCompression).Open();
            stream.Write(content);
        }
        // Besides the version and the patch flag, the manifest names the launcher and two
        // arguments, the second built from the version: version "2" gives --v2.
        Add("manifest.json", JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, launcher = "bin/game.sh", arguments = new[] { "--fullscreen", "--v" + version }, patch,
        }));
        // The launcher writes its arguments to ran.txt in the folder above bin, the archive root,
        // then replaces itself with sleep, so the game process stays up for the given seconds.
        Add("bin/game.sh", Encoding.UTF8.GetBytes(
            $"#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/../ran.txt\"\nexec sleep {sleep}\n"));
        foreach (var (path, content) in files ?? new())
        {
            Add(path, content);
        }
    }

    /// <summary>Random (incompressible) bytes, to make a WPK large.</summary>
    public static byte[] Bulk(int size) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);

    public object Package(string name, params object[] versions) => Package(name, true, versions);

    /// <summary>
    /// iconUrl points at the icon file the constructor wrote, so the icon is served unless "icon"
    /// is put in Missing.
    /// </summary>
    public object Package(string name, bool entitled, params object[] versions) =>
        new { packageName = name, title = name, iconUrl = Url + "icon", entitled, versions };

    /// <summary>
    /// The WPK must already exist in Files, since its size is read from disk; Version(3, "g.wpk")
    /// gives name 3.0 and representativeHash h3.
    /// </summary>
    public object Version(int code, string wpk, params object[] patches) => new
    {
        code, name = $"{code}.0", wpkUrl = Url + wpk, size = new FileInfo(Path.Combine(Files, wpk)).Length,
        representativeHash = $"h{code}", patches,
    };

    public object Patch(int baseCode, string wpk) => new
    {
        baseVersionCode = baseCode, url = Url + wpk, size = new FileInfo(Path.Combine(Files, wpk)).Length,
        format = "PatchFormatBroccoliV1",
    };

    public void Catalog(params object[] packages) =>
        File.WriteAllText(Path.Combine(Data, "catalog.json"), JsonSerializer.Serialize(new { packages }));

    public void Flags(string json) => File.WriteAllText(Path.Combine(Data, "flags.json"), json);

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try
            {
                context = await _http.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            // Each request is answered on its own task, so a slow download does not hold up the
            // others.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            // The leading slash and everything from the first '=' are dropped, so
            // "icon=rp-s1920-br16" is counted and served as "icon".
            string path = context.Request.Url!.AbsolutePath.TrimStart('/').Split('=')[0];
            // Counted before the 404 check, so requests for missing files are counted too.
            Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
            string file = Path.Combine(Files, path);
            if (Missing.Contains(path) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] data = await File.ReadAllBytesAsync(file);
            int start = 0;
            string? range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                // Only the range's start is read, and the answer always runs to the end of the
                // file: for a 100-byte file and "bytes=40-", the answer is 206 with "bytes
                // 40-99/100" and 60 bytes.
                start = int.Parse(range[6..].Split('-')[0]);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{data.Length - 1}/{data.Length}");
            }
            response.ContentLength64 = data.Length - start;
            // A slow path goes out in 32 KB chunks with a 100 ms pause after each, so a 100 KB
            // file takes four chunks; any other path goes out in one write.
            int chunk = Slow.Contains(path) ? 32 * 1024 : data.Length;
            for (int i = start; i < data.Length; i += chunk)
            {
                await response.OutputStream.WriteAsync(data.AsMemory(i, Math.Min(chunk, data.Length - i)));
                await response.OutputStream.FlushAsync();
                if (chunk < data.Length)
                {
                    await Task.Delay(100);
                }
            }
        }
        catch (Exception)
        {
            // The client went away (pause, cancel).
        }
        finally
        {
            try
            {
                // Close can throw once the client has gone, so it is guarded too.
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (App != null)
            {
                // Bounded so that a stop which never finishes fails the test after 30 seconds
                // instead of blocking the run.
                await App.StopAsync().WaitAsync(TimeSpan.FromSeconds(30));
            }
        }
        finally
        {
            Logger.SetLogFile(null);
            _http.Close();
            try
            {
                // Setting PGL_KEEP to any value keeps the root folder after the test.
                if (Environment.GetEnvironmentVariable("PGL_KEEP") == null)
                    Directory.Delete(_root, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Collects the printed lines and signals each new one.</summary>
    private sealed class Lines : TextWriter
    {
        /// <summary>
        /// Completed lines; the same object is the lock for _current and _changed.
        /// </summary>
        private readonly List<string> _lines = new();
        private readonly StringBuilder _current = new();
        /// <summary>
        /// Completed and replaced on every new line, so each waiter wakes once per line. Its
        /// continuations run asynchronously, not on the writer's thread inside the lock.
        /// </summary>
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// The base TextWriter routes its string and line writes through this method one character
        /// at a time, so every write ends up here.
        /// </summary>
        public override void Write(char value)
        {
            lock (_lines)
            {
                if (value != '\n')
                {
                    _current.Append(value);
                    return;
                }
                // A trailing carriage return is dropped, so CRLF and LF output give the same line.
                // Text not yet ended by a newline stays in _current and appears in no snapshot.
                _lines.Add(_current.ToString().TrimEnd('\r'));
                _current.Clear();
                _changed.TrySetResult();
                _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public List<string> Snapshot()
        {
            lock (_lines)
            {
                // A copy, so callers can read it while new lines keep arriving.
                return _lines.ToList();
            }
        }

        public Task ChangedAsync(TimeSpan timeout)
        {
            lock (_lines)
            {
                // A negative time left is clamped to zero because WaitAsync does not take
                // arbitrary negative timeouts. The continuation swallows the timeout, so the
                // returned task completes without an error either way.
                return _changed.Task.WaitAsync(timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero)
                    .ContinueWith(_ => { });
            }
        }
    }
}

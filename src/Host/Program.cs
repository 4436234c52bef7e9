/*
 * Starts the host on a data folder and feeds it standard input line by line until the input ends
 * or "quit" is read, then stops it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.PcGameLibrary.Host;

// The start: `PcGameLibraryHost --data DIR`, then one request per line on standard input.
int dataIndex = Array.IndexOf(args, "--data");
// Without --data, or with --data as the last argument, the folder is "data" under the working
// directory.
string dataFolder = Path.GetFullPath(dataIndex >= 0 && dataIndex + 1 < args.Length ? args[dataIndex + 1] : "data");
Directory.CreateDirectory(dataFolder);
Logger.DebugEnabled = false;
Logger.SetLogFile(Path.Combine(dataFolder, "host.log"));

var app = await PcGameLibraryApp.StartAsync(dataFolder, Console.Out);
Console.WriteLine($"ready (data {dataFolder})");
string? line;
while ((line = await Console.In.ReadLineAsync()) != null && await app.HandleAsync(line.Trim()))
{
}
await app.StopAsync();
Console.WriteLine("bye");

// Stands in for the service's state persister (the device values it keeps for diagnostics).
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

namespace Google.Hpe.Utils
{
    public interface IStatePersister
    {
        /// <summary>Registers a named producer of a device value; it runs until it returns.</summary>
        void AddDeviceValueCallback(string name, Func<Task> callback);
    }

    /// <summary>
    /// Starts each producer at once and records in device_values.log (data folder) when it was
    /// registered and how it ended.
    /// </summary>
    public sealed class StatePersister(string dataFolder) : IStatePersister
    {
        public const string LogFileName = "device_values.log";
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly string _logFile = Path.Combine(dataFolder, LogFileName);
        private readonly object _sync = new();

        public void AddDeviceValueCallback(string name, Func<Task> callback)
        {
            Append($"registered {name}");
            _ = RunAsync();

            async Task RunAsync()
            {
                try
                {
                    await Task.Run(callback);
                    Append($"ended {name}");
                }
                catch (OperationCanceledException)
                {
                    Append($"ended {name} (shut down)");
                }
                catch (Exception e)
                {
                    _log.Warn($"device value {name} failed: {e}");
                    Append($"failed {name}: {e.GetType().Name}: {e.Message}");
                }
            }
        }

        private void Append(string line)
        {
            lock (_sync)
            {
                File.AppendAllText(_logFile, $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}");
            }
        }
    }
}

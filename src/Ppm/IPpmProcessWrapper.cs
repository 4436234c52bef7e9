/*
 * Declares a wrapper around the PPM process that adds a package manager IPC dispatcher, a log path
 * lookup, a running check, an elevated start with optional crash reporting, and output dumping,
 * along with a factory that creates wrappers.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

public interface IPpmProcessWrapper : IProcessWrapper
{
    IIpcDispatcher<PackageManagerDatagram> IpcDispatcher { get; }
    string GetPpmLogPath();
    bool IsProcessRunning();
    void StartElevated(bool enableElevatedCrashpad = false);
    void DumpProcessOutput();
}

public interface IPpmProcessWrapperFactory
{
    IPpmProcessWrapper Create();
}

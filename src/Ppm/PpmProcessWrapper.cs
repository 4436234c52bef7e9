using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Utils.AutoFactory;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm
{
  /// <summary>
  /// A process wrapper for the battlestar PPM child process.
  /// </summary>
  public sealed class PpmProcessWrapper : ProcessWrapper, IPpmProcessWrapper
  {
    private static readonly Logger _log = Logger.ForEnclosingType();
    private const string PpmExecutablePath = "PlayPackageManager.exe";
    private const string PpmLogsDirectoryName = "PpmLogs";

    // Elevated PPM possibly blocking on approval dialog, 10s is good enough for connection 
    // because we should expect the PPM process to start very quickly.
    private const long HandshakeConnectionTimeoutMs = 10000;
    // BSS's file logger (in non-prod) periodically flushes every 5s.
    // PPM observations (logs, metrics) won't arrive until BSS processes another command.
    // To make the bss.log and the bss.anon.log more consistent, a timeout >5s is necessary.
    private const long PpmCommandReceiveTimeoutMs = 7500;
    // How long to wait for the PPM process to exit after requesting a graceful shutdown
    private const int GracefulShutdownTimeoutMs = 5000;

    private readonly IIpcDispatcherService<PackageManagerDatagram> _ipcDispatcherService;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IBssCrashReporter _crashReporter;
    /// <summary>
    /// Suffixes both the pipe name and the log file name, so concurrent wrappers never share either
    /// one.
    /// </summary>
    private readonly System.Guid _guid = System.Guid.NewGuid();
    private readonly IKernel32NativeMethods _kernel32NativeMethods;
    private readonly string _logFilePath;
    private readonly string _bssPath;
    public IIpcDispatcher<PackageManagerDatagram> IpcDispatcher { get; private set; }
    private readonly StringBuilder _processOutput = new StringBuilder();

    /// <summary>
    /// Creates a wrapper whose process runs in a child job object.
    /// ReturnType of the generated factory method is IPpmProcessWrapper.
    /// </summary>
    [AutoFactory(
        ReturnType = typeof(IPpmProcessWrapper),
        FactoryBaseType = typeof(IPpmProcessWrapperFactory))]
    internal PpmProcessWrapper([Injected] IIpcDispatcherService<PackageManagerDatagram> ipcDispatcherService,
        [Injected] IBattlestarEnvironment battlestarEnvironment,
        [Injected] IJobObject jobObject,
        [Injected] IBssCrashReporter crashReporter,
        [Injected] IKernel32NativeMethods kernel32NativeMethods) : base(jobObject.CreateChildObject()) {
      _ipcDispatcherService = Require.NotNull(ipcDispatcherService);
      _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
      _crashReporter = Require.NotNull(crashReporter);
      _kernel32NativeMethods = Require.NotNull(kernel32NativeMethods);
      // With DefaultLogDir "C:\Logs" this yields a path like "C:\Logs\PpmLogs\Ppm-<guid>.log", one
      // file per wrapper instance.
      _logFilePath = Path.Combine(battlestarEnvironment.DefaultLogDir, PpmLogsDirectoryName,
          $"Ppm-{_guid}.log");
      _bssPath = battlestarEnvironment.ServiceExeDir;
      // Bounds how long the base class waits for exit after EndProcessGracefully returns true.
      EndGracefullyWaitTimeMs = GracefulShutdownTimeoutMs;
    }

    private void DoStart(bool runElevated, bool enableElevatedCrashpad = false) {
      {
        string pipeName = $"battlestar-ppm-{_guid}";
        // The pipe exists before the process starts, so the child can connect as soon as it runs.
        NamedPipeServerStream pipeStream = PpmNamedPipe.CreateSecurePpmNamedPipe(pipeName);
        IpcDispatcher = _ipcDispatcherService.GetIpcDispatcher(pipeStream, pipeStream);
        // Any invalidation outside a deliberate exit is treated as a lost helper and ends the
        // process; IsExiting keeps this from re-entering during shutdown.
        IpcDispatcher.Invalidated += (_, _) => {
          if (!IsExiting) {
            _log.Warn($"PPM IPC invalidated, killing process.");
            Exit();
          }
        };
        // Paths are quoted because log and service directories may contain spaces.
        string arguments = $"--pipeName {pipeName} --logPath \"{GetPpmLogPath()}\" --bssPath \"{_bssPath}\" " +
                           $"--ppmCommandReceiveTimeoutMs {PpmCommandReceiveTimeoutMs} " +
                           GetCrashpadArgs(runElevated, enableElevatedCrashpad);
        var process = new Process() {
          StartInfo = new ProcessStartInfo() {
            FileName = PpmExecutablePath,
            Arguments = arguments,
            UseShellExecute = runElevated, // Allows elevation
            CreateNoWindow = true,
            WindowStyle = runElevated ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
            WorkingDirectory = Directory.GetParent(PpmExecutablePath).FullName,
            // Using "runas" to explicitly request elevation.
            Verb = runElevated ? "runas" : "",
          },
        };
        if (!runElevated) {
          // Set output and error streams only if not running elevated with
          // UseShellExecute = true, redirecting is not supported.
          process.StartInfo.RedirectStandardOutput = true;
          process.StartInfo.RedirectStandardError = true;
          // Handlers are attached before Start so that early output is captured; Dispose detaches
          // them.
          ErrorDataReceived += OnProcessDataReceived;
          OutputDataReceived += OnProcessDataReceived;
        }
        _log.Info($"Starting PPM process: {PpmExecutablePath} {process.StartInfo.Arguments}");
        Start(process);
        // The handshake runs in the background, so Start returns without waiting for the child to
        // connect.
        Task.Run(async () => {
          // Start timeout after PPM has had time to start.
          using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(HandshakeConnectionTimeoutMs));
          try {
            _log.Info($"Waiting for PPM to connect.");
            await pipeStream.WaitForConnectionAsync(timeoutCts.Token);
            _log.Info("Verifying peer process identity...");
            // Runs after the connection but before the handshake, so no IPC traffic is exchanged
            // with a peer whose PID does not match the launched process.
            VerifyClientProcess(pipeStream);
            _log.Info($"PPM verified (PID: {Process.Id}).");
            _log.Info($"Starting PPM handshake.");
            await IpcDispatcher.StartHandshakeAsync(timeoutCts.Token);
            _log.Info($"PPM handshake complete.");
          } catch (Exception e) {
            _log.Error($"Failed to connect to PPM process: {e:full}");
            Exit();
          } finally {
            timeoutCts.Cancel();
          }
        });
      }
    }

    /// <summary>
    /// The StringBuilder grows for the life of the wrapper, and DumpProcessOutput logs all of it.
    /// </summary>
    private void OnProcessDataReceived(object sender, string e) {
      // PPM's std out seems to often have unicode issues. We handle it for now
      // by prefixing the child process name.
      _processOutput.AppendLine($"ppm output: {e}");
    }

    private string GetCrashpadArgs(bool runElevated, bool enableElevatedCrashpad) {
      string args = $"--crashpad-pipe-name \"{_crashReporter.CrashHandlerPipeName}\" " +
                 $"--hpe-version \"{_battlestarEnvironment.VersionCode}\" " +
                 $"--product-name \"{_battlestarEnvironment.ProductName}\" " +
                 $"--crashpad-handler-exe-path \"{_battlestarEnvironment.CrashpadHandlerExePath}\"";
      // The non-elevated child inherits crash reporting settings from this service, so only the
      // elevated launch needs the extra arguments.
      if (runElevated) {
        // For crash reporting, only pass these args when running elevated, as (non-elevated)
        // PPM automatically inherits from BSS.
        var globalAnnotations = CliArgumentSerializer.Serialize(_crashReporter.GlobalAnnotations);
        args += $" --global-annotations \"{globalAnnotations}\"" +
                $" --crash-report-log-file-name \"PpmCrashReportingElevated-{DateTime.Now:yyyyMMdd-HHmmss}.log\"" +
                $" --enable-elevated-crashpad {enableElevatedCrashpad.ToString().ToLower()}";
      }
      return args;
    }

    private void VerifyClientProcess(NamedPipeServerStream pipeStream)
    {
      // Compares the pipe client's PID with the process launched here, so any other process that
      // opened the pipe is rejected.
      if (!_kernel32NativeMethods.GetNamedPipeClientProcessId(
              pipeStream.SafePipeHandle.DangerousGetHandle(),
              out uint clientPid))
      {
        // Read right away, before any other native call can overwrite the last error.
        var errorCode = Marshal.GetLastWin32Error();
        throw new UnauthorizedAccessException($"Security verification failed: Could not retrieve client PID (Error: {errorCode}).");
      }

      if (clientPid != Process.Id)
      {
        throw new UnauthorizedAccessException(
          $"Security verification failed: Unauthorized process (PID: {clientPid})"
        + $" connected. Expected PID: {Process.Id}.");
      }
    }

    public override void Start() {
      DoStart(false);
    }

    public void DumpProcessOutput() {
      _log.Info($"process output so far: {_processOutput}");
    }

    protected override void Dispose(bool disposing)
    {
      ErrorDataReceived -= OnProcessDataReceived;
      OutputDataReceived -= OnProcessDataReceived;
      // Disposing the dispatcher may raise Invalidated; the handler exits only when IsExiting is
      // false.
      IpcDispatcher?.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Returning true only means the request was sent; it does not mean the child has exited.
    /// </summary>
    protected override bool EndProcessGracefully(Process process) {
      if (IpcDispatcher == null) {
        _log.Warn($"IPC dispatcher not connected, cannot send graceful shutdown command.");
        return false;
      }

      try
      {
        _log.Info("Sending shutdown command to PPM process.");
        // Fire-and-forget: the response callback only logs, and the wait for exit is done by the
        // caller.
        IpcDispatcher.Request(IpcMethods.PpmGracefulShutdownMethod, new PpmGracefulShutdownRequest(),
          _ => _log.Info("Received response from GracefulShutdown request"));
        return true;
      }
      catch (Exception e)
      {
        _log.Error($"Failed to end PPM process gracefully (PID: {Process.Id}): {e:full}."
                   + $" Killing process");
        return false;
      }
    }

    public string GetPpmLogPath() {
      return _logFilePath;
    }

    public bool IsProcessRunning() {
      if (Process == null) {
        return false; // Process was never started or has been disposed
      }

      try {
        // Refresh is needed because HasExited may otherwise reflect stale cached state.
        Process.Refresh();
        return !Process.HasExited; // If the process has exited, return false
      } catch (Exception) {
        // Any failure, such as an invalid or released handle, is treated as not running.
        return false; // If the process object is invalid handle.
      }
    }

    public void StartElevated(bool enableElevatedCrashpad = false) {
      DoStart(true, enableElevatedCrashpad);
    }

    /// <summary>
    /// Provides auto-generated factory method using the constructor annotated with [AutoFactory].
    /// </summary>
    public class Factory : IPpmProcessWrapperFactory {
      private readonly IIpcDispatcherService<PackageManagerDatagram> _ipcDispatcherService;
      private readonly IBattlestarEnvironment _battlestarEnvironment;
      private readonly IJobObject _jobObject;
      private readonly IBssCrashReporter _crashReporter;
      private readonly IKernel32NativeMethods _kernel32NativeMethods;

      /// <summary>
      /// Stores the provided dependencies for the factory method.
      /// </summary>
      public Factory(IIpcDispatcherService<PackageManagerDatagram> ipcDispatcherService,
          IBattlestarEnvironment battlestarEnvironment, IJobObject jobObject, IBssCrashReporter crashReporter,
          IKernel32NativeMethods kernel32NativeMethods) {
        _ipcDispatcherService = ipcDispatcherService;
        _battlestarEnvironment = battlestarEnvironment;
        _jobObject = jobObject;
        _crashReporter = crashReporter;
        _kernel32NativeMethods = kernel32NativeMethods;
      }

      // PPM async command support requires a new wrapper for each invocation because ProcessWrapper enforces
      // an unchanging end condition.
      public IPpmProcessWrapper Create() {
        return new PpmProcessWrapper(
          _ipcDispatcherService,
          _battlestarEnvironment,
          _jobObject,
          _crashReporter,
          _kernel32NativeMethods);
      }
    }
  }
}

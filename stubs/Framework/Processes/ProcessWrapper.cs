// Stands in for the maker's process-wrapper base (Google.Hpe.Utils.ProcessWrapper): starts one
// process once, forwards its output lines, reports its exit exactly once, and ends it by asking
// the derived class for a graceful end first and killing it after EndGracefullyWaitTimeMs.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;

namespace Google.Hpe.Utils.ProcessWrapper
{
    public interface IProcessWrapper : IDisposable
    {
        event EventHandler<ProcessWrapper.ExitInfoArgs>? Exited;
        void Start();
        void Exit();
    }

    public abstract class ProcessWrapper : IProcessWrapper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const int ErrorElevationRequired = 740;
        private readonly IJobObject _jobObject;
        private readonly object _sync = new();
        private int _exitedRaised;
        private bool _isExiting;

        public sealed class ExitInfoArgs : EventArgs
        {
            public ExitInfoArgs(int exitCode)
            {
                ExitCode = exitCode;
            }

            public int ExitCode { get; }
        }

        protected ProcessWrapper(IJobObject jobObject)
        {
            _jobObject = jobObject ?? throw new ArgumentNullException(nameof(jobObject));
        }

        public event EventHandler<ExitInfoArgs>? Exited;
        public event EventHandler<string>? OutputDataReceived;
        public event EventHandler<string>? ErrorDataReceived;

        public Process? Process { get; private set; }

        protected bool IsExiting => Volatile.Read(ref _isExiting);

        protected int EndGracefullyWaitTimeMs { get; set; } = 5000;

        public abstract void Start();

        /// <summary>Starts the process (once per wrapper) and puts it into the job.</summary>
        protected void Start(Process process)
        {
            var startInfo = process.StartInfo;
            if (startInfo.Verb == "runas" && !OperatingSystem.IsWindows())
            {
                throw new Win32Exception(ErrorElevationRequired, "An elevated start is not available on this platform.");
            }
            lock (_sync)
            {
                if (Process != null)
                {
                    throw new InvalidOperationException("The process wrapper was already started.");
                }
                process.EnableRaisingEvents = true;
                process.Exited += OnProcessExited;
                if (startInfo.RedirectStandardOutput)
                {
                    process.OutputDataReceived += (_, e) =>
                    {
                        if (e.Data != null) OutputDataReceived?.Invoke(this, e.Data);
                    };
                }
                if (startInfo.RedirectStandardError)
                {
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (e.Data != null) ErrorDataReceived?.Invoke(this, e.Data);
                    };
                }
                process.Start();
                Process = process;
            }
            _jobObject.Assign(process);
            if (startInfo.RedirectStandardOutput) process.BeginOutputReadLine();
            if (startInfo.RedirectStandardError) process.BeginErrorReadLine();
        }

        /// <summary>Ends the process: a graceful end if the derived class offers one, then a kill.</summary>
        public void Exit()
        {
            Process? process;
            lock (_sync)
            {
                process = Process;
                if (process == null || _isExiting)
                {
                    return;
                }
                _isExiting = true;
            }
            if (HasExited(process))
            {
                return;
            }
            bool requested = false;
            try
            {
                requested = EndProcessGracefully(process);
            }
            catch (Exception e)
            {
                _log.Warn($"Graceful end of process {process.Id} failed: {e.Message}");
            }
            if (requested && process.WaitForExit(EndGracefullyWaitTimeMs))
            {
                return;
            }
            try
            {
                _log.Info($"Killing process {process.Id}.");
                process.Kill(entireProcessTree: true);
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                // It ended meanwhile.
            }
        }

        protected virtual bool EndProcessGracefully(Process process) => false;

        private void OnProcessExited(object? sender, EventArgs e)
        {
            var process = (Process)sender!;
            if (Interlocked.Exchange(ref _exitedRaised, 1) != 0)
            {
                return;
            }
            int exitCode;
            try
            {
                // Drains the redirected output before reporting the exit.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch (InvalidOperationException)
            {
                exitCode = -1; // Disposed meanwhile.
            }
            Exited?.Invoke(this, new ExitInfoArgs(exitCode));
        }

        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Process?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

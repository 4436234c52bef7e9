// Stands in for the maker's windowed process wrappers (Google.Play.Games.Service.Util.Processes),
// used to launch games: the first StartOrResume starts the executable with its arguments, later
// calls find it running (Linux has no window to bring to the front); a graceful end sends SIGTERM.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.Util.Processes
{
    public class WindowedProcessWrapper : Google.Hpe.Utils.ProcessWrapper.ProcessWrapper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const int SigTerm = 15;
        private readonly ProcessStartInfo _startInfo;
        private readonly object _startLock = new();

        protected WindowedProcessWrapper(IJobObject jobObject, ProcessStartInfo startInfo) : base(jobObject)
        {
            _startInfo = startInfo;
        }

        public override void Start() => Start(new Process { StartInfo = _startInfo });

        public void StartOrResume()
        {
            lock (_startLock)
            {
                if (Process == null)
                {
                    Start();
                }
                else
                {
                    _log.Info($"{_startInfo.FileName} already runs as process {Process.Id}.");
                }
            }
        }

        protected override bool EndProcessGracefully(Process process) => kill(process.Id, SigTerm) == 0;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }

    public class SimpleExecutableProcessWrapper : WindowedProcessWrapper
    {
        public SimpleExecutableProcessWrapper(IJobObject jobObject, string executablePath, string arguments,
            bool runElevated)
            : base(jobObject, new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath)),
                UseShellExecute = runElevated,
                Verb = runElevated ? "runas" : "",
            })
        {
        }

        public class Factory
        {
            private readonly IJobObject _jobObject;

            public Factory(IJobObject jobObject)
            {
                _jobObject = jobObject ?? throw new ArgumentNullException(nameof(jobObject));
            }

            public virtual SimpleExecutableProcessWrapper Create(string executablePath, string arguments,
                bool runElevated) =>
                new(_jobObject.CreateChildObject(), executablePath, arguments, runElevated);
        }
    }
}

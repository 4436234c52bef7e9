// Stands in for the maker's kernel32 bindings (Google.Hpe.Utils.SystemNative). On Linux a named
// pipe is a Unix domain socket, so the client's process id comes from getsockopt(SO_PEERCRED) on
// the pipe's socket handle; errno is kept for Marshal.GetLastWin32Error.
using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    public interface IKernel32NativeMethods
    {
        bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    }

    public sealed class Kernel32NativeMethods : IKernel32NativeMethods
    {
        private const int SolSocket = 1;
        private const int SoPeerCred = 17;

        public bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId)
        {
            var credentials = new UCred();
            int length = Marshal.SizeOf<UCred>();
            bool ok = getsockopt((int)pipe, SolSocket, SoPeerCred, ref credentials, ref length) == 0;
            clientProcessId = ok ? (uint)credentials.Pid : 0;
            return ok;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UCred
        {
            public int Pid;
            public uint Uid;
            public uint Gid;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int optionName, ref UCred optionValue,
            ref int optionLength);
    }
}

// Stands in for the maker's framework: Monitor-based lock helper (namespace Google.Hpe.Utils.Lock).
using System;
using System.Threading;

namespace Google.Hpe.Utils.Lock
{
    public static class Lock
    {
        /// <summary>Enters the monitor of <paramref name="syncRoot"/> (re-entrant) until the result is disposed.</summary>
        public static IDisposable On(object syncRoot)
        {
            Monitor.Enter(syncRoot);
            return new Releaser(syncRoot);
        }

        private sealed class Releaser(object syncRoot) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }
    }
}

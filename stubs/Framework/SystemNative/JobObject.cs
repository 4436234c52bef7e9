// Stands in for the maker's job objects (Google.Hpe.Utils.SystemNative). Linux has none: a job
// records the processes assigned to it (a child job hands them to its root), and the root kills
// the ones still running when this program exits, so child processes die with the service.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Google.Hpe.Utils.SystemNative
{
    public interface IJobObject
    {
        IJobObject CreateChildObject();

        /// <summary>Puts a started process into this job.</summary>
        void Assign(Process process);
    }

    public sealed class JobObject : IJobObject
    {
        private readonly JobObject? _root;
        private readonly HashSet<int> _processIds = new();

        public JobObject()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
        }

        private JobObject(JobObject root)
        {
            _root = root;
        }

        public IJobObject CreateChildObject() => new JobObject(_root ?? this);

        public void Assign(Process process)
        {
            var root = _root ?? this;
            int id = process.Id;
            lock (root._processIds)
            {
                root._processIds.Add(id);
            }
            process.Exited += (_, _) =>
            {
                lock (root._processIds)
                {
                    root._processIds.Remove(id);
                }
            };
        }

        private void KillAll()
        {
            lock (_processIds)
            {
                foreach (int id in _processIds)
                {
                    try
                    {
                        using var process = Process.GetProcessById(id);
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception)
                    {
                        // Already gone.
                    }
                }
            }
        }
    }
}

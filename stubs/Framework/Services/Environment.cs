// Stands in for the service's environment (folders, product and version of the running service)
// and its crash reporter: everything is computed from the data folder the start program is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Google.Play.Games.Service.BattlestarEnvironment.API
{
    public interface IBattlestarEnvironment
    {
        /// <summary>The drive letter (first character of the root) of the user's app-data folder.</summary>
        string UserAppDataFolderDriveLetter { get; }

        string LocalAppDataDir { get; }

        string DefaultLogDir { get; }

        string ServiceExeDir { get; }

        string VersionCode { get; }

        string ProductName { get; }

        string CrashpadHandlerExePath { get; }
    }

    /// <summary>
    /// Folders under the data folder: LocalAppData/ and Logs/ (created on construction); the
    /// service's own folder, product and version come from the running program.
    /// </summary>
    public sealed class BattlestarEnvironment : IBattlestarEnvironment
    {
        public BattlestarEnvironment(string dataFolder)
        {
            LocalAppDataDir = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(dataFolder), "LocalAppData")).FullName;
            DefaultLogDir = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(dataFolder), "Logs")).FullName;
            UserAppDataFolderDriveLetter = Path.GetPathRoot(LocalAppDataDir)!.Substring(0, 1);
            var program = Assembly.GetEntryAssembly()?.GetName();
            ProductName = program?.Name ?? "service";
            VersionCode = program?.Version?.ToString() ?? "0";
        }

        public string UserAppDataFolderDriveLetter { get; }

        public string LocalAppDataDir { get; }

        public string DefaultLogDir { get; }

        public string ServiceExeDir => AppContext.BaseDirectory;

        public string VersionCode { get; }

        public string ProductName { get; }

        public string CrashpadHandlerExePath => Path.Combine(ServiceExeDir, "crashpad_handler");
    }
}

namespace Google.Play.Games.Service.CrashUploader.Api
{
    using Google.Play.Games.Service.BattlestarEnvironment.API;

    public interface IBssCrashReporter
    {
        string CrashHandlerPipeName { get; }

        IReadOnlyDictionary<string, string> GlobalAnnotations { get; }
    }

    /// <summary>
    /// No crash handler runs here: the pipe name is this process's, and the annotations describe
    /// the running program, for the crash reports a child would attach them to.
    /// </summary>
    public sealed class BssCrashReporter(IBattlestarEnvironment environment) : IBssCrashReporter
    {
        public string CrashHandlerPipeName { get; } = $"crashpad-{Environment.ProcessId}";

        public IReadOnlyDictionary<string, string> GlobalAnnotations { get; } = new Dictionary<string, string>
        {
            ["product"] = environment.ProductName,
            ["version"] = environment.VersionCode,
            ["os"] = Environment.OSVersion.VersionString,
            ["pid"] = Environment.ProcessId.ToString()
        };
    }
}

// Stand-in for the package-manager program (PlayPackageManager.exe) that the service starts for each
// package-manager command. It takes the service's arguments, connects to --pipeName, does the IPC
// handshake, waits --ppmCommandReceiveTimeoutMs for one PpmCommandRequest, confirms it with a
// PpmCommandReceipt, runs the command for real (see Commands.cs) while reporting its states, and
// exits 0 on success. A failure is reported as a PpmCommandError and ends with exit code 1; a
// graceful-shutdown request stops the command and ends with exit code 2.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe
{
    internal static class Program
    {
        private const int ExitFailure = 1;
        private const int ExitShutDown = 2;
        private static readonly Logger _log = Logger.ForEnclosingType();

        private static async Task<int> Main(string[] args)
        {
            try
            {
                return await RunAsync(args);
            }
            catch (Exception e)
            {
                _log.Error($"Package manager failed: {e}");
                return ExitFailure;
            }
        }

        private static async Task<int> RunAsync(string[] args)
        {
            var options = ParseArguments(args);
            if (options.TryGetValue("logPath", out var logPath) && logPath.Length > 0)
            {
                Logger.SetLogFile(logPath);
            }
            string pipeName = options["pipeName"];
            int receiveTimeoutMs = options.TryGetValue("ppmCommandReceiveTimeoutMs", out var timeout)
                ? int.Parse(timeout) : 7500;

            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(10000);
            // The pipe is never closed here: it closes when the process ends, so the service sees
            // the exit code before the lost pipe.
            var dispatcher = new IpcDispatcherService<PackageManagerDatagram>().GetIpcDispatcher(pipe, pipe);
            var shutdown = new CancellationTokenSource();
            var lost = new CancellationTokenSource();
            dispatcher.Invalidated += (_, _) =>
            {
                lost.Cancel();
                shutdown.Cancel();
            };
            var received = new TaskCompletionSource<PpmCommandRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            var handlers = new IpcRequestHandlerManager<PackageManagerDatagram>(dispatcher);
            handlers.RegisterRequestHandler(IpcMethods.PpmCommandMethod,
                (PpmCommandRequest request, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                {
                    responder.Respond(new EmptyResponse());
                    received.TrySetResult(request);
                });
            handlers.RegisterRequestHandler(IpcMethods.PpmGracefulShutdownMethod,
                (PpmGracefulShutdownRequest _, Responder<EmptyResponse, PackageManagerDatagram> responder) =>
                {
                    _log.Info("Graceful shutdown requested.");
                    responder.Respond(new EmptyResponse());
                    shutdown.Cancel();
                });

            var reporter = new Reporter(dispatcher, lost.Token);
            using (var handshakeTimeout = new CancellationTokenSource(10000))
            {
                await dispatcher.StartHandshakeAsync(handshakeTimeout.Token);
            }
            _log.Info("Handshake complete; waiting for the command.");
            PpmCommandRequest command;
            try
            {
                command = await received.Task.WaitAsync(TimeSpan.FromMilliseconds(receiveTimeoutMs), shutdown.Token);
            }
            catch (TimeoutException)
            {
                _log.Error($"No command within {receiveTimeoutMs} ms.");
                await reporter.SendAsync(IpcMethods.PpmCommandErrorMethod,
                    new PpmCommandError { CommandTimeout = Detail($"no command within {receiveTimeoutMs} ms") });
                return ExitFailure;
            }
            catch (OperationCanceledException)
            {
                return ExitShutDown;
            }
            await reporter.SendAsync(IpcMethods.PpmCommandReceiptMethod, new PpmCommandReceipt());
            _log.Info($"Running {command}");
            try
            {
                await new Commands(reporter, shutdown.Token).RunAsync(command);
                _log.Info("Command succeeded.");
                return 0;
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
            {
                _log.Info("Command stopped by shutdown.");
                return ExitShutDown;
            }
            catch (Exception e)
            {
                _log.Error($"Command failed: {e}");
                await reporter.SendAsync(IpcMethods.PpmCommandErrorMethod, ToCommandError(e));
                return ExitFailure;
            }
        }

        /// <summary>Reads "--name value" pairs; a flag without a value gets "".</summary>
        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[args[i][2..]] = hasValue ? args[++i] : "";
            }
            return options;
        }

        private static PpmCommandError ToCommandError(Exception e) => e switch
        {
            PpmCommandException p => p.Error,
            HttpRequestException { StatusCode: { } status } =>
                new PpmCommandError { HttpError = new() { ErrorCode = (int)status, Message = e.Message } },
            HttpRequestException or TimeoutException =>
                new PpmCommandError { DownloadFileTimeout = Detail(e.Message) },
            IOException io when IsDiskFull(io) => new PpmCommandError { InsufficientDiskSpace = Detail(e.Message) },
            IOException or UnauthorizedAccessException => new PpmCommandError { FileSystemError = Detail(e.Message) },
            InvalidDataException or System.Text.Json.JsonException =>
                new PpmCommandError { ManifestError = Detail(e.Message) },
            _ => new PpmCommandError { Unknown = Detail(e.Message) },
        };

        // ENOSPC on Linux, ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL on Windows.
        private static bool IsDiskFull(IOException e) => (e.HResult & 0xFFFF) is 28 or 0x70 or 0x27;

        internal static PpmCommandError.Types.ErrorDetail Detail(string message) => new() { Message = message };
    }

    /// <summary>A failure with its PpmCommandError already chosen.</summary>
    internal sealed class PpmCommandException(PpmCommandError error) : Exception(error.ToString())
    {
        public PpmCommandError Error { get; } = error;
    }

    /// <summary>Sends requests to the service and waits for each answer.</summary>
    internal sealed class Reporter(IIpcDispatcher<PackageManagerDatagram> dispatcher, CancellationToken lost)
    {
        public async Task SendAsync<T>(IpcMethod<T, EmptyResponse> method, T message)
            where T : Google.Protobuf.IMessage<T>, new()
        {
            var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.Request(method, message, _ => answered.TrySetResult());
            await answered.Task.WaitAsync(TimeSpan.FromSeconds(10), lost);
        }
    }
}

/*
 * Runs the game-library component as a console host. The constructor wires the real modules
 * together, and StartAsync activates them in a fixed order, starts the device-state save loop,
 * restores each known account's library and starts the print loops. HandleAsync turns each request
 * line into a call on the current account's library or on one of its games; short requests are
 * awaited, and the others are kept in a background list. The email-to-library-id map in
 * libraries.json is the only file this class writes itself, and it links accounts to libraries
 * across runs. StopAsync drains the background requests and shuts everything down in the reverse
 * of the activation order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.GoogleDesktopServices.GameSession;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.PcGameLibrary.Impl;
using Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Google.Play.Games.Service.PcGameLibrary.Impl.Session;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;
using Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState.Storage;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Recorder.API.MetricsAttribution;
using Google.Play.Games.Service.Util.Processes;
using Google.Play.Games.ShellUtils;

namespace Google.Play.Games.Service.PcGameLibrary.Host;

/// <summary>
/// The composition root: creates the component's real classes as the service does, activates
/// them, restores the libraries, and takes the app's requests one line at a time.
/// </summary>
public sealed class PcGameLibraryApp : Module<Visible>
{
    /// <summary>
    /// Holds the email-to-library-id map as a JSON object. It is read at construction and rewritten
    /// whole each time a library is created.
    /// </summary>
    public const string LibrariesFileName = "libraries.json";

    private readonly string _dataFolder;
    private readonly TextWriter _out;
    private readonly AccountsModule _accounts;
    private readonly DriveInfoModule _drives = new();
    private readonly PcGameLibraryStateModule _stateModule;
    private readonly SystemPcGameModule _systemModule;
    private readonly PcGameLibraryModule _libraryModule;
    private readonly PcGameSessionModule _sessionModule;
    private readonly PcGameLibraryStorage _storage;
    /// <summary>
    /// Cancelled only in StopAsync, after every module has shut down, to end the device-state save
    /// loop started in StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _saving = new();
    /// <summary>
    /// Email to library id, as kept in libraries.json. Entries are never removed here, even on
    /// signout; at start, only entries whose email is a known account are restored.
    /// </summary>
    private readonly Dictionary<string, string> _libraryIds;
    /// <summary>
    /// Live library scopes by email; only emails whose library was created or restored during this
    /// run appear here.
    /// </summary>
    private readonly Dictionary<string, Scoped<IPcGameLibraryController>> _libraries = new();
    /// <summary>
    /// Requests started without being awaited; StopAsync waits for all of them.
    /// </summary>
    private readonly List<Task> _background = new();
    private Task _savingDeviceState = Task.CompletedTask;
    /// <summary>
    /// The account that library and game requests go to; it stays null until a library is restored
    /// or created.
    /// </summary>
    private string? _currentEmail;

    private PcGameLibraryApp(string dataFolder, TextWriter output)
    {
        _dataFolder = dataFolder;
        _out = output;
        IClock clock = SystemClock.Instance;
        var environment = new BattlestarEnvironment.API.BattlestarEnvironment(dataFolder);
        var phenotype = new PhenotypeModule(dataFolder);
        var recorder = new RecorderModule(dataFolder);
        var attribution = new MetricsAttributionModule(dataFolder);
        var gateway = new GatewayClientModule(Path.Combine(dataFolder, "catalog.json"), dataFolder);
        var dialogs = new ConsoleLibraryDialogService(output);
        var jobObject = new JobObject();
        _accounts = new AccountsModule(dataFolder);

        var iconManager = new PmiGameIconManager(environment, new FileSystem(), new HttpDownloader(),
            new ShortcutUtil());
        var ppmProcessControllerFactory = new PpmProcessController.Factory(
            new PpmProcessWrapper.Factory(new IpcDispatcherService<PackageManagerDatagram>(), environment,
                jobObject, new BssCrashReporter(environment), new Kernel32NativeMethods()),
            new PpmRecordDetailsProvider(), recorder, phenotype);
        var downloadStepFactory = new PmiDownloadStep.Factory(clock, new DownloadSpeedCalculator.Factory(clock));
        var installFilesStepFactory = new PmiInstallFilesStep.Factory(clock, iconManager);
        var cleanupStepFactory = new PmiCleanupStep.Factory();
        // The session module is passed as a resolvable rather than directly; it is registered
        // under its interface at the end of this constructor.
        var pmiControllerFactory = new PmiGameControllerScope.Factory(
            Modules.Resolvable<IPcGameSessionModule>(), ppmProcessControllerFactory, clock, recorder, dialogs,
            phenotype, downloadStepFactory, installFilesStepFactory, cleanupStepFactory,
            new PmiAdaptiveUpdateOperation.Factory(downloadStepFactory, installFilesStepFactory,
                cleanupStepFactory, clock),
            new PmiUpdateOperation.Factory(downloadStepFactory, installFilesStepFactory, cleanupStepFactory,
                clock));
        // The same storage object is given to the system module and, in StartAsync, runs the save
        // loop over the system module's state.
        _storage = new PcGameLibraryStorage(dataFolder);
        _systemModule = new SystemPcGameModule(pmiControllerFactory, ppmProcessControllerFactory, environment,
            _drives, new StatePersister(dataFolder), _storage);
        var proxyFactory = new PcGameProxyScope.Factory(_systemModule, gateway, dialogs, iconManager, recorder,
            new PcGameGameWaypointPublisher(gateway, clock));
        _stateModule = new PcGameLibraryStateModule(dataFolder, phenotype);
        _libraryModule = new PcGameLibraryModule(_stateModule,
            new PcGameLibraryScope.Factory(proxyFactory, gateway, clock, phenotype), iconManager);

        var processWrapperFactory = new SimpleExecutableProcessWrapper.Factory(jobObject);
        var tokenResolverFactory = new SessionTokenResolver.Factory(new GdsGameSessionController(), recorder);
        _sessionModule = new PcGameSessionModule(recorder, attribution, tokenResolverFactory,
            new PcGameSessionScope.Factory(recorder, attribution, tokenResolverFactory, _accounts,
                processWrapperFactory),
            phenotype, processWrapperFactory);
        Modules.Register<IPcGameSessionModule>(_sessionModule);
        // A missing file means that no account has a library yet.
        _libraryIds = File.Exists(LibrariesFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LibrariesFile))!
            : new();
    }

    private string LibrariesFile => Path.Combine(_dataFolder, LibrariesFileName);

    /// <summary>
    /// Activates the modules by stage, restores the libraries of the accounts that had one and
    /// cleans up the rest.
    /// </summary>
    public static async Task<PcGameLibraryApp> StartAsync(string dataFolder, TextWriter output)
    {
        Directory.CreateDirectory(dataFolder);
        // Synchronized because the print loops, the background requests and the request handler
        // all write to this output concurrently.
        var app = new PcGameLibraryApp(dataFolder, TextWriter.Synchronized(output));
        // The order is library state, device games, libraries, sessions, then this host; StopAsync
        // shuts down in the reverse order.
        await app._stateModule.ActivateAsync();
        await app._systemModule.ActivateAsync();
        await app._libraryModule.ActivateAsync();
        await app._sessionModule.ActivateAsync();
        await app.ActivateAsync();
        // Started after activation and kept in a field, so that StopAsync can cancel it through
        // _saving and then await it.
        app._savingDeviceState = app._storage.SaveAllChangesAsync(app._systemModule.State, app._saving.Token);
        // Libraries are restored last, once every module is active.
        await app.RestoreAsync();
        return app;
    }

    private async Task RestoreAsync()
    {
        await WhenActive(_libraryModule.Controller).BlockingCall(controller =>
        {
            // Only stored emails that are still known accounts are restored. Example: if
            // libraries.json holds a and b but only a is signed in, only a's library is recreated,
            // and b's entry stays in the map.
            foreach (var (email, id) in _libraryIds.Where(entry => _accounts.Emails.Contains(entry.Key)))
            {
                var library = controller.RecreatePcGameLibraryScope(id, _accounts.GetAccountScope(email));
                // An invalidated scope means the library could not be recreated; this is reported,
                // and the account is left without a library.
                if (library.IsInvalidated)
                {
                    _out.WriteLine($"library {id} not restored for {email}");
                    continue;
                }
                _libraries[email] = library;
                // The first restored account, in the map's enumeration order, becomes current;
                // later ones do not replace it.
                _currentEmail ??= email;
                _out.WriteLine($"library {id} restored for {email}");
            }
            // Called after the loop, so every recreation attempt above comes first.
            controller.CleanUpUnlinkedPcGameLibraries();
        });
        // Not awaited: the print loops run until module shutdown.
        _ = PrintChangesAsync();
    }

    /// <summary>
    /// Prints each game's line whenever it changes, and each session's.
    /// </summary>
    private async Task PrintChangesAsync()
    {
        // The last printed line per key, shared by both streams. Keys do not clash, because game
        // lines start with "pkg:" and session lines with "pkg session:".
        var printed = new Dictionary<string, string>();
        var libraries = await WhenActive(_libraryModule.Controller)
            .BlockingReturn(controller => controller.PcGameLibraryModuleState);
        // Each change of the library state becomes one text, with every game of every library on
        // its own line.
        _ = PrintEachAsync(libraries.AllChangesOfAsync(state => string.Join("\n", state.PcGameLibraries.Values
            .SelectMany(library => library.PcGames.Values).Select(Describe)), ModuleShutdownToken));
        _ = PrintEachAsync(((IPcGameSessionModule)_sessionModule).PcGameSessionModuleState.AllChangesOfAsync(
            state => string.Join("\n", state.PcGameSessions.Values.Select(Describe)), ModuleShutdownToken));

        // Prints only what changed. A line equal to the last one printed for its key is skipped,
        // and keys missing from a snapshot print as gone. Example: a snapshot with "a: installed"
        // and "b: none" prints both lines; a next snapshot with only "a: installed" prints just
        // "b: gone".
        async Task PrintEachAsync(IAsyncEnumerable<string> lines)
        {
            var shown = new HashSet<string>();
            try
            {
                await foreach (var text in lines)
                {
                    var keys = new HashSet<string>();
                    foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The key is the text before the first colon, which each Describe places
                        // right after the package name or "name session".
                        var key = line.Split(':')[0];
                        keys.Add(key);
                        // Locked because both streams update this dictionary at the same time.
                        lock (printed)
                        {
                            if (printed.GetValueOrDefault(key) == line)
                            {
                                continue;
                            }
                            printed[key] = line;
                        }
                        _out.WriteLine(line);
                    }
                    // Keys from this stream's previous snapshot that are missing now. Each is
                    // removed from printed, so it prints again if it comes back.
                    foreach (var key in shown.Except(keys))
                    {
                        lock (printed)
                        {
                            printed.Remove(key);
                        }
                        _out.WriteLine($"{key}: gone");
                    }
                    shown = keys;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Handles one request line; returns false for quit.
    /// </summary>
    public async Task<bool> HandleAsync(string line)
    {
        // A request is the verb, then an email or package name in arg; arg is empty when the
        // second word is missing.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // A blank line is ignored and keeps the loop going.
            return true;
        }
        string arg = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words[0])
            {
                case "quit":
                    return false;
                case "library":
                    await CreateLibraryAsync(arg);
                    break;
                case "signout":
                    // The current email is not changed. CurrentLibrary then returns an invalidated
                    // scope for it, because its entry here is gone.
                    _libraries.Remove(arg);
                    _out.WriteLine(_accounts.RemoveAccount(arg) ? $"signed out {arg}" : $"no account {arg}");
                    break;
                case "state":
                    await PrintStateAsync();
                    break;
                case "install":
                    await WithLibraryAsync(library =>
                    {
                        // The returned game scope is discarded, and install progress appears
                        // through the print loops. The game goes to the volume that holds the data
                        // folder, identified by that volume's serial.
                        library.InstallGame(new InstallGameRequest
                        {
                            PackageName = arg, PackageType = InstallGameRequest.Types.PackageType.Pmi,
                            VolumeId = new Google.Hpe.Shared.V1.VolumeId
                            {
                                VolumeId_ = _drives.GetSerialForPath(_dataFolder),
                            },
                        });
                        return Task.FromResult("install requested");
                    });
                    break;
                case "pause":
                    await WithLibraryAsync(async library =>
                    {
                        await library.PauseInstallAsync(arg);
                        return "pause done";
                    });
                    break;
                case "resume":
                    // Resume is not awaited, so further lines are handled while it runs; StopAsync
                    // waits for it.
                    InBackground(WithLibraryAsync(async library =>
                    {
                        await library.ResumeInstallAsync(arg);
                        return "resume done";
                    }));
                    break;
                case "cancel":
                    await WithLibraryAsync(async library =>
                    {
                        await library.CancelInstallAsync(new CancelInstallRequest { PackageName = arg });
                        return "cancel done";
                    });
                    break;
                case "launch":
                    // With no current account, the empty email is looked up. The account
                    // controller is awaited here, before the launch goes to the background.
                    var account = await WhenActive(_accounts.GetAccountScope(_currentEmail ?? ""))
                        .BlockingReturn(controller => controller);
                    InBackground(WithGameAsync(arg, async game => $"launch: " + await game.LaunchGameAsync(
                        new LaunchGameRequest
                        {
                            PackageName = arg, LaunchSource = LaunchGameRequest.Types.LaunchSource.Library,
                        },
                        account)));
                    break;
                case "stop":
                    InBackground(WithGameAsync(arg, async game => $"stop: {await game.StopGameAsync()}"));
                    break;
                case "update":
                    InBackground(WithGameAsync(arg, async game => $"update: {await game.UpdateGameAsync(null, null)}"));
                    break;
                case "uninstall":
                    InBackground(WithGameAsync(arg, async game => $"uninstall: {await game.UninstallGameAsync()}"));
                    break;
                case "legacy":
                    // For "legacy PACKAGE EXE ARGS...", words[2] is the executable and the
                    // remaining words are joined back with single spaces as its arguments. With
                    // fewer than three words, words[2] throws and the catch below reports the
                    // request as failed.
                    var result = await _sessionModule.LaunchLegacyGameAsync(
                        new IPcGameSessionModule.GameLauncherDetails(words[2], string.Join(' ', words.Skip(3))),
                        false, new LaunchGameRequest { PackageName = arg },
                        _accounts.GetAccountScope(_currentEmail ?? ""));
                    _out.WriteLine($"{arg}: legacy launch: {result}");
                    break;
                default:
                    _out.WriteLine($"unknown request: {line}");
                    break;
            }
        }
        catch (Exception e)
        {
            // An exception from any request is printed, and true is still returned, so the loop
            // continues.
            _out.WriteLine($"{words[0]} {arg}: failed: {e.GetType().Name}: {e.Message}");
        }
        return true;

        Task WithLibraryAsync(Func<IPcGameLibraryController, Task<string>> request) =>
            RequestAsync(CurrentLibrary(), request, arg);

        // Works in two steps: first it gets the game's scope from the current library without
        // printing a result, then it runs the request on that scope and prints under the package
        // name. If the first step is refused or fails, that is printed, game stays null and no
        // request is made.
        async Task WithGameAsync(string packageName, Func<IPcGameController, Task<string>> request)
        {
            Scoped<IPcGameController>? game = null;
            await RequestAsync(CurrentLibrary(), library =>
            {
                game = library.GetPcGameControllerScope(packageName);
                return Task.FromResult("");
            }, packageName, print: false);
            if (game != null)
            {
                await RequestAsync(game, request, packageName);
            }
        }
    }

    /// <summary>
    /// When there is no current account, or that account has no library in this run, callers get an
    /// invalidated scope instead of an exception.
    /// </summary>
    private Scoped<IPcGameLibraryController> CurrentLibrary() =>
        _currentEmail != null && _libraries.TryGetValue(_currentEmail, out var library)
            ? library
            : Scoped<IPcGameLibraryController>.Invalidated;

    /// <summary>
    /// Waits until the target scope is active, runs request on its value and prints "name: result"
    /// unless print is false. Failures are printed either way.
    /// </summary>
    private async Task RequestAsync<T>(Scoped<T> target, Func<T, Task<string>> request, string name,
        bool print = true)
    {
        try
        {
            string result = await WhenActive(target).AsyncReturn((value, _) => request(value));
            if (print)
            {
                _out.WriteLine($"{name}: {result}");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported as a refusal, naming the scope's invalidation reason when
            // there is one.
            _out.WriteLine($"{name}: refused ({target.FindInvalidationReason()?.ToString() ?? "not available"})");
        }
        catch (Exception e)
        {
            // Errors are printed and never rethrown, so tasks built on this method complete
            // normally.
            _out.WriteLine($"{name}: failed: {e.GetType().Name}: {e.Message}");
        }
    }

    private void InBackground(Task task)
    {
        // Locked to match the copy taken in StopAsync.
        lock (_background)
        {
            _background.Add(task);
        }
    }

    private async Task CreateLibraryAsync(string email)
    {
        // Adds the account if it is new.
        var accountScope = _accounts.GetOrAddAccount(email);
        var result = await WhenActive(_libraryModule.Controller)
            .BlockingReturn(controller => controller.CreateNewPcGameLibrary(accountScope));
        // No id means the module refused. An email that already has a library in this run still
        // becomes current; for example, if b is current and a has a library, a refused "library a"
        // switches requests back to a.
        if (result.LibraryId is null)
        {
            _out.WriteLine($"library refused for {email}");
            if (!_libraries.ContainsKey(email))
            {
                return;
            }
        }
        else
        {
            _libraries[email] = result.Controller;
            _libraryIds[email] = result.LibraryId.AsExplicitString();
            // The whole map is rewritten, so that RestoreAsync can recreate this library after a
            // restart.
            File.WriteAllText(LibrariesFile, JsonSerializer.Serialize(_libraryIds));
            _out.WriteLine($"library {result.LibraryId} created for {email}");
        }
        _currentEmail = email;
    }

    private async Task PrintStateAsync()
    {
        // Reads one snapshot instead of following changes.
        var libraries = await WhenActive(_libraryModule.Controller)
            .BlockingReturn(controller => controller.PcGameLibraryModuleState.GetCurrentState());
        foreach (var library in libraries.PcGameLibraries.Values)
        {
            // Looks up the account from the library id; the email prints as empty when no stored
            // entry maps to that id.
            var email = _libraryIds.FirstOrDefault(entry => entry.Value == library.LibraryId).Key;
            _out.WriteLine($"library {library.LibraryId} ({email}): {library.LibraryStatus}");
            foreach (var game in library.PcGames.Values)
            {
                _out.WriteLine("  " + Describe(game));
            }
        }
        var sessions = ((IPcGameSessionModule)_sessionModule).PcGameSessionModuleState.GetCurrentState();
        foreach (var session in sessions.PcGameSessions.Values)
        {
            _out.WriteLine(Describe(session));
        }
        // Device-level game states come from the system module, with the library root and, for an
        // installed game, the launcher path.
        foreach (var game in _systemModule.State.GetCurrentState().PcGameStates.Values)
        {
            _out.WriteLine($"device {Describe(game)} root {game.LibraryRoot}"
                + (game.Installed != null ? $" launcher {game.Installed.LauncherPath}" : ""));
        }
    }

    /// <summary>
    /// The print loops key this line on "package session".
    /// </summary>
    private static string Describe(PcGameSessionState session) =>
        $"{session.PackageName} session: {session.StateCase}";

    private static string Describe(PcGameState game)
    {
        // The operation oneof picks the phase; last-launched appears only when the timestamp is
        // positive.
        string phase = game.PcOperationSessionCase switch
        {
            PcGameState.PcOperationSessionOneofCase.InstallSession => Describe(game.InstallSession),
            PcGameState.PcOperationSessionOneofCase.UninstallSession => $"uninstall {game.UninstallSession.Status}",
            PcGameState.PcOperationSessionOneofCase.Installed => "installed"
                + (game.Installed.LastLaunchedTimestampMs > 0 ? $" last-launched {game.Installed.LastLaunchedTimestampMs}" : ""),
            _ => "none",
        };
        // An update session runs beside the main phase and is appended to it.
        if (game.UpdateSession != null)
        {
            phase += $", update {game.UpdateSession.DownloadType} {Describe(game.UpdateSession.UpdateInstallSession)}";
        }
        // Starts with the package name and a colon, the prefix the print loops use as the key.
        return $"{game.PackageName}: {phase}, version {game.VersionName} ({game.VersionCode})";
    }

    private static string Describe(PcGameInstallSession? session)
    {
        if (session == null)
        {
            return "none";
        }
        // Byte progress exists only while downloading, pausing or paused; the other statuses carry
        // none.
        DownloadProgress? progress = session.StatusCase switch
        {
            PcGameInstallSession.StatusOneofCase.Downloading => session.Downloading.DownloadProgress,
            PcGameInstallSession.StatusOneofCase.Pausing => session.Pausing.DownloadProgress,
            PcGameInstallSession.StatusOneofCase.Paused => session.Paused.DownloadProgress,
            _ => null,
        };
        string text = session.StatusCase.ToString();
        if (session.StatusCase == PcGameInstallSession.StatusOneofCase.Downloading)
        {
            text += $" {session.Downloading.ProgressPercentage}%";
        }
        if (session.StatusCase == PcGameInstallSession.StatusOneofCase.Finished)
        {
            text += $" {session.Finished.Status}";
        }
        if (progress != null)
        {
            // Example: Downloading at 40% with 400 of 1000 bytes, 50 B/s and a 12 s estimate reads
            // "Downloading 40% 400/1000 bytes 50 B/s eta 12s". A missing speed reads as 0 B/s.
            text += $" {progress.BytesDownloaded}/{progress.BytesTotal} bytes"
                + $" {progress.SpeedMetrics?.LatestRecordedBytesPerSecond ?? 0} B/s eta {progress.EtaSeconds}s";
        }
        return text;
    }

    /// <summary>
    /// Waits for the background requests, then shuts the modules down so that they save.
    /// </summary>
    public async Task StopAsync()
    {
        // Copied under the lock; requests added after this point are not awaited.
        Task[] background;
        lock (_background)
        {
            background = _background.ToArray();
        }
        await Task.WhenAll(background);
        // This host shuts down first, then the modules in the reverse of their activation order.
        await ShutdownAsync();
        await _sessionModule.ShutdownAsync();
        await _libraryModule.ShutdownAsync();
        await _systemModule.ShutdownAsync();
        await _stateModule.ShutdownAsync();
        // Cancelled only after the modules are down, so the device-state save loop keeps running
        // while they shut down.
        _saving.Cancel();
        await _savingDeviceState;
    }
}

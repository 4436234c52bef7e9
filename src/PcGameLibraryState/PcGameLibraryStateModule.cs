using System;
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

namespace Google.Play.Games.Service.PcGameLibrary.PcGameLibraryState;

/// <summary>
/// Owns the persisted state of all game libraries.
/// </summary>
public interface IPcGameLibraryStateModule
{
    /// <summary>
    /// The library state, loaded from disk at activation; every committed change is saved.
    /// </summary>
    Scoped<MutableProtoObservable<PcGameLibraryModuleState>> GetMutableState();

    /// <summary>
    /// The PMI flag as read at activation; valid once GetMutableState() is active.
    /// </summary>
    bool IsPmiEnabled { get; }
}

public sealed class PcGameLibraryStateModule : Module<Runnable>, IPcGameLibraryStateModule
{
    public const string StateFileName = "pc_game_library_state.json";
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly string _stateFile;
    private readonly Scoped<MutableProtoObservable<PcGameLibraryModuleState>> _mutableState;

    public PcGameLibraryStateModule(string dataFolder, IPhenotypeModule phenotypeModule)
    {
        _stateFile = Path.Combine(dataFolder, StateFileName);
        _mutableState = WhenActive(phenotypeModule.FlagsController).BlockingProvide(flagsController =>
        {
            IsPmiEnabled = flagsController.Flags.PmiClientFeature?.EnablePmiLibrary ?? false;
            var state = new MutableProtoObservable<PcGameLibraryModuleState>(
                ProtoJsonFile.Load<PcGameLibraryModuleState>(_stateFile));
            _ = SaveAllChangesAsync(state);
            return state;
        });
    }

    public bool IsPmiEnabled { get; private set; }

    public Scoped<MutableProtoObservable<PcGameLibraryModuleState>> GetMutableState() => _mutableState;

    private async Task SaveAllChangesAsync(MutableProtoObservable<PcGameLibraryModuleState> state)
    {
        try
        {
            await foreach (var changed in state.AllChangesAsync(ModuleShutdownToken))
            {
                ProtoJsonFile.Save(_stateFile, changed);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown: the last change may not have been taken yet.
            ProtoJsonFile.Save(_stateFile, state.GetCurrentState());
        }
        catch (Exception e)
        {
            _log.Error($"saving the library state failed: {e:full}");
        }
    }
}

/// <summary>
/// Reads and writes one message as protobuf JSON; a missing file reads as an empty message.
/// </summary>
internal static class ProtoJsonFile
{
    private static readonly JsonFormatter Formatter = new(JsonFormatter.Settings.Default.WithIndentation());

    public static T Load<T>(string path) where T : IMessage<T>, new() =>
        File.Exists(path) ? JsonParser.Default.Parse<T>(File.ReadAllText(path)) : new T();

    public static void Save(string path, IMessage message)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written beside the file and then moved over it, so a crash never leaves half a file.
        string temp = path + ".tmp";
        File.WriteAllText(temp, Formatter.Format(message));
        File.Move(temp, path, overwrite: true);
    }
}

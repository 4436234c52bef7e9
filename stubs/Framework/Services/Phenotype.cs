// Stands in for the flags (phenotype) service: the features message is read from flags.json in
// the data folder (protobuf JSON); without that file the shipped default applies.
using System.IO;
using Google.Hpe.Scoping;
using Google.Protobuf;
using Features = Google.Hpe.Shared.V1.ExperimentFlagSnapshot.Types.Features;

namespace Google.Play.Games.Service.Phenotype
{
    public interface IPhenotypeFlagsController
    {
        Features Flags { get; }
    }

    public interface IPhenotypeModule
    {
        Scoped<IPhenotypeFlagsController> FlagsController { get; }
    }

    /// <summary>
    /// Reads the flags once, at construction. Every feature group is always present (callers read
    /// them without null checks); a group the file leaves out has all its flags off.
    /// </summary>
    public sealed class PhenotypeModule : IPhenotypeModule, IPhenotypeFlagsController
    {
        public const string FileName = "flags.json";
        private readonly ScopedEntitySource<IPhenotypeFlagsController> _flagsController = new("PhenotypeFlags");

        public PhenotypeModule(string dataFolder)
        {
            string file = Path.Combine(dataFolder, FileName);
            Flags = File.Exists(file) ? JsonParser.Default.Parse<Features>(File.ReadAllText(file)) : ShippedDefault();
            Flags.PmiClientFeature ??= new();
            Flags.AppLibraryFeature ??= new();
            Flags.DynastyGameSessionFeature ??= new();
            _flagsController.Provide(this);
        }

        public Features Flags { get; }

        public Scoped<IPhenotypeFlagsController> FlagsController => _flagsController;

        /// <summary>The PMI library on; delta updates, eviction and the other optional features off.</summary>
        public static Features ShippedDefault() => new()
        {
            PmiClientFeature = new() { EnablePmiLibrary = true }
        };
    }
}

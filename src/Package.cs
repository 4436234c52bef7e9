/*
 * Immutable value record for a package: its name, game type, version name and version code.
 */
namespace Google.Play.Games.Service.PcGameLibrary.Impl;

using Google.Play.Games.Service.PcGameLibrary.Api;

public readonly record struct Package(string PackageName, PcGameState.Types.PcGameType PcGameType,
    string VersionName, long VersionCode);

/*
 * Checks how PpmRecordDetailsProvider turns package-manager commands, their outcomes and their
 * errors into metric RecordDetails. Command builds one request per kind, all for package game,
 * with version 1.2 on every kind but cleanup. The tests compare whole RecordDetails for
 * acknowledgements and attempts, then the metric value, the download mode and the error reason for
 * successes and failures.
 */
using System;
using Google.Play.Games.Metrics;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;
using Xunit;
using IpcMode = Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types.PpmDownloadMode;
using Reason = Google.Play.Games.Metrics.PpmErrorDetails.Types.PpmErrorReason;

namespace Google.Play.Games.Service.PcGameLibrary.Tests.Rules;

public sealed class PpmRecordDetailsProviderTests
{
    private readonly PpmRecordDetailsProvider _provider = new();

    /// <summary>
    /// Any kind other than the first three yields a cleanup command, which carries no version.
    /// </summary>
    private static PpmCommandRequest Command(string kind) => kind switch
    {
        "download" => new() { PpmDownloadCommand = new() { PackageName = "game", Version = "1.2" } },
        "install" => new() { PpmInstallFilesCommand = new() { PackageName = "game", Version = "1.2" } },
        "finalize" => new() { PpmFinalizeInstallationCommand = new() { PackageName = "game", Version = "1.2" } },
        _ => new() { PpmCleanupCommand = new() { PackageName = "game" } },
    };

    [Theory]
    [InlineData("download", PpmCommandType.Download, "1.2")]
    [InlineData("install", PpmCommandType.Install, "1.2")]
    [InlineData("finalize", PpmCommandType.Finalize, "")]
    [InlineData("cleanup", PpmCommandType.Cleanup, "")]
    public void Commands_AreRecordedWithTheirTypePackageAndVersion(string kind, PpmCommandType type, string version)
    {
        var request = Command(kind);
        var expected = new RecordDetails
        {
            PackageDetails = new PackageDetails { PackageName = "game", VersionString = version },
            PpmCommandDetails = new PpmCommandDetails { CommandType = type },
        };

        Assert.Equal(expected, _provider.GetCommandAckDetails(request));
        // Mutating expected after the first assert lets one object describe both records: an
        // attempt is the acknowledgement plus IsElevated, so this order of steps matters.
        expected.PpmCommandDetails.IsElevated = true;
        Assert.Equal(expected, _provider.GetCommandAttemptDetails(request, isElevated: true));
    }

    [Theory]
    [InlineData("download", IpcMode.BaseGameAndBaseApks, PpmDownloadMode.BaseGameAndBaseApks)]
    [InlineData("download", IpcMode.BaseAssetpackOnly, PpmDownloadMode.BaseAssetpacksOnly)]
    [InlineData("download", IpcMode.AdditionalAssetpackOnly, PpmDownloadMode.AdditionalAssetpacksOnly)]
    [InlineData("download", IpcMode.Unspecified, PpmDownloadMode.Unspecified)]
    [InlineData("install", IpcMode.BaseGameAndBaseApks, null)]
    public void Success_RecordsTheDurationAndADownloadsMode(string kind, IpcMode mode, PpmDownloadMode? expected)
    {
        var details = _provider.GetCommandSucceededDetails(1234, Command(kind), mode);

        Assert.Equal(1234, details.MetricValue);
        Assert.Equal(expected, details.PpmCommandDetails.Download?.DownloadMode);
    }

    /// <summary>Every error kind of the package manager has its own reason, with the same name.</summary>
    [Fact]
    public void Failures_RecordTheReasonOfEachErrorKindAndItsDetail()
    {
        // Walks every member of the error oneof, so an error kind with no Reason of the same name
        // makes Enum.Parse throw and the test fail.
        foreach (var field in PpmCommandError.Descriptor.Oneofs[0].Fields)
        {
            var error = new PpmCommandError();
            // A default instance of the member's own message type is enough to select that case.
            field.Accessor.SetValue(error, Activator.CreateInstance(field.MessageType.ClrType));
            // The one spelling difference between an error case and its reason is bridged here
            // before parsing.
            string name = error.ErrorCase.ToString().Replace("MismatchDownload", "MismatchedDownload");

            var details = _provider.GetCommandFailedDetails(77, Command("install"), error);

            Assert.Equal(Enum.Parse<Reason>(name), details.PpmErrorDetails.ErrorReason);
            // The duration, command type and version are carried through whatever the error kind.
            Assert.Equal((77, PpmCommandType.Install, "1.2"),
                (details.MetricValue, details.PpmErrorDetails.CommandType, details.PackageDetails.VersionString));
        }

        var http = _provider.GetCommandFailedDetails(1, Command("download"),
            new PpmCommandError { HttpError = new() { ErrorCode = 503 } });
        Assert.Equal(503, http.PpmErrorDetails.HttpError.StatusCode);
        var integrity = _provider.GetCommandFailedDetails(1, Command("install"),
            new PpmCommandError { InstallationIntegrityCheckError = new() { ManifestSource = "wpk" } });
        Assert.Equal("wpk", integrity.PpmErrorDetails.InstallationIntegrityCheckErrorDetail.ManifestSource);
        // A null error still yields details, with the Unspecified reason.
        Assert.Equal(Reason.Unspecified, _provider.GetCommandFailedDetails(1, Command("install"), null).PpmErrorDetails.ErrorReason);
    }
}

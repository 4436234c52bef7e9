/*
 * Declares builders of metrics record details for each stage of a PPM command: the attempt, noting
 * elevation; acknowledgement; success, with duration and download mode; failure, with duration and
 * error; and cancellation.
 */
using Google.Play.Games.Metrics;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

public interface IPpmRecordDetailsProvider
{
    RecordDetails GetCommandSucceededDetails(long durationMs, PpmCommandRequest request,
        DownloadStatusState.Types.PpmDownloadMode downloadMode = default);

    RecordDetails GetCommandFailedDetails(long durationMs, PpmCommandRequest request, PpmCommandError ppmError);
    RecordDetails GetCommandCancelledDetails(PpmCommandRequest request);
    RecordDetails GetCommandAttemptDetails(PpmCommandRequest request, bool isElevated);
    RecordDetails GetCommandAckDetails(PpmCommandRequest request);
}

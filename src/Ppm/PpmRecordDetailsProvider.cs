/*
 * Builds metric RecordDetails for the lifecycle events of a PPM command: attempt, ack, success,
 * failure and cancellation. Each public method first pulls the package name, version and command
 * type out of the request's oneof through GetCmdRequestInfo. It then checks them with
 * HasInvalidParametersForLogging and returns null when they are unusable, so callers must handle a
 * null result. Attempt, ack, cancel and success start from the shared GetSimpleCommandDetails
 * shape, while failure builds its own record around PpmErrorDetails. Proto enums are converted to
 * metric enums by switch mappings at the end.
 */
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.PackageManager.Exe.Ipc;
using PpmProtos = Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm
{
  /// <summary>
  /// Concrete implementation of IPpmRecordDetailsProvider. Encapsulates the correct mapping
  /// from proto to local metric types (i.e. RecordDetails) and method for logging.
  /// </summary>
  public sealed class PpmRecordDetailsProvider : IPpmRecordDetailsProvider
  {
    /// <summary>
    /// Static because the static validation and mapping helpers write their warnings and errors
    /// through it.
    /// </summary>
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// MetricValue carries the duration. Download info is attached only for Download commands, so
    /// for an Install request passed BaseGameAndBaseApks the downloadMode argument is ignored.
    /// </summary>
    public RecordDetails GetCommandSucceededDetails(long durationMs, PpmCommandRequest request, DownloadStatusState.Types.PpmDownloadMode downloadMode = DownloadStatusState.Types.PpmDownloadMode.Unspecified)
    {
      (string? packageName, string? version, PpmCommandType commandType) = GetCmdRequestInfo(request);

      if (HasInvalidParametersForLogging(commandType, packageName, "success"))
      {
        return null; // Warnings logged within the helper method
      }

      // Create a parameterless command for analytics log
      var details = GetSimpleCommandDetails(commandType, packageName, version);
      details.MetricValue = durationMs;

      if (commandType == PpmCommandType.Download)
      {
        details.PpmCommandDetails.Download = new PpmCommandDetails.Types.PpmDownloadInfo {
          DownloadMode = ToMetricsDownloadMode(downloadMode)
        };
      }

      return details;
    }

    /// <summary>
    /// Unlike the other builders, this does not call GetSimpleCommandDetails. It fills
    /// PpmErrorDetails instead of PpmCommandDetails and repeats the package-details construction
    /// inline.
    /// </summary>
    public RecordDetails GetCommandFailedDetails(long durationMs, PpmCommandRequest request, PpmCommandError? ppmError)
    {
      (string? packageName, string? version, PpmCommandType commandType) = GetCmdRequestInfo(request);

      if (HasInvalidParametersForLogging(commandType, packageName, "failure"))
      {
        return null; // Warnings logged within the helper method
      }

      // A null error is still logged as a metric. Only ErrorReason is set from it, and the switch
      // below matches no case for it.
      if (ppmError == null)
      {
        _log.Warn($"PPM error is null, setting PpmErrorReason to Unknown for {commandType}.");
      }

      // Create the base details
      var details = new RecordDetails {
        MetricValue = durationMs,
        PackageDetails = new PackageDetails {
          PackageName = packageName,
          // packageVersion should not be null, but we add a safeguard just in case
          VersionString = version ?? string.Empty
        },
        PpmErrorDetails = new PpmErrorDetails {
          CommandType = commandType,
          ErrorReason = ToPpmErrorReason(ppmError)
        }
      };

      // Populate the correct error details based on the oneof field
      switch (ppmError?.ErrorCase) {
        // Only these two error kinds carry extra payload. Every other case, and a null error,
        // leaves only CommandType and ErrorReason on PpmErrorDetails.
        case PpmCommandError.ErrorOneofCase.HttpError:
          // ppmError cannot be null here, because matching this case requires a non-null
          // ErrorCase.
          details.PpmErrorDetails.HttpError = new PpmErrorDetails.Types.PpmHttpError {
            StatusCode = ppmError.HttpError.ErrorCode
          };
          break;
        case PpmCommandError.ErrorOneofCase.InstallationIntegrityCheckError:
          details.PpmErrorDetails.InstallationIntegrityCheckErrorDetail = new PpmErrorDetails.Types.PpmInstallationIntegrityCheckErrorDetail {
            ManifestSource = ppmError.InstallationIntegrityCheckError.ManifestSource
          };
          break;
      }

      return details;
    }

    /// <summary>
    /// No duration or error data is recorded for cancellation, so MetricValue keeps its default.
    /// </summary>
    public RecordDetails GetCommandCancelledDetails(PpmCommandRequest request)
    {
      (string? packageName, string? version, PpmCommandType commandType) = GetCmdRequestInfo(request);

      if (HasInvalidParametersForLogging(commandType, packageName, "cancelled"))
      {
        return null; // Warnings logged within the helper method
      }

      return GetSimpleCommandDetails(commandType, packageName, version);
    }

    /// <summary>
    /// IsElevated is set on the PpmCommandDetails that the helper has just created, so it is never
    /// null at that point.
    /// </summary>
    public RecordDetails GetCommandAttemptDetails(PpmCommandRequest request, bool isElevated)
    {
      (string? packageName, string? version, PpmCommandType commandType) = GetCmdRequestInfo(request);

      if (HasInvalidParametersForLogging(commandType, packageName, "attempt"))
      {
        return null; // Warnings logged within the helper method
      }

      var details = GetSimpleCommandDetails(commandType, packageName, version);

      // If required for this log, add the IsElevated value.
      details.PpmCommandDetails.IsElevated = isElevated; // Assign directly
      
      return details;
    }

    /// <summary>
    /// Same shape as the cancelled record: package details plus command type only.
    /// </summary>
    public RecordDetails GetCommandAckDetails(PpmCommandRequest request)
    {
      (string? packageName, string? version, PpmCommandType commandType) = GetCmdRequestInfo(request);

      if (HasInvalidParametersForLogging(commandType, packageName, "ack"))
      {
        return null; // Warnings logged within the helper method
      }

      return GetSimpleCommandDetails(commandType, packageName, version);
    }

    // Helper method to create standard RecordDetails for certain commands that do
    // not need custom metrics.
    private RecordDetails GetSimpleCommandDetails(PpmCommandType commandType, string? packageName, string? version)
    {
      // A null version, which is always the case for Finalize and Cleanup requests, becomes an
      // empty VersionString. MetricValue is left unset for callers to fill.
      return new RecordDetails {
        PackageDetails = new PackageDetails {
          PackageName = packageName,
          // packageVersion should not be null, but we add a safeguard just in case
          VersionString = version ?? string.Empty
        },
        PpmCommandDetails = new PpmCommandDetails {
          CommandType = commandType
        },
      };
    }

    /// <summary>
    /// The checks run in order. An Unknown command type is rejected before the package name is
    /// checked, so a request with an unrecognised command and an empty name logs only the
    /// unknown-type warning. The action argument is used only in the warning text.
    /// </summary>
    private static bool HasInvalidParametersForLogging(PpmCommandType commandType, string? packageName, string action)
    {
      if (commandType == PpmCommandType.Unknown)
      {
        _log.Warn($"PPM command type is unknown, cannot log {action} metric.");
        return true;
      }

      if (string.IsNullOrEmpty(packageName))
      {
        _log.Warn($"Package name is null or empty, cannot log {action} metric for {commandType}.");
        return true;
      }

      return false;
    }

    /// <summary>
    /// A null error and the None oneof case both map to Unspecified, as does any case not listed in
    /// the switch.
    /// </summary>
    private static PpmErrorDetails.Types.PpmErrorReason ToPpmErrorReason(PpmCommandError ppmCommandError)
    {
      if (ppmCommandError is null)
      {
        return PpmErrorDetails.Types.PpmErrorReason.Unspecified;
      }

      // Each oneof case maps to the metric reason of the same name, except
      // MismatchDownloadInstallMode, which maps to MismatchedDownloadInstallMode.
      return ppmCommandError.ErrorCase switch
      {
        PpmCommandError.ErrorOneofCase.None => PpmErrorDetails.Types.PpmErrorReason.Unspecified,
        PpmCommandError.ErrorOneofCase.Unknown => PpmErrorDetails.Types.PpmErrorReason.Unknown,
        PpmCommandError.ErrorOneofCase.FileSystemError => PpmErrorDetails.Types.PpmErrorReason.FileSystemError,
        PpmCommandError.ErrorOneofCase.InsufficientDiskSpace => PpmErrorDetails.Types.PpmErrorReason.InsufficientDiskSpace,
        PpmCommandError.ErrorOneofCase.HttpError => PpmErrorDetails.Types.PpmErrorReason.HttpError,
        PpmCommandError.ErrorOneofCase.CommandTimeout => PpmErrorDetails.Types.PpmErrorReason.CommandTimeout,
        PpmCommandError.ErrorOneofCase.DownloadFileTimeout => PpmErrorDetails.Types.PpmErrorReason.DownloadFileTimeout,
        PpmCommandError.ErrorOneofCase.DownloadRetryExhaustedError => PpmErrorDetails.Types.PpmErrorReason.DownloadRetryExhaustedError,
        PpmCommandError.ErrorOneofCase.FileHashMismatchError => PpmErrorDetails.Types.PpmErrorReason.FileHashMismatchError,
        PpmCommandError.ErrorOneofCase.RetryExhaustedError => PpmErrorDetails.Types.PpmErrorReason.RetryExhaustedError,
        PpmCommandError.ErrorOneofCase.Cancelled => PpmErrorDetails.Types.PpmErrorReason.Cancelled,
        PpmCommandError.ErrorOneofCase.DownloadCompleteVerificationTimeout => PpmErrorDetails.Types.PpmErrorReason.DownloadCompleteVerificationTimeout,
        PpmCommandError.ErrorOneofCase.CopyManifestTimeout => PpmErrorDetails.Types.PpmErrorReason.CopyManifestTimeout,
        PpmCommandError.ErrorOneofCase.SdkIntentionsApplyFailure => PpmErrorDetails.Types.PpmErrorReason.SdkIntentionsApplyFailure,
        PpmCommandError.ErrorOneofCase.FinalizationTimeout => PpmErrorDetails.Types.PpmErrorReason.FinalizationTimeout,
        PpmCommandError.ErrorOneofCase.MismatchDownloadInstallMode => PpmErrorDetails.Types.PpmErrorReason.MismatchedDownloadInstallMode,
        PpmCommandError.ErrorOneofCase.NotInitialized => PpmErrorDetails.Types.PpmErrorReason.NotInitialized,
        PpmCommandError.ErrorOneofCase.InstallFilesTimeout => PpmErrorDetails.Types.PpmErrorReason.InstallFilesTimeout,
        PpmCommandError.ErrorOneofCase.ElevationDenied => PpmErrorDetails.Types.PpmErrorReason.ElevationDenied,
        PpmCommandError.ErrorOneofCase.ManifestError => PpmErrorDetails.Types.PpmErrorReason.ManifestError,
        PpmCommandError.ErrorOneofCase.CleanupTimeout => PpmErrorDetails.Types.PpmErrorReason.CleanupTimeout,
        PpmCommandError.ErrorOneofCase.InstallationIntegrityCheckError => PpmErrorDetails.Types.PpmErrorReason.InstallationIntegrityCheckError,
        _ => PpmErrorDetails.Types.PpmErrorReason.Unspecified,
      };
    }

    // We don't include GameName, this allows us to support games that don't
    // specify one
    private static (string? PackageName, string? Version, PpmCommandType CommandType) GetCmdRequestInfo(PpmCommandRequest request)
    {
      // Download and Install requests supply a version. Finalize and Cleanup supply null for it.
      // Any other case, including an unset oneof, goes to LogAndReturnUnknown, whose Unknown type
      // makes every public builder return null.
      return request.PpmCommandCase switch
      {
        PpmCommandRequest.PpmCommandOneofCase.PpmDownloadCommand => (
            request.PpmDownloadCommand.PackageName, request.PpmDownloadCommand.Version, PpmCommandType.Download),
        PpmCommandRequest.PpmCommandOneofCase.PpmInstallFilesCommand => (
            request.PpmInstallFilesCommand.PackageName, request.PpmInstallFilesCommand.Version, PpmCommandType.Install),
        PpmCommandRequest.PpmCommandOneofCase.PpmFinalizeInstallationCommand => (
            request.PpmFinalizeInstallationCommand.PackageName, null, PpmCommandType.Finalize),
        PpmCommandRequest.PpmCommandOneofCase.PpmCleanupCommand => (
            request.PpmCleanupCommand.PackageName, null, PpmCommandType.Cleanup),
        _ => LogAndReturnUnknown(request.PpmCommandCase)
      };

      // A local function lets the switch expression log an error and still produce a tuple value
      // for the default arm.
      static (string? PackageName, string? Version, PpmCommandType CommandType) LogAndReturnUnknown(
          PpmCommandRequest.PpmCommandOneofCase commandCase)
      {
        _log.Error($"Missing handler for command type: {commandCase}");
        return (null, null, PpmCommandType.Unknown);
      }
    }

    /// <summary>
    /// Converts the proto download mode to the metrics enum. The singular AssetpackOnly names map
    /// to plural AssetpacksOnly names, and Unspecified or any unlisted value becomes Unspecified.
    /// </summary>
    private static PpmDownloadMode ToMetricsDownloadMode(PpmProtos.DownloadStatusState.Types.PpmDownloadMode downloadMode) {
      switch (downloadMode) {
        case PpmProtos.DownloadStatusState.Types.PpmDownloadMode.AdditionalAssetpackOnly:
          return PpmDownloadMode.AdditionalAssetpacksOnly;
        case PpmProtos.DownloadStatusState.Types.PpmDownloadMode.BaseAssetpackOnly:
          return PpmDownloadMode.BaseAssetpacksOnly;
        case PpmProtos.DownloadStatusState.Types.PpmDownloadMode.BaseGameAndBaseApks:
          return PpmDownloadMode.BaseGameAndBaseApks;
        case PpmProtos.DownloadStatusState.Types.PpmDownloadMode.Unspecified:
        default:
          return PpmDownloadMode.Unspecified;
      }
    }
  }
}

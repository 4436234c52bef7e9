/*
 * Fills metric record details for a game launch and turns launch outcomes into the metrics
 * failure-reason enum. FillRecordDetails always sets the session id and launch source. It then
 * hands off to a helper that adds referrer, deep-link and client-state sections only when their
 * inputs are present. The two mapping methods are plain switches. One maps a LaunchGameResult and
 * the other maps a Win32 error code, matched against the constants declared here; each falls back
 * to a catch-all reason for any value not listed.
 */
using System;
using Google.Hpe.Service.AppSession;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.Util;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session
{
    internal static class PcSessionUtils
    {
        /// <summary>
        /// Win32 error codes matched by GetLaunchGameFailureFromWin32Error; a code not listed here
        /// falls through to StartProcessFailedOther.
        /// </summary>
        public const int Win32ErrorFileNotFound = 0x2;
        public const int Win32ErrorPathNotFound = 0x3;
        public const int Win32ErrorVirusInfected = 0xe1;
        public const int Win32ErrorCancelled = 0x4C7;
        public const int Win32ErrorApphelpBlock = 0x4EB;
        public const int Win32ErrorAccessDisabledByPolicy = 0x4EC;
        public const int Win32ErrorAppControlBlock = 0x11C7;

        /// <summary>
        /// Descriptors of a PMI launch refused before the session module is reached.
        /// </summary>
        internal enum LaunchGameFailure
        {
            /// <summary>
            /// Numbering starts at 1, so the enum's default value 0 names no member.
            /// </summary>
            InstallNotCompleteFailure = 1,
            UpdateNotCompleteFailure = 2,
            FinalizeFailure = 3
        }

        /// <summary>
        /// Works by mutation: it overwrites GameSessionDetails and GameLaunchDetails on the
        /// caller's recordDetails and returns nothing. The guid is written in its default ToString
        /// form, 32 hex digits with hyphens in 8-4-4-4-12 groups.
        /// </summary>
        internal static void FillRecordDetails(RecordDetails recordDetails, LaunchGameRequest launchRequest, ClientStateDetails? clientStateDetails, Guid guid)
        {
            recordDetails.GameSessionDetails = new GameSessionDetails
            {
                GameSessionId = guid.ToString()
            };

            recordDetails.GameLaunchDetails = new GameLaunchDetails
            {
                LaunchSource = launchRequest.LaunchSource.ToMetricsLaunchGameSource()
            };

            PopulateDeepLinkAndClientStateDetails(recordDetails, launchRequest, clientStateDetails);
        }

        private static void PopulateDeepLinkAndClientStateDetails(RecordDetails recordDetails, LaunchGameRequest launchRequest, ClientStateDetails? clientStateDetails)
        {
            // Null and empty referrers are both skipped, which leaves any GameReferrerDetails
            // already on recordDetails as it was.
            if (!string.IsNullOrEmpty(launchRequest.GameInstallReferrer))
            {
                recordDetails.GameReferrerDetails = new GameReferrerDetails
                {
                    Referrer = launchRequest.GameInstallReferrer
                };
            }

            if (!string.IsNullOrEmpty(launchRequest.DeepLinkUrl))
            {
                // The URL is recorded as given even when parsing returns null; in that case
                // DocumentReferrer and SourcePath fall back to empty strings rather than null.
                DeepLinkUtil.DeepLink? deepLink = DeepLinkUtil.ParseDeepLinkFromUrl(launchRequest.DeepLinkUrl);
                recordDetails.DeepLinkDetails = new DeepLinkDetails
                {
                    Url = launchRequest.DeepLinkUrl,
                    DocumentReferrer = deepLink?.DocumentReferrer ?? "",
                    SourcePath = deepLink?.SourcePath ?? ""
                };
            }

            // A null clientStateDetails leaves the record's existing ClientStateDetails in place
            // instead of clearing it.
            if (clientStateDetails != null)
            {
                recordDetails.ClientStateDetails = clientStateDetails;
            }
        }

        /// <summary>
        /// Only the timeout, already-in-game and account-error results have specific reasons; every
        /// other value, Success included, maps to Unspecified.
        /// </summary>
        public static LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason GetLaunchGameFailure(LaunchGameResult launchGameResult)
        {
            return launchGameResult switch
            {
                LaunchGameResult.FailureAsyncOperationTimeout => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.AsyncOperationTimeout,
                LaunchGameResult.FailureUserAlreadyInGame => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.AtomicActionAlreadyInUse,
                LaunchGameResult.FailureAccountError => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.AccountErrorOccurred,
                _ => LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.Unspecified
            };
        }

        public static LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason GetLaunchGameFailureFromWin32Error(int errorCode)
        {
            // Example: error codes 2 and 3 both yield GameExecutableNotFound, while an unlisted
            // code such as 5 yields StartProcessFailedOther.
            return errorCode switch
            {
                Win32ErrorFileNotFound or Win32ErrorPathNotFound => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.GameExecutableNotFound,
                Win32ErrorCancelled => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.UserCancelledProcess,
                Win32ErrorVirusInfected => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.ExecutableBlockedBySecurity,
                Win32ErrorApphelpBlock => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.ExecutableBlockedByCompatibility,
                Win32ErrorAccessDisabledByPolicy => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.ExecutableBlockedByPolicy,
                Win32ErrorAppControlBlock => LaunchPcGameFailureReasonWrapper.Types
                    .LaunchPcGameFailureReason.ExecutableBlockedByPackagedAppControl,
                _ => LaunchPcGameFailureReasonWrapper.Types.LaunchPcGameFailureReason.StartProcessFailedOther
            };
        }
    }
}

/*
 * Obtains a session token for launching a package and records metrics about each attempt.
 * GetSessionTokenAsync first resolves the account id through the account controller's
 * authenticated scope. It then asks the game session controller to prepare the launch, passing
 * optional Pmi package paths. A start event is logged up front, followed by a success or failure
 * event that carries the elapsed milliseconds and, on failure, a reason descriptor. Exceptions
 * from either stage are caught and turned into a failure result. The nested Factory, the private
 * constructor and CreateForTesting all build instances from the same injected services plus
 * per-launch arguments.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.GoogleDesktopServices.GameSession;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Utils.AutoFactory;
using static Google.Hpe.Utils.Require;
using static Google.Play.Games.Metrics.RecorderLoggerExtensions;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session
{
    public sealed class SessionTokenResolver : ScopeHosted, ISessionTokenResolver
    {
        /// <summary>
        /// Holds the two injected services and passes them to every resolver it creates, so callers
        /// supply only the account scope, package name, source and optional Pmi info.
        /// </summary>
        public class Factory : ISessionTokenResolver.IFactory
        {
            private readonly IGdsGameSessionController _gdsGameSessionController;
            private readonly IRecorderModule _recorderModule;

            public Factory(IGdsGameSessionController gdsGameSessionController, IRecorderModule recorderModule)
            {
                _gdsGameSessionController = gdsGameSessionController;
                _recorderModule = recorderModule;
            }

            public ISessionTokenResolver Create(Scoped<IAccountController> accountScope, string packageName, SessionTokenSource source, PmiPackageInfo? pmiPackageInfo = null)
            {
                return new SessionTokenResolver(_gdsGameSessionController, _recorderModule, accountScope, packageName, source, pmiPackageInfo);
            }
        }

        /// <summary>
        /// NotNull and NotEmpty reject a missing controller or account scope and an empty package
        /// name at construction. GlobalRecorderLogger is read once here, so every event from this
        /// instance goes to that logger.
        /// </summary>
        [AutoFactory(ReturnType = typeof(ISessionTokenResolver), FactoryBaseType = typeof(ISessionTokenResolver.IFactory))]
        private SessionTokenResolver
        (
            [Injected] IGdsGameSessionController gdsGameSessionController,
            [Injected] IRecorderModule recorderModule,
            Scoped<IAccountController> accountScope,
            string packageName,
            SessionTokenSource source,
            PmiPackageInfo? pmiPackageInfo = null
        ) : base()
        {
            _gdsGameSessionController = NotNull(gdsGameSessionController);
            _accountScope = NotNull(accountScope);
            _packageName = NotEmpty(packageName);
            _recorderLogger = recorderModule.GlobalRecorderLogger;
            _source = source;
            _pmiPackageInfo = pmiPackageInfo;
        }

        /// <summary>
        /// Builds an instance without the factory; its parameter order differs from the
        /// constructor's, with recorderModule placed after packageName.
        /// </summary>
        public static SessionTokenResolver CreateForTesting(IGdsGameSessionController gdsGameSessionController, Scoped<IAccountController> accountScope, string packageName, IRecorderModule recorderModule, SessionTokenSource source, PmiPackageInfo? pmiPackageInfo = null)
        {
            return new SessionTokenResolver(gdsGameSessionController, recorderModule, accountScope, packageName, source, pmiPackageInfo);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IGdsGameSessionController _gdsGameSessionController;
        private readonly Scoped<IAccountController> _accountScope;
        private readonly string _packageName;
        private readonly IRecorderLogger _recorderLogger;
        private readonly SessionTokenSource _source;
        private readonly PmiPackageInfo? _pmiPackageInfo;

        /// <summary>
        /// Account lookup failures and exceptions from the prepare call are caught, not rethrown.
        /// They come back as a PrepareLaunchResult with a null token and either FailureAccountError
        /// or FailurePrepareLaunchRequestFailed.
        /// </summary>
        public async Task<PrepareLaunchResult> GetSessionTokenAsync()
        {
            LogSessionTokenRetrievalAttempt();
            // The stopwatch spans both the account lookup and the prepare call, so the elapsed
            // time in success and failure events includes account resolution.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string accountId;
            try
            {
                _log.Debug($"launching {_packageName}: fetching accountId");
                accountId = await GetAccountIdAsync(_accountScope);
                _log.Debug($"launching {_packageName}: accountId retrieved");
            }
            catch (Exception ex)
            {
                _log.Warn($"failed to retrieve AccountId: {ex}");
                // Stopped before logging so the reported time covers only the work that failed.
                stopwatch.Stop();
                LogSessionTokenRetrievalFailure(SessionTokenRetrievalFailureReason.FailedToRetrieveAccount, stopwatch.ElapsedMilliseconds);
                return new PrepareLaunchResult(LaunchGameResult.FailureAccountError, null);
            }

            try
            {
                PrepareLaunchV2Result prepareLaunchV2Result =
                    await _gdsGameSessionController.PrepareLaunchV2Async(accountId, _packageName, ToPmiPackageParameters(_pmiPackageInfo), HostInvalidationToken);
                // A non-success status is not treated as an exception. It is mapped, logged as a
                // failure with its reason, and still returned together with the token the
                // controller supplied.
                LaunchGameResult launchGameResult = ToLaunchGameResult(prepareLaunchV2Result.Status);
                stopwatch.Stop();
                if (launchGameResult == LaunchGameResult.Success)
                {
                    LogSessionTokenRetrievalSuccess(stopwatch.ElapsedMilliseconds);
                }
                else
                {
                    LogSessionTokenRetrievalFailure(GetFailureReason(launchGameResult), stopwatch.ElapsedMilliseconds);
                }
                return new PrepareLaunchResult(launchGameResult, prepareLaunchV2Result.SessionToken);
            }
            catch (Exception ex)
            {
                // Any exception raised while preparing or mapping the result is reported as
                // FailedToRetrieveSessionToken, which is distinct from the GdsStatusError used for
                // a returned non-success status.
                _log.Warn($"failed in the call to PrepareLaunchV2: {ex}");
                stopwatch.Stop();
                LogSessionTokenRetrievalFailure(SessionTokenRetrievalFailureReason.FailedToRetrieveSessionToken, stopwatch.ElapsedMilliseconds);
                return new PrepareLaunchResult(LaunchGameResult.FailurePrepareLaunchRequestFailed, null);
            }
        }

        /// <summary>
        /// Logged before any work begins, so every call emits this start event even when the
        /// account lookup then fails.
        /// </summary>
        private void LogSessionTokenRetrievalAttempt()
        {
            _recorderLogger.LogInstantEvent(BattlestarEventCode.PcLibraryClientUsersStartLogSessionTokenRetrieval, new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = _packageName
                },
                SessionTokenRetrievalDetails = new SessionTokenRetrievalDetails
                {
                    Source = ToSessionTokenRetrievalSource(_source)
                }
            });
        }

        /// <summary>
        /// Carries the same package and source fields as the failure event; only the event code and
        /// the absence of a descriptor tell them apart.
        /// </summary>
        private void LogSessionTokenRetrievalSuccess(long elapsedMs)
        {
            var recordDetails = new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = _packageName
                },
                SessionTokenRetrievalDetails = new SessionTokenRetrievalDetails
                {
                    Source = ToSessionTokenRetrievalSource(_source),
                    ElapsedTimeMs = elapsedMs
                }
            };
            _recorderLogger.LogInstantEvent(BattlestarEventCode.PcLibraryClientUsersSuccessLogSessionTokenRetrieval, recordDetails);
        }

        /// <summary>
        /// The reason is sent as the event descriptor, cast to long, so its enum numbering is what
        /// appears in the recorded data.
        /// </summary>
        private void LogSessionTokenRetrievalFailure(SessionTokenRetrievalFailureReason reason, long elapsedMs)
        {
            var recordDetails = new RecordDetails
            {
                PackageDetails = new PackageDetails
                {
                    PackageName = _packageName
                },
                SessionTokenRetrievalDetails = new SessionTokenRetrievalDetails
                {
                    Source = ToSessionTokenRetrievalSource(_source),
                    ElapsedTimeMs = elapsedMs
                }
            };
            _recorderLogger.LogInstantEventWithDescriptor(BattlestarEventCode.PcLibraryClientUsersFailureLogSessionTokenRetrieval, (long)reason, recordDetails);
        }

        /// <summary>
        /// Called only for non-success results. Example: an unrecognised prepare status becomes
        /// FailurePrepareLaunchRequestFailed in ToLaunchGameResult, and that falls to
        /// GdsStatusError here.
        /// </summary>
        private static SessionTokenRetrievalFailureReason GetFailureReason(LaunchGameResult result)
        {
            return result switch
            {
                LaunchGameResult.FailureAsyncOperationTimeout => SessionTokenRetrievalFailureReason.AsyncOperationTimeout,
                LaunchGameResult.FailureUserAlreadyInGame => SessionTokenRetrievalFailureReason.UserAlreadyInGame,
                _ => SessionTokenRetrievalFailureReason.GdsStatusError
            };
        }

        private async Task<string> GetAccountIdAsync(Scoped<IAccountController> accountScope)
        {
            // Works in two stages. First it blocks on the active account scope to get its
            // authenticated scope, then it awaits the account id inside that scope. Any failure
            // surfaces to the catch in GetSessionTokenAsync.
            var authenticatedAccountScope = WhenActive(accountScope).BlockingProvideFrom((account) => account.GetAuthenticatedScope());
            return await WhenActive(authenticatedAccountScope).AsyncReturn(async (authAccount, _) => await authAccount.AccountId);
        }

        /// <summary>
        /// Example: AlreadyInSession becomes FailureUserAlreadyInGame, which GetFailureReason then
        /// reports as UserAlreadyInGame.
        /// </summary>
        private static LaunchGameResult ToLaunchGameResult(PrepareLaunchStatus prepareLaunchStatus) => prepareLaunchStatus switch
        {
            PrepareLaunchStatus.Success => LaunchGameResult.Success,
            PrepareLaunchStatus.AlreadyInSession => LaunchGameResult.FailureUserAlreadyInGame,
            PrepareLaunchStatus.AsyncOperationTimeout => LaunchGameResult.FailureAsyncOperationTimeout,
            _ => LaunchGameResult.FailurePrepareLaunchRequestFailed
        };

        private static PmiPackageParameters? ToPmiPackageParameters(PmiPackageInfo? pmiPackageInfo)
        {
            // The pattern match unwraps the nullable; with no package info, null parameters are
            // passed to PrepareLaunchV2Async.
            if (pmiPackageInfo is not PmiPackageInfo info)
            {
                return null;
            }
            return new PmiPackageParameters(info.InstallationRootPath, info.WpkManifestPath, info.WpkManifestSignaturePath);
        }

        /// <summary>
        /// Source values not listed here are recorded as Unspecified rather than rejected, so
        /// logging never fails on an unknown source.
        /// </summary>
        private static SessionTokenRetrievalDetails.Types.Source ToSessionTokenRetrievalSource(SessionTokenSource source)
        {
            return source switch
            {
                SessionTokenSource.Gread => SessionTokenRetrievalDetails.Types.Source.Gread,
                SessionTokenSource.Intent => SessionTokenRetrievalDetails.Types.Source.Intent,
                SessionTokenSource.PmiRegistry => SessionTokenRetrievalDetails.Types.Source.PmiRegistry,
                _ => SessionTokenRetrievalDetails.Types.Source.Unspecified
            };
        }
    }
}

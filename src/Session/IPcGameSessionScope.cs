/*
 * Declares a scope for one game session: it launches the game and reports a launch result, stops
 * it, and exposes session state. The factory fixes everything for the session up front: an id, the
 * launch request, metrics details, the account, the executable path, package info, arguments and
 * the writable state observable.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using System;
using System.Threading.Tasks;
using Google.Play.Games.Service.Handoff;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session;

public interface IPcGameSessionScope : IScope
{
    Task<LaunchGameResult> LaunchGameAsync();
    Task StopGameAsync();
    IAsyncObservable<PcGameSessionState> PcGameSessionState { get; }

    public interface IFactory
    {
        IPcGameSessionScope Create(
            Guid guid,
            LaunchGameRequest launchGameRequest,
            RecordDetails recordDetails,
            IAccountController accountController,
            string executablePath,
            PmiPackageInfo pmiPackageInfo,
            string arguments,
            MutableProtoObservable<PcGameSessionState> pcGameSessionState
        );
    }
}

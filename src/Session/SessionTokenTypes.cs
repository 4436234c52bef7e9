using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Session;

/// <summary>
/// Resolves a launch session token; every failure comes back as a result, never as an exception.
/// </summary>
public interface ISessionTokenResolver : IScopeHosted
{
    Task<PrepareLaunchResult> GetSessionTokenAsync();

    public interface IFactory
    {
        ISessionTokenResolver Create(Scoped<IAccountController> accountScope, string packageName,
            SessionTokenSource source, PmiPackageInfo? pmiPackageInfo = null);
    }
}

/// <summary>
/// SessionToken is null unless LaunchGameResult is Success.
/// </summary>
public readonly record struct PrepareLaunchResult(LaunchGameResult LaunchGameResult, string? SessionToken);

/// <summary>
/// Who asked for the session token.
/// </summary>
public enum SessionTokenSource
{
    Gread = 1,
    Intent = 2,
    PmiRegistry = 3,
    Wrapper = 4,
    LaunchManager = 5
}

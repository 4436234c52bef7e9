using System;
using Google.Hpe.Scoping;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.PcGameLibrary.Api;

/// <summary>
/// Id of one game library; stored in the state as its string form.
/// </summary>
public sealed record PcGameLibraryId(string Value)
{
    public static PcGameLibraryId FromNewGuid() => new(Guid.NewGuid().ToString("N"));

    public string AsExplicitString() => Value;

    public override string ToString() => Value;

    public static implicit operator string(PcGameLibraryId id) => id.Value;

    public static implicit operator PcGameLibraryId(string value) => new(value);
}

/// <summary>
/// The new library's id and controller; InvalidResult has no id and an invalidated controller.
/// </summary>
public readonly record struct CreateGameLibraryResult(PcGameLibraryId? LibraryId,
    Scoped<IPcGameLibraryController> Controller)
{
    public static CreateGameLibraryResult InvalidResult =>
        new(null, Scoped<IPcGameLibraryController>.Invalidated);
}

/// <summary>
/// The game is not in this library.
/// </summary>
public class PcGameNotFoundReason : SingletonReason<PcGameNotFoundReason>;

public class PcGameInstallationCanceledReason : SingletonReason<PcGameInstallationCanceledReason>;

public class PcGameInstallationPausedReason : SingletonReason<PcGameInstallationPausedReason>;

public class PcGameUninstalledReason : SingletonReason<PcGameUninstalledReason>;

public class PcGameUninstalledNotEntitledReason : SingletonReason<PcGameUninstalledNotEntitledReason>;

/// <summary>
/// The install failed; the failure reason goes to the install-failure metric.
/// </summary>
public class PcGameInstallationFailedReason : IScopeInvalidationReason
{
    public PcGameInstallationFailedReason() : this(InstallGameFailureReason.InstallFailed)
    {
    }

    protected PcGameInstallationFailedReason(InstallGameFailureReason installGameFailureReason)
    {
        InstallGameFailureReason = installGameFailureReason;
    }

    public InstallGameFailureReason InstallGameFailureReason { get; }

    public override string ToString() => $"{GetType().Name}({InstallGameFailureReason})";

    public class NoPmiInfoOnWpkDeliveryReason() : PcGameInstallationFailedReason(InstallGameFailureReason.WpkDeliveryInfo);

    public class FinalizeCommandFailedReason() : PcGameInstallationFailedReason(InstallGameFailureReason.FinalizeFailed);
}

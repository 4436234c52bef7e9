namespace Google.Play.Games.Service.PcGameLibrary.Impl.RecorderLogging;

/// <summary>
/// Event codes of the PMI update histogram, logged through the recorder's int overloads.
/// </summary>
public static class PmiUpdateHistogram
{
    public const int UpdateResult = 70001;
    public const int UpdateCanceled = 70002;
}

/// <summary>
/// Descriptor of an UpdateResult event.
/// </summary>
public enum PmiUpdateResult
{
    UPDATE_RESULT_FAILURE_INVALID_WPK_DELIVERY_DETAILS = 1,
    UPDATE_RESULT_FAILURE_GAME_SESSION_PRESENT = 2,
    UPDATE_RESULT_FAILURE_NOT_INSTALLED = 3,
    UPDATE_RESULT_FAILURE_DOWNLOAD = 4,
    UPDATE_RESULT_FAILURE_INSTALL = 5
}

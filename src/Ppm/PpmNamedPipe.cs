using System.IO.Pipes;
using Google.Hpe.Scoping;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Ppm;

public static class PpmNamedPipe
{
    /// <summary>
    /// The server end of the package manager pipe: one instance, in/out, asynchronous, and open
    /// only to the current user. The client's PID is verified separately after it connects.
    /// </summary>
    public static NamedPipeServerStream CreateSecurePpmNamedPipe(string pipeName) =>
        new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
}

/// <summary>
/// The package manager process could not be started.
/// </summary>
public class PpmProcessStartFailureReason : SingletonReason<PpmProcessStartFailureReason>;

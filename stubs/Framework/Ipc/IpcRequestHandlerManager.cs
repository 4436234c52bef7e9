// Stands in for the maker's IPC library (Google.Play.Games.Ipc): registers request handlers on a
// dispatcher and removes them all on Dispose.
using System;
using System.Collections.Generic;
using System.Threading;
using Google.Protobuf;

namespace Google.Play.Games.Ipc
{
    public interface IIpcRequestHandlerManager<TDatagram> : IDisposable
    {
        void RegisterRequestHandler<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
            Action<TRequest, Responder<TResponse, TDatagram>> handler)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new();
    }

    public sealed class IpcRequestHandlerManager<TDatagram> : IIpcRequestHandlerManager<TDatagram>
    {
        private readonly IIpcDispatcher<TDatagram> _dispatcher;
        private readonly List<IDisposable> _registrations = new();

        public IpcRequestHandlerManager(IIpcDispatcher<TDatagram> dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public void RegisterRequestHandler<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
            Action<TRequest, Responder<TResponse, TDatagram>> handler)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new()
        {
            var registration = _dispatcher.HandleRequests(method,
                (TRequest request, Action<TResponse> respond) =>
                    handler(request, new Responder<TResponse, TDatagram>(respond)));
            lock (_registrations)
            {
                _registrations.Add(registration);
            }
        }

        public void Dispose()
        {
            lock (_registrations)
            {
                _registrations.ForEach(r => r.Dispose());
                _registrations.Clear();
            }
        }
    }

    /// <summary>Answers one incoming request, exactly once.</summary>
    public sealed class Responder<TResponse, TDatagram>
    {
        private Action<TResponse>? _respond;

        public Responder(Action<TResponse> respond)
        {
            _respond = respond;
        }

        public void Respond(TResponse response)
        {
            var respond = Interlocked.Exchange(ref _respond, null)
                ?? throw new InvalidOperationException("The request was already answered.");
            respond(response);
        }
    }
}

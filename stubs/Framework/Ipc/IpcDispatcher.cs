// Stands in for the maker's IPC library (Google.Play.Games.Ipc): a small datagram protocol over one
// bidirectional stream (a named pipe), used by both the service and the package-manager program.
// Wire format: each datagram is a 4-byte little-endian length followed by the protobuf bytes of the
// envelope message (PackageManagerDatagram: method = 1, id = 2, is_response = 3, payload = 4,
// error = 5). Both ends first send a handshake datagram (method "ipc.handshake") and wait for the
// peer's; requests made before that are queued and sent once the handshake completes.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Google.Play.Games.Ipc
{
    /// <summary>Names one IPC method and the message types it carries.</summary>
    public sealed class IpcMethod<TRequest, TResponse>
        where TRequest : IMessage<TRequest>, new()
        where TResponse : IMessage<TResponse>, new()
    {
        public IpcMethod(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IIpcDispatcherService<TDatagram>
    {
        IIpcDispatcher<TDatagram> GetIpcDispatcher(Stream input, Stream output);
    }

    public interface IIpcDispatcher<TDatagram> : IDisposable
    {
        /// <summary>Raised once when it stops: peer gone, stream error, failed handshake, Dispose.</summary>
        event EventHandler? Invalidated;

        Task StartHandshakeAsync(CancellationToken cancellationToken);

        /// <summary>Sends a request, queued until the handshake completes; throws once invalidated.</summary>
        void Request<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method, TRequest request,
            Action<TResponse> onResponse)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new();

        /// <summary>Routes the method's incoming requests to the handler until the result is disposed.</summary>
        IDisposable HandleRequests<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
            Action<TRequest, Action<TResponse>> handler)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new();
    }

    public sealed class IpcDispatcherService<TDatagram> : IIpcDispatcherService<TDatagram>
        where TDatagram : IMessage<TDatagram>, new()
    {
        public IIpcDispatcher<TDatagram> GetIpcDispatcher(Stream input, Stream output) =>
            new IpcDispatcher<TDatagram>(input, output);
    }

    public sealed class IpcDispatcher<TDatagram> : IIpcDispatcher<TDatagram>
        where TDatagram : IMessage<TDatagram>, new()
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private const string HandshakeMethod = "ipc.handshake";
        private static readonly MessageDescriptor Envelope = new TDatagram().Descriptor;

        private readonly Stream _input;
        private readonly Stream _output;
        private readonly object _sync = new();
        private readonly List<TDatagram> _queue = new();
        private readonly ConcurrentDictionary<long, Action<TDatagram>> _pending = new();
        private readonly ConcurrentDictionary<string, Action<TDatagram>> _handlers = new();
        private long _lastId;
        private bool _connected;
        private bool _invalidated;

        public IpcDispatcher(Stream input, Stream output)
        {
            _input = input;
            _output = output;
        }

        public event EventHandler? Invalidated;

        public async Task StartHandshakeAsync(CancellationToken cancellationToken)
        {
            try
            {
                lock (_sync)
                {
                    ThrowIfInvalidated();
                    WriteFrame(Create(HandshakeMethod, 0, false, ByteString.Empty, ""));
                }
                var hello = await ReadFrameAsync(cancellationToken)
                    ?? throw new EndOfStreamException("IPC peer closed the stream during the handshake.");
                if (Get<string>(hello, 1) != HandshakeMethod)
                {
                    throw new InvalidDataException($"IPC handshake expected, got '{Get<string>(hello, 1)}'.");
                }
                lock (_sync)
                {
                    ThrowIfInvalidated();
                    _connected = true;
                    foreach (var datagram in _queue)
                    {
                        WriteFrame(datagram);
                    }
                    _queue.Clear();
                }
            }
            catch
            {
                Invalidate();
                throw;
            }
            _ = Task.Run(ReadLoopAsync);
        }

        public void Request<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method, TRequest request,
            Action<TResponse> onResponse)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new()
        {
            long id = Interlocked.Increment(ref _lastId);
            _pending[id] = datagram =>
            {
                var error = Get<string>(datagram, 5);
                if (error.Length > 0)
                {
                    _log.Warn($"IPC request {method.Name} #{id} failed: {error}");
                    return;
                }
                var response = new TResponse();
                response.MergeFrom(Get<ByteString>(datagram, 4));
                onResponse(response);
            };
            try
            {
                Send(Create(method.Name, id, false, request.ToByteString(), ""), queueUntilConnected: true);
            }
            catch
            {
                _pending.TryRemove(id, out _);
                throw;
            }
        }

        public IDisposable HandleRequests<TRequest, TResponse>(IpcMethod<TRequest, TResponse> method,
            Action<TRequest, Action<TResponse>> handler)
            where TRequest : IMessage<TRequest>, new()
            where TResponse : IMessage<TResponse>, new()
        {
            Action<TDatagram> route = datagram =>
            {
                var request = new TRequest();
                request.MergeFrom(Get<ByteString>(datagram, 4));
                long id = Get<long>(datagram, 2);
                handler(request, response =>
                    Send(Create(method.Name, id, true, response.ToByteString(), ""), queueUntilConnected: false));
            };
            if (!_handlers.TryAdd(method.Name, route))
            {
                throw new InvalidOperationException($"A handler for IPC method {method.Name} is already registered.");
            }
            return new Registration(() => _handlers.TryRemove(KeyValuePair.Create(method.Name, route)));
        }

        public void Dispose() => Invalidate();

        private async Task ReadLoopAsync()
        {
            try
            {
                while (await ReadFrameAsync(CancellationToken.None) is { } datagram)
                {
                    Dispatch(datagram);
                }
            }
            catch (Exception e)
            {
                _log.Debug($"IPC read ended: {e.Message}");
            }
            Invalidate();
        }

        private void Dispatch(TDatagram datagram)
        {
            string method = Get<string>(datagram, 1);
            long id = Get<long>(datagram, 2);
            try
            {
                if (Get<bool>(datagram, 3))
                {
                    if (_pending.TryRemove(id, out var onResponse))
                    {
                        onResponse(datagram);
                    }
                }
                else if (_handlers.TryGetValue(method, out var handler))
                {
                    handler(datagram);
                }
                else
                {
                    _log.Warn($"No IPC handler for {method} #{id}.");
                    Send(Create(method, id, true, ByteString.Empty, $"no handler for method {method}"), false);
                }
            }
            catch (Exception e)
            {
                _log.Error($"IPC {method} #{id} handling failed: {e}");
            }
        }

        private void Send(TDatagram datagram, bool queueUntilConnected)
        {
            try
            {
                lock (_sync)
                {
                    ThrowIfInvalidated();
                    if (!_connected && queueUntilConnected)
                    {
                        _queue.Add(datagram);
                        return;
                    }
                    WriteFrame(datagram);
                }
            }
            catch (IOException)
            {
                Invalidate();
                throw;
            }
        }

        private void ThrowIfInvalidated()
        {
            if (_invalidated)
            {
                throw new ObjectDisposedException(nameof(IpcDispatcher<TDatagram>), "The IPC dispatcher is invalidated.");
            }
        }

        private void WriteFrame(TDatagram datagram)
        {
            var body = datagram.ToByteArray();
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            _output.Write(frame);
            _output.Flush();
        }

        private async Task<TDatagram?> ReadFrameAsync(CancellationToken cancellationToken)
        {
            var header = new byte[4];
            int read = await _input.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken);
            if (read == 0)
            {
                return default;
            }
            if (read < 4)
            {
                throw new EndOfStreamException("IPC stream ended inside a datagram header.");
            }
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            await _input.ReadExactlyAsync(body, cancellationToken);
            var datagram = new TDatagram();
            datagram.MergeFrom(body);
            return datagram;
        }

        private void Invalidate()
        {
            lock (_sync)
            {
                if (_invalidated)
                {
                    return;
                }
                _invalidated = true;
                _queue.Clear();
            }
            _pending.Clear();
            _input.Dispose();
            _output.Dispose();
            Invalidated?.Invoke(this, EventArgs.Empty);
        }

        private static TDatagram Create(string method, long id, bool isResponse, ByteString payload, string error)
        {
            var datagram = new TDatagram();
            Envelope.FindFieldByNumber(1).Accessor.SetValue(datagram, method);
            Envelope.FindFieldByNumber(2).Accessor.SetValue(datagram, id);
            Envelope.FindFieldByNumber(3).Accessor.SetValue(datagram, isResponse);
            Envelope.FindFieldByNumber(4).Accessor.SetValue(datagram, payload);
            Envelope.FindFieldByNumber(5).Accessor.SetValue(datagram, error);
            return datagram;
        }

        private static T Get<T>(TDatagram datagram, int fieldNumber) =>
            (T)Envelope.FindFieldByNumber(fieldNumber).Accessor.GetValue(datagram);

        private sealed class Registration(Action remove) : IDisposable
        {
            private Action? _remove = remove;

            public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
        }
    }
}

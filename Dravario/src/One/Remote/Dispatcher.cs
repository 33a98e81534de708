using System.Collections.Concurrent;
using Google.Protobuf;

namespace Dravario.One.Remote;

/// <summary>
/// How a host serves a wire's methods locally: each method number is registered with
/// how to act on it, decoding its request's own message type and encoding its reply,
/// and a received call is handed to the handler of its number.
/// </summary>
public sealed class Dispatcher
{
    /// <summary>
    /// Each entry closes over its own request and reply types, so dispatching needs only the number
    /// and the bytes.
    /// </summary>
    private readonly Dictionary<uint, Func<ReadOnlyMemory<byte>, CancellationToken, byte[]>> _handlers = new();

    /// <summary>
    /// Registers handling for <typeparamref name="TRequest"/> under its method
    /// <paramref name="method"/>: decoded from its own bytes, answered with the
    /// <typeparamref name="TReply"/> that <paramref name="handle"/> builds, and
    /// cancelled where its call is. A method registered twice is refused.
    /// </summary>
    public void Add<TRequest, TReply>(Enum method, Func<TRequest, CancellationToken, TReply> handle)
        where TRequest : IMessage<TRequest>, new()
        where TReply : IMessage<TReply>
    {
        // An enum with a negative underlying value throws OverflowException here, and two enums
        // sharing a number collide.
        uint number = Convert.ToUInt32(method);
        if (!_handlers.TryAdd(number, (payload, ct) =>
        {
            var request = new TRequest();
            request.MergeFrom(payload.Span);
            return handle(request, ct).ToByteArray();
        }))
        {
            throw new InvalidOperationException($"Method {number} twice");
        }
    }

    /// <summary>Hands a received request's method and encoded payload to the right handler.</summary>
    public byte[] Dispatch(uint method, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // An unknown number is refused as invalid here; a KeyNotFoundException from the indexer
        // would be given as an internal refusal.
        if (!_handlers.TryGetValue(method, out var handle))
        {
            throw Refusal.Invalid($"No method {method}");
        }

        return handle(payload, ct);
    }
}

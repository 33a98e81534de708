using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;


namespace Dravario.Wood;


/// <summary>One side of a connection: the Hellos exchanged, then frames
/// read on one thread and written on another.</summary>
/// <remarks>
/// <para>On the wire, all little-endian: a Hello is "WOOD", a version
/// byte, the kind byte, the largest payload read (i32) and the build
/// (i32 length, UTF-8). A frame is its type (u8), id (u64), method (u32)
/// and payload length (u32), then the payload. A fault's payload is its
/// words in UTF-8.</para>
/// <para>Fails only with <see cref="IOException"/>, <see
/// cref="TimeoutException"/> or <see cref="ObjectDisposedException"/>.</para>
/// </remarks>
public sealed class Connection : IDisposable
{
    private const int HeaderSize = 17;
    private const int MaxBuild = 1024;
    private static readonly byte[] Magic = "WOOD"u8.ToArray();
    private const byte Version = 1;
    private readonly Stream _stream;
    private readonly Hello _own;
    private readonly Lock _write = new();
    private Hello _peer;


    private Connection(Stream stream, Hello own)
    {
        _stream = stream;
        _own = own;
    }


    /// <summary>Takes a dialed stream: sends <paramref name="own"/>, and
    /// waits for the peer's Hello, whose kind must be admitted. The stream
    /// is closed where the handshake fails.</summary>
    /// <param name="failed">Told why a handshake failed, where given.</param>
    public static Connection Accept(Stream stream, Hello own, IReadOnlySet<Kind> admitted, TimeSpan handshakeTimeout, Action<string> failed)
    {
        Connection connection = new(stream, own);
        // 0 while waiting, 1 once greeted, 2 once late: whichever comes first holds.
        int state = 0;

        // A late peer's stream is closed under it, which ends the waiting read.
        using Timer timer = new(_ =>
        {
            if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                stream.Dispose();
        }, null, handshakeTimeout, Timeout.InfiniteTimeSpan);

        try
        {
            connection.Greet(admitted);

            if (Interlocked.CompareExchange(ref state, 1, 0) == 0)
                return connection;

            throw new ObjectDisposedException(nameof(Connection));
        }
        catch (Exception x) when (x is IOException or ObjectDisposedException)
        {
            stream.Dispose();
            failed?.Invoke(x.Message);

            if (state == 2)
                throw new TimeoutException($"No Hello came in {handshakeTimeout}", x);

            throw;
        }
    }


    /// <summary>Dials a served process's local endpoint, as a client, and
    /// exchanges Hellos; the peer must be of the same kind.</summary>
    public static Connection Dial(ServiceFile service, Hello own)
    {
        Stream stream;

        if (OperatingSystem.IsWindows())
        {
            NamedPipeClientStream pipe = new(".", service.Local, PipeDirection.InOut);
            pipe.Connect();
            stream = pipe;
        }
        else
        {
            Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixDomainSocketEndPoint(service.Local));
            }
            catch (SocketException x)
            {
                socket.Dispose();
                throw new IOException($"Nothing listens at {service.Local}: {x.Message}", x);
            }
            stream = new NetworkStream(socket, true);
        }

        return Accept(stream, own, new HashSet<Kind> { own.Kind }, Timeout.InfiniteTimeSpan, null);
    }


    private void Greet(IReadOnlySet<Kind> admitted)
    {
        byte[] build = Encoding.UTF8.GetBytes(_own.Build);
        byte[] hello = new byte[14 + build.Length];
        Magic.CopyTo(hello, 0);
        hello[4] = Version;
        hello[5] = (byte)_own.Kind;
        BinaryPrimitives.WriteInt32LittleEndian(hello.AsSpan(6), _own.MaxPayload);
        BinaryPrimitives.WriteInt32LittleEndian(hello.AsSpan(10), build.Length);
        build.CopyTo(hello, 14);
        _stream.Write(hello);
        _stream.Flush();

        byte[] head = new byte[14];
        _stream.ReadExactly(head);

        if (!head.AsSpan(0, 4).SequenceEqual(Magic) || head[4] != Version)
            throw new IOException("The peer did not say a wood Hello");

        int length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(10));

        if (length is < 0 or > MaxBuild)
            throw new IOException($"A Hello's build of {length} bytes");

        byte[] peerBuild = new byte[length];
        _stream.ReadExactly(peerBuild);
        _peer = new((Kind)head[5], Encoding.UTF8.GetString(peerBuild), BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(6)));

        if (!admitted.Contains(_peer.Kind))
            throw new IOException($"A connection of kind {head[5]} is not served here");
    }


    /// <summary>The next frame, or null where the stream ended cleanly
    /// between frames.</summary>
    public Frame Read()
    {
        byte[] head = new byte[HeaderSize];
        int got = _stream.Read(head);

        if (got == 0)
            return null;

        _stream.ReadExactly(head.AsSpan(got));
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(13));

        if (length > (uint)_own.MaxPayload)
            throw new IOException($"A frame of {length} bytes, past the {_own.MaxPayload} read here");

        byte[] payload = new byte[length];
        _stream.ReadExactly(payload);
        return new(new((FrameType)head[0], BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(1)), BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(9))), payload);
    }


    /// <summary>Calls a method, as a client; its answer comes back as a
    /// frame of the same id.</summary>
    public void Request(ulong id, uint method, byte[] payload) => Write(FrameType.Request, id, method, payload);


    /// <summary>Answers the call of the id.</summary>
    public void Reply(ulong id, byte[] payload) => Write(FrameType.Reply, id, 0, payload);


    /// <summary>Refuses the call of the id, with its words.</summary>
    public void Fault(ulong id, string words) => Write(FrameType.Fault, id, 0, Encoding.UTF8.GetBytes(words));


    private void Write(FrameType type, ulong id, uint method, byte[] payload)
    {
        if (payload.Length > _peer.MaxPayload)
            throw new IOException($"A frame of {payload.Length} bytes, past the {_peer.MaxPayload} the peer reads");

        byte[] head = new byte[HeaderSize];
        head[0] = (byte)type;
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(1), id);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(9), method);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(13), (uint)payload.Length);

        lock (_write)
        {
            _stream.Write(head);
            _stream.Write(payload);
            _stream.Flush();
        }
    }


    /// <summary>Closes the stream, which ends a waiting Read. Idempotent.</summary>
    public void Dispose() => _stream.Dispose();
}

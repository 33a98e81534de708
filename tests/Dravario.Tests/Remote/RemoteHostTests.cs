/*
 * Runs the remote host as RemoteModule starts it, announced under the name "test" in a registry
 * folder of the test's own. It is reached both as a Wood client through Connection and over a raw
 * Unix socket. A reply carries the id of its request, and a refusal comes back as a Fault frame
 * whose UTF-8 payload reads "kind: words". The raw socket sends a foreign greeting, an oversized
 * frame or nothing, and the tests check that other connections go on. They also check that Dispose
 * withdraws the announcement, its socket file and the agent files.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Dravario.One.Kernel;
using Dravario.One.Remote;
using Dravario.Proto.OneV1;
using Dravario.Wood;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.Remote;

/// The host as the program starts it, served over its Unix socket in a test's own registry folder.
public sealed class RemoteHostTests : IDisposable
{
    readonly TempFolder _temp = new();
    readonly ServiceProvider _kernel;
    readonly RemoteHost _host;

    /// <summary>
    /// Each test gets its own host and kernel, and Dispose tears them down.
    /// </summary>
    public RemoteHostTests() => (_kernel, _host) = Serve(new RemoteOptions(_temp.File("wood"), "test"));

    (ServiceProvider, RemoteHost) Serve(RemoteOptions options)
    {
        var services = new ServiceCollection();
        // ConfigureServices has to run before BuildServiceProvider, and Start after it, because
        // Start takes the built provider.
        services.AddKernel(_temp.File("app"), _temp.File("profiles"), One.Kernel.RemoteAccess.Off);
        var module = new RemoteModule(options);
        module.ConfigureServices(services);
        var kernel = services.BuildServiceProvider();
        module.Start(kernel);
        return (kernel, kernel.GetRequiredService<RemoteHost>());
    }

    public void Dispose()
    {
        // The host goes first, then the provider, and the temp folder last, because it holds the
        // registry and the socket file.
        _host.Dispose();
        _kernel.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// Single throws unless exactly one "test" service is announced.
    /// </summary>
    ServiceFile Found() => new Registry(_temp.File("wood")).List("test").Single();

    /// <summary>
    /// The Hello offers the host's own MaxPayload as this client's limit.
    /// </summary>
    Connection Dial() => Connection.Dial(Found(), Wood.Wood.Hello(Kind.Request, "tests", RemoteHost.MaxPayload));

    /// <summary>
    /// The id check confirms that a reply answers this request and no other.
    /// </summary>
    static Frame Call(Connection connection, ulong id, uint method, byte[] payload)
    {
        connection.Request(id, method, payload);
        var frame = connection.Read();
        Assert.Equal(id, frame.Header.Id);
        return frame;
    }

    /// <summary>
    /// A refusal must come as a Fault frame, and its payload is plain UTF-8.
    /// </summary>
    static string Words(Frame frame)
    {
        Assert.Equal(FrameType.Fault, frame.Header.Type);
        return Encoding.UTF8.GetString(frame.Payload.Span);
    }

    static AppInfo Info(Connection connection, ulong id)
    {
        var frame = Call(connection, id, (uint)OneMethod.Info, new Nothing().ToByteArray());
        Assert.Equal(FrameType.Reply, frame.Header.Type);
        return AppInfo.Parser.ParseFrom(frame.Payload.Span);
    }

    Socket Raw()
    {
        // The ten-second receive timeout turns a host that never closes into a failure instead of
        // a hang.
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 10_000 };
        socket.Connect(new UnixDomainSocketEndPoint(Found().Local));
        return socket;
    }

    static byte[] RawHello()
    {
        // Fourteen bytes: "WOOD", 1 at offset 4, the Request kind at 5, and 1 << 20 = 1048576 as a
        // little-endian int32 from offset 6.
        var hello = new byte[14];
        "WOOD"u8.CopyTo(hello);
        hello[4] = 1;
        hello[5] = (byte)Kind.Request;
        BinaryPrimitives.WriteInt32LittleEndian(hello.AsSpan(6), 1 << 20);
        return hello;
    }

    // Reads whatever the host still sends until it closes the connection; a close with bytes left
    // unread is a reset.
    static void AssertClosed(Socket socket)
    {
        var buffer = new byte[256];
        try
        {
            // Receive returns 0 at an orderly close; a reset lands in the catch below.
            while (socket.Receive(buffer) > 0) { }
        }
        catch (SocketException x) when (x.SocketErrorCode is SocketError.ConnectionReset) { }
    }

    [Fact]
    public void HandshakeAdmitsAWoodPeerAndDropsAnyOther()
    {
        Assert.Null(_host.Error);

        using (var stranger = Raw())
        {
            // An HTTP request in place of a Hello gets the connection closed.
            stranger.Send("GET / HTTP/1.1\r\n\r\n"u8);
            AssertClosed(stranger);
        }

        using var connection = Dial();
        var info = Info(connection, 7);
        // Product is the entry assembly's name.
        Assert.Equal(System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name, info.Product);
        Assert.NotNull(info.BuildHash);
    }

    [Fact]
    public void RefusalsComeBackAsTheirWords()
    {
        using var connection = Dial();
        var gone = Guid.NewGuid().ToString();

        // Every refusal starts with its kind, invalid or missing here, followed by the words.
        Assert.Equal("invalid: 'x' is no document id",
            Words(Call(connection, 1, (uint)OneMethod.Close, new CloseRequest { Id = "x" }.ToByteArray())));
        Assert.Equal($"missing: No open document {gone}",
            Words(Call(connection, 2, (uint)OneMethod.Save, new DocumentRequest { Id = gone }.ToByteArray())));
        Assert.Equal("invalid: No method 999", Words(Call(connection, 3, 999, [])));
        Assert.StartsWith("invalid: No document type 'nothing'",
            Words(Call(connection, 4, (uint)OneMethod.New, new NewRequest { Type = "nothing" }.ToByteArray())));
        // Refusal.Parse reads the kind back from that prefix.
        Assert.Equal(RefusalKind.Missing, Refusal.Parse($"missing: No open document {gone}").Kind);
    }

    [Fact]
    public void MalformedFramesEndNothingButTheirConnection()
    {
        using var connection = Dial();
        // A payload that is no message is refused, and the connection goes on.
        Assert.Matches("^[a-z]+: ", Words(Call(connection, 1, (uint)OneMethod.Open, [0xFF, 0xFF, 0xFF])));
        // The same connection still answers afterwards.
        Assert.Equal(FrameType.Reply, Call(connection, 2, (uint)OneMethod.GetSettings, []).Header.Type);

        // A frame longer than the host reads ends that connection alone.
        using (var raw = Raw())
        {
            raw.Send(RawHello());
            // A bare 17-byte header with the type at offset 0, the method at 9 and the declared
            // length at 13 set to uint.MaxValue.
            var frame = new byte[17];
            frame[0] = (byte)FrameType.Request;
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(9), (uint)OneMethod.Info);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(13), uint.MaxValue);
            raw.Send(frame);
            AssertClosed(raw);
        }

        // Both the earlier connection and a new one still work.
        Info(connection, 3);
        using var another = Dial();
        Info(another, 1);
    }

    [Fact]
    public void DisposeWithdrawsTheServiceAndClosesEveryConnection()
    {
        var service = Found();
        using var connection = Dial();
        Info(connection, 1);
        using var silent = Raw();
        // The silent peer's Hello never comes, so its handshake waits until the host closes it.
        Assert.True(SpinWait.SpinUntil(() => silent.Available > 0, 5000));

        _host.Dispose();

        // Dispose empties the registry, deletes the socket file, closes the silent peer and ends
        // the client, whose Read gives null.
        Assert.Empty(new Registry(_temp.File("wood")).List("test"));
        Assert.False(File.Exists(service.Local));
        AssertClosed(silent);
        Assert.Null(connection.Read());
    }

    [Fact]
    public void AgentFilesAreWrittenBesideTheAnnouncementAndRemovedWithIt()
    {
        // The wheel's bytes come from this stream factory, and the path is where it is written.
        var wheel = new Wheel(() => new MemoryStream([1, 2, 3]), _temp.File("wheel"));
        var (kernel, host) = Serve(new RemoteOptions(_temp.File("wood"), "agent", wheel));
        using (kernel)
        {
            Assert.NotNull(host.Agent);
            // The readme sits at the announcement's path with ".md" in place of its extension.
            Assert.Equal(System.IO.Path.ChangeExtension(Registry.PathOf(_temp.File("wood"), "agent", Environment.ProcessId), ".md"), host.Agent.Readme);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(host.Agent.Wheel));
            var readme = File.ReadAllText(host.Agent.Readme);
            Assert.Contains(host.Agent.Wheel, readme);
            Assert.Contains(host.Service.Local, readme);
            // No "{name}" placeholder is left unfilled.
            Assert.DoesNotMatch("{[a-z]+}", readme);

            host.Dispose();
            // Disposing the host removes the readme with the announcement.
            Assert.False(File.Exists(host.Agent.Readme));
        }
    }
}

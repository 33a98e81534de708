using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;


namespace Dravario.Wood;


/// <summary>Where a served process listens: its local endpoint, a Unix
/// socket in the registry's folder or a named pipe on Windows, and TCP on
/// an address where one is given.</summary>
public sealed class Listener : IDisposable
{
    private readonly CancellationTokenSource _closed = new();
    private readonly Socket _unix;
    private readonly Socket _tcp;
    private Task<Stream> _localAccept;
    private Task<Stream> _tcpAccept;


    /// <summary>Listens at once; TCP on <paramref name="tcp"/> at a port of
    /// the system's choosing where it is not null.</summary>
    public Listener(Registry registry, string name, IPAddress tcp)
    {
        Name = name;

        try
        {
            if (OperatingSystem.IsWindows())
                Local = $"wood-{name}-{Environment.ProcessId}";
            else
            {
                Local = Path.Combine(registry.Folder, $"{name}-{Environment.ProcessId}.sock");
                // A socket file left by a process that had the same id would refuse the bind.
                File.Delete(Local);
                _unix = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                _unix.Bind(new UnixDomainSocketEndPoint(Local));
                _unix.Listen();
            }

            if (tcp is not null)
            {
                _tcp = new(tcp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _tcp.Bind(new IPEndPoint(tcp, 0));
                _tcp.Listen();
                Port = ((IPEndPoint)_tcp.LocalEndPoint).Port;
            }
        }
        catch (Exception x)
        {
            Dispose();
            // A socket path longer than the system takes is refused as an argument; the caller
            // hears of it as the I/O failure it is.
            if (x is ArgumentException)
                throw new IOException(x.Message, x);
            throw;
        }
    }


    internal string Name { get; }

    internal string Local { get; }

    internal int Port { get; }


    /// <summary>Waits for the next connection on either endpoint. Null once
    /// disposed; throws nothing.</summary>
    public Stream Accept()
    {
        while (!_closed.IsCancellationRequested)
        {
            try
            {
                _localAccept ??= OperatingSystem.IsWindows() ? Pipe() : On(_unix);
                _tcpAccept ??= _tcp is null ? null : On(_tcp);
                Task<Stream>[] pending = _tcpAccept is null ? [_localAccept] : [_localAccept, _tcpAccept];
                Task<Stream> done = pending[Task.WaitAny(pending)];

                if (done == _localAccept)
                    _localAccept = null;
                else
                    _tcpAccept = null;

                return done.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // A connection that failed while being accepted is skipped; a closed listener ends
                // the loop.
            }
        }

        return null;
    }


    private static async Task<Stream> On(Socket socket) => new NetworkStream(await socket.AcceptAsync(), true);


    private async Task<Stream> Pipe()
    {
        NamedPipeServerStream pipe = new(Local, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        try
        {
            await pipe.WaitForConnectionAsync(_closed.Token);
            return pipe;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }


    /// <summary>Stops listening and removes the socket file. Idempotent.</summary>
    public void Dispose()
    {
        if (_closed.IsCancellationRequested)
            return;

        _closed.Cancel();
        _unix?.Dispose();
        _tcp?.Dispose();

        if (_unix is not null)
            try
            {
                File.Delete(Local);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
            }
    }
}

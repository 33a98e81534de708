using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;
using Dravario.Proto.OneV1;
using Dravario.Wood;
using Settings = Dravario.One.Kernel.Settings;
using RemoteAccess = Dravario.One.Kernel.RemoteAccess;


namespace Dravario.One.Remote;


/// <summary>Serves the remote services on its socket.</summary>
/// <remarks>
/// <para>Each connection has its own reader and its own serving thread, so
/// dispatch is serial per connection and a failure is an answer. Threads
/// blocked in wood unblock only when their streams close; nothing is
/// aborted.</para>
/// </remarks>
public sealed class RemoteHost : IDisposable
{
    /// <summary>The largest payload a message carries.</summary>
    public const int MaxPayload = 1 << 28;

    // What started this process, for the version it announces.
    private static readonly (string Name, string Version) _exe = Exe();
    private readonly IServiceProvider _kernel;
    private readonly RemoteOptions _options;
    private readonly IEnumerable<RemoteService> _services;
    private readonly Notices _notices;
    private readonly Dispatcher _dispatcher;
    private readonly string _build;
    private readonly HashSet<Served> _served;
    private readonly Lock _lock = new();
    private Listener _listener;
    private Thread _accepting;
    private string _path;


    /// <summary>Prepares the services for service. Serves in <see
    /// cref="Start"/>.</summary>
    public RemoteHost(IServiceProvider kernel, RemoteOptions options, IEnumerable<RemoteService> services, Notices notices)
    {
        _kernel = kernel;
        _options = options;
        _services = services;
        _notices = notices;
        _dispatcher = new();
        _build = (_exe.Name + " " + _exe.Version).Trim();
        _served = [];
    }


    /// <summary>The registry this host announced into, once serving.</summary>
    public Registry Registry { get; private set; }

    /// <summary>This host's announcement, once serving.</summary>
    public ServiceFile Service { get; private set; }

    /// <summary>Why the host served nothing, or <see langword="null"/>.</summary>
    public string Error { get; private set; }

    /// <summary>The fetch agent's files, once written. Removed with the
    /// service.</summary>
    public AgentFiles Agent { get; private set; }


    /// <summary>Maps the services and announces.</summary>
    public void Start()
    {
        foreach (RemoteService service in _services)
            service.Map(_kernel, _dispatcher);

        // Local answers this machine only; anything else asks for the network's reach.
        bool published = _kernel.GetRequiredService<Settings>().RemoteAccess == RemoteAccess.Network;

        try
        {
            Registry = new(_options.Folder);
            _listener = new(Registry, _options.Name, published ? IPAddress.Any : null);
            _path = Registry.Announce(_listener, _build);
            // The process id picks this process's own announcement out of every host listed under
            // the same name.
            Service = Registry.List(_options.Name).First(s => s.Pid == Environment.ProcessId);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or SocketException)
        {
            // A listener opened before the failure would otherwise hold its socket with nothing
            // accepting on it.
            _listener?.Dispose();
            _listener = null;
            Error = "The remote serves nothing: " + x.Message;
            _notices.Say(Error);
            return;
        }

        // A failure to write the agent's files costs only that, not the service.
        if (_options.Wheel is { } wheel)
            try
            {
                Agent = AgentFiles.Write(wheel, Registry, Service, _exe.Name, _exe.Version);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                _notices.Say("The agent's files were not written: " + x.Message);
            }

        _accepting = new(Accept) { IsBackground = true, Name = "remote" };
        _accepting.Start();
    }


    private static (string Name, string Version) Exe()
    {
        Assembly exe = Assembly.GetEntryAssembly();
        return exe is null ? ("", "") : (exe.GetName().Name ?? "", BuildStamp.Version(exe));
    }


    private void Accept()
    {
        // Copied once, since Dispose sets the field to null while this loop may still be running;
        // the loop ends when Accept returns null.
        Listener listener = _listener;

        while (listener.Accept() is { } dialed)
        {
            Served served = new(this, dialed);

            // Registered before starting, so a connection that ends at once finds itself in the
            // set to remove.
            lock (_lock)
                _served.Add(served);

            served.Start();
        }
    }


    private void Ended(Served served)
    {
        lock (_lock)
            _served.Remove(served);
    }


    /// <summary>Stops accepting and closes every connection. Joins the
    /// accept thread; connections close at once, their threads wind down
    /// beside it. Idempotent.</summary>
    public void Dispose()
    {
        Listener listener = _listener;

        if (listener is null)
            return;

        // Cleared first, so a second call returns at once and the accept thread keeps its own
        // copy.
        _listener = null;
        // The announcement and agent files go before the socket closes, so no client finds a path
        // to a host that is gone.
        Registry.Remove(_path);
        Agent?.Remove();
        listener.Dispose();
        // Joined before the set is copied, so no connection can be added after the copy is taken.
        _accepting.Join();

        Served[] served;

        lock (_lock)
            served = [.. _served];

        foreach (Served connection in served)
            connection.Dispose();
    }


    // A served connection: one reader, one server thread pulling calls from
    // a queue, one dispatcher behind both.
    private sealed class Served : IDisposable
    {
        private static readonly IReadOnlySet<Kind> Calls = new HashSet<Kind> { Kind.Request };
        private readonly CancellationTokenSource _gone = new();
        private readonly BlockingCollection<(ulong Id, uint Method, byte[] Payload)> _requests = [];
        private readonly RemoteHost _host;
        private readonly Stream _stream;
        private Connection _connection;
        private Thread _serving;


        public Served(RemoteHost host, Stream stream)
        {
            _host = host;
            _stream = stream;
        }


        public void Start() =>
            new Thread(Read) { IsBackground = true, Name = "read" }.Start();


        // Reads and hands off. Requests are kept for Serve; frames of any
        // other type are skipped.
        private void Read()
        {
            try
            {
                _connection = Connection.Accept(
                    _stream,
                    Dravario.Wood.Wood.Hello(Kind.Request, _host._build, MaxPayload),
                    Calls,
                    Timeout.InfiniteTimeSpan,
                    null);
                // The serving thread starts only once the handshake succeeds; before that there is
                // no connection to answer on.
                _serving = new(Serve) { IsBackground = true, Name = "serve" };
                _serving.Start();

                while (_connection.Read() is { } frame)
                {
                    if (frame.Header.Type is FrameType.Request)
                        _requests.Add((frame.Header.Id, frame.Header.Method, frame.Payload.ToArray()));
                }
            }
            catch (Exception x) when (x is IOException or TimeoutException or ObjectDisposedException)
            {
            }
            finally
            {
                // Completing the queue lets Serve drain what was already read and then leave its
                // loop.
                _requests.CompleteAdding();
                // Cancels any dispatch in progress, since its answer can no longer be delivered.
                _gone.Cancel();
                // A failed handshake never started Serve, so this thread must release the
                // connection itself.
                if (_serving is null)
                    Dispose();
            }
        }


        // Dispatches each request and answers it.
        private void Serve()
        {
            try
            {
                foreach ((ulong id, uint method, byte[] payload) in _requests.GetConsumingEnumerable())
                    Answer(id, method, payload);
            }
            catch (Exception x) when (x is IOException or ObjectDisposedException)
            {
            }
            finally
            {
                // Runs on every exit from Serve, so the host always forgets the connection.
                Dispose();
            }
        }


        private void Answer(ulong id, uint method, byte[] payload)
        {
            byte[] reply;

            try
            {
                reply = _host._dispatcher.Dispatch(method, payload, _gone.Token);
            }
            catch (RefusalException x)
            {
                _connection.Fault(id, x.Words);
                return;
            }
            catch (OperationCanceledException) when (_gone.IsCancellationRequested)
            {
                return;
            }
            catch (Exception x)
            {
                // Nothing thrown leaves this host.
                _connection.Fault(id, Refusal.Of(x).Words);
                return;
            }

            _connection.Reply(id, reply);
        }


        public void Dispose()
        {
            // Dispose may run from both the reader and the server thread and again from the host,
            // so each step must bear repeating.
            _gone.Cancel();
            _connection?.Dispose();
            // Closes a stream whose handshake never ended, which ends the read thread's wait.
            _stream.Dispose();
            _host.Ended(this);
        }
    }
}


/// <summary>The remote as a feature module: registers its options, its host
/// and the one service, and starts the host. The service name defaults to
/// <see cref="RemoteOptions.DefaultName"/> where no options were
/// given.</summary>
public sealed class RemoteModule : IFeatureModule
{
    private readonly RemoteOptions _options;


    /// <summary>Takes the options; defaults where none were given.</summary>
    public RemoteModule(RemoteOptions options = null)
    {
        _options = options;
    }


    /// <summary>The module's name: Remote.</summary>
    public string Name => "Remote";


    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services)
    {
        // Without given options the folder and wheel stay null and the name is DefaultName.
        services.AddSingleton(_options ?? new(null, RemoteOptions.DefaultName, null));
        services.AddSingleton<RemoteHost>();
        // Scoped, so each document scope gets its own instance tied to its own document.
        services.AddScoped<TickFailures>();
        services.AddSingleton(
            new RemoteService(
                (kernel, host) =>
                {
                    new OneService(kernel).Map(host);
                }));
    }


    /// <summary>Starts the remote's host.</summary>
    public void Start(IServiceProvider services)
    {
        services.GetRequiredService<RemoteHost>().Start();
    }
}

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Dravario.One.UI;

/// <summary>
/// The one running instance of an executable for this user: the first launch holds a lock file and
/// listens on a local socket beside it; a later launch hands its <see cref="LaunchInfo"/> over there and ends.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream _lock;
    private readonly Socket _listener;
    private readonly string _socket;
    private readonly Channel<LaunchInfo> _launches = Channel.CreateUnbounded<LaunchInfo>();
    private readonly CancellationTokenSource _stop = new();
    private int _disposed;

    private SingleInstance(FileStream @lock, Socket listener, string socket)
    {
        _lock = @lock;
        _listener = listener;
        _socket = socket;
        _ = Serve();
    }

    /// <summary>The launches handed over by later starts, in arrival order; completes on Dispose.</summary>
    public ChannelReader<LaunchInfo> Launches => _launches.Reader;

    /// <summary>
    /// The claim, or null once <paramref name="launch"/> went to the instance that holds it. The claim is
    /// keyed by the user and the executable, so other programs and users in <paramref name="folder"/> don't meet.
    /// </summary>
    public static SingleInstance? Claim(string folder, string? exePath, LaunchInfo launch, TimeSpan handover)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.UserName}|{exePath}")))[..16];
        var name = Path.Combine(folder, $"dravario-{key}");
        var deadline = DateTime.UtcNow + handover;
        while (true)
        {
            try
            {
                // FileShare.None is an exclusive lock, which the system drops when a holder dies.
                var held = new FileStream(name + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                File.Delete(name + ".sock");
                var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                listener.Bind(new UnixDomainSocketEndPoint(name + ".sock"));
                listener.Listen();
                return new(held, listener, name + ".sock");
            }
            catch (IOException) when (TryHand(name + ".sock", launch))
            {
                return null;
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // The holder is still starting, or just ending: try again.
                Thread.Sleep(100);
            }
        }
    }

    private static bool TryHand(string socket, LaunchInfo launch)
    {
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.Connect(new UnixDomainSocketEndPoint(socket));
            client.Send(JsonSerializer.SerializeToUtf8Bytes(launch));
            client.Shutdown(SocketShutdown.Send);
            // The holder closes once it has the launch.
            client.Receive(new byte[1]);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private async Task Serve()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptAsync(_stop.Token);
                using var stream = new NetworkStream(client);
                using var read = new MemoryStream();
                await stream.CopyToAsync(read, _stop.Token);
                try
                {
                    if (JsonSerializer.Deserialize<LaunchInfo>(read.ToArray()) is { } launch)
                        _launches.Writer.TryWrite(launch);
                }
                catch (JsonException)
                {
                    // Not a launch: whoever sent it gets nothing.
                }
            }
        }
        catch (Exception x) when (x is OperationCanceledException or ObjectDisposedException or SocketException or IOException)
        {
        }
    }

    /// <summary>Gives up the claim; it may be called more than once.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stop.Cancel();
        _listener.Dispose();
        File.Delete(_socket);
        _launches.Writer.TryComplete();
        _lock.Dispose();
    }
}

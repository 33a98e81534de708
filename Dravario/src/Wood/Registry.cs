using System.Diagnostics;
using System.IO;
using System.Text.Json;


namespace Dravario.Wood;


/// <summary>One served process's announcement: the name it serves under,
/// its process, where it listens and what build it is.</summary>
/// <param name="Local">The Unix socket's path, or the named pipe's name on
/// Windows.</param>
/// <param name="Port">The TCP port, or 0 where no TCP is served.</param>
public sealed record ServiceFile(string Name, int Pid, string Local, int Port, string Build);


/// <summary>The folder where served processes announce themselves, one
/// <c>{name}-{pid}.json</c> each, and where clients find them.</summary>
public sealed class Registry
{
    /// <summary>Opens the folder, made where missing; null means the user's
    /// own wood folder.</summary>
    public Registry(string folder)
    {
        Folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "wood");
        Directory.CreateDirectory(Folder);
    }


    /// <summary>The folder announced into.</summary>
    public string Folder { get; }


    /// <summary>The announcement's path of a name's process.</summary>
    public static string PathOf(string folder, string name, int pid) => Path.Combine(folder, $"{name}-{pid}.json");


    /// <summary>Announces this process as serving on the listener; returns the
    /// announcement's path.</summary>
    public string Announce(Listener listener, string build)
    {
        ServiceFile service = new(listener.Name, Environment.ProcessId, listener.Local, listener.Port, build);
        string path = PathOf(Folder, service.Name, service.Pid);
        // Written aside and moved, so a reader never finds half an announcement.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(service));
        File.Move(path + ".tmp", path, overwrite: true);
        return path;
    }


    /// <summary>The live processes announced under the name. Announcements
    /// left by processes that are gone, or unreadable, are skipped.</summary>
    public IEnumerable<ServiceFile> List(string name)
    {
        foreach (string path in Directory.EnumerateFiles(Folder, $"{name}-*.json"))
        {
            ServiceFile service;

            try
            {
                service = JsonSerializer.Deserialize<ServiceFile>(File.ReadAllText(path));
            }
            catch (Exception x) when (x is IOException or JsonException)
            {
                continue;
            }

            if (service?.Name == name && Alive(service.Pid))
                yield return service;
        }
    }


    private static bool Alive(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception x) when (x is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }


    /// <summary>Withdraws an announcement. Throws nothing.</summary>
    public void Remove(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
    }
}

using System.IO;
using System.Net;
using Dravario.Wood;

namespace Dravario.One.Remote;

/// <summary>
/// What a served service leaves for the agent that started it: the installer package
/// of the running build in its own folder, and one short README in the wood folder
/// that says how to reach the service and how to install from that package.
/// </summary>
public sealed class AgentFiles
{
    private AgentFiles(string wheel, string readme)
    {
        Wheel = wheel;
        Readme = readme;
    }

    public string Wheel { get; }
    public string Readme { get; }

    /// <summary>
    /// Writes the package under the name that carries the build's version, removes the
    /// READMEs of services that are no longer registered, and writes the README for
    /// this service.
    /// </summary>
    public static AgentFiles Write(Wheel wheel, Registry registry, ServiceFile service, string product, string version)
    {
        string file = WriteWheel(wheel, version);

        foreach (string other in Directory.EnumerateFiles(registry.Folder, $"{service.Name}-*.md"))
        {
            if (!File.Exists(Path.ChangeExtension(other, ".json")))
            {
                try { File.Delete(other); }
                catch (IOException) { }
            }
        }

        string readme = Path.ChangeExtension(Registry.PathOf(registry.Folder, service.Name, service.Pid), ".md");
        string text = Text(file, registry.Folder, service, product, version);

        string staging = readme + ".tmp";
        File.WriteAllText(staging, text);
        File.Move(staging, readme, overwrite: true);

        return new AgentFiles(file, readme);
    }

    /// <summary>
    /// The build's package under the name that carries its version, every other
    /// version's copy of it removed.
    /// </summary>
    private static string WriteWheel(Wheel wheel, string version)
    {
        Directory.CreateDirectory(wheel.Folder);

        string file = Path.Combine(wheel.Folder, $"dravario-{version}.zip");
        foreach (string other in Directory.EnumerateFiles(wheel.Folder, "dravario-*.zip"))
        {
            if (other != file)
            {
                File.Delete(other);
            }
        }

        using var bytes = new MemoryStream();
        using (var source = wheel.Open())
        {
            source.CopyTo(bytes);
        }
        byte[] held = bytes.ToArray();

        // Rewritten only when the bytes on disk differ from the build's own.
        if (!File.Exists(file) || !File.ReadAllBytes(file).AsSpan().SequenceEqual(held))
        {
            string staging = file + ".tmp";
            File.WriteAllBytes(staging, held);
            File.Move(staging, file, overwrite: true);
        }

        return file;
    }

    /// <summary>
    /// The README aimed at an agent that installs the service: how to reach it, what
    /// it offers, and how to install from the package's wheel.
    /// </summary>
    public static string Text(string wheel, string folder, ServiceFile service, string product, string version)
    {
        using Stream stream = typeof(AgentFiles).Assembly.GetManifestResourceStream("AgentReadme.md")!;

        using var reader = new StreamReader(stream);
        string endpoint = OperatingSystem.IsWindows()
            ? $"the named pipe `{service.Local}`"
            : $"the Unix socket `{service.Local}`";
        string getUv = OperatingSystem.IsWindows()
            ? $"$env:UV_INSTALL_DIR = \"$PWD\\uv\"; $env:UV_NO_MODIFY_PATH = \"1\"; irm https://astral.sh/uv/install.ps1 | iex; $env:Path = \"$PWD\\uv;$env:Path\""
            : "curl -LsSf https://astral.sh/uv/install.sh | UV_INSTALL_DIR=\"$PWD/uv\" UV_NO_MODIFY_PATH=1 sh; export PATH=\"$PWD/uv:$PATH\"";
        string setEnv = OperatingSystem.IsWindows()
            ? $"$env:UV_PYTHON_INSTALL_DIR = \"$PWD\\python\""
            : "export UV_PYTHON_INSTALL_DIR=\"$PWD/python\"";
        string network = service.Port > 0
            ? $"From another machine, `One(\"{Dns.GetHostName()}:{service.Port}\")` " +
              "reaches it over TCP, with no password asked; every path in a call is still this machine's."
            : "No TCP is served, so the script runs on this machine.";
        return reader.ReadToEnd()
            .Replace("{product}", product)
            .Replace("{version}", version)
            .Replace("{wheel}", wheel)
            .Replace("{folder}", folder)
            .Replace("{endpoint}", endpoint)
            .Replace("{getuv}", getUv)
            .Replace("{setenv}", setEnv)
            .Replace("{network}", network);
    }

    /// <summary>Removes the README, for a service at a clean exit.</summary>
    public void Remove()
    {
        try { File.Delete(Readme); }
        catch (IOException) { }
    }
}

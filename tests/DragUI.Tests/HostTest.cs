using System.Text;
using DragUI.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragUI.Tests;

/// <summary>
/// Starts the host on a fresh config folder, as the loader and the game do, and reads what it prints.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly StringBuilder _output = new();
    private readonly TextWriter _console = Console.Out;
    private bool _quit;

    protected string Folder { get; } = Directory.CreateTempSubdirectory("dragui-").FullName;
    protected Driver Host { get; private set; } = null!;

    /// <summary>Everything printed since the host started (log lines, chat and sent events).</summary>
    protected string Output => _output.ToString();

    protected HostTest() => Console.SetOut(new StringWriter(_output));

    /// <summary>Starts the host and waits until the UI is up.</summary>
    protected Driver Start(string server = "Test server", string? character = null, string product = "VRising")
    {
        // The meter's fight history outlives a world, and so a host in this process: each test starts without one.
        DragUI.Services.DamageMeter.Reset();
        Host = new Driver(Folder, server, character, product: product);
        Host.Wait(2.5);
        return Host;
    }

    protected void Quit()
    {
        if (_quit || Host == null) return;
        _quit = true;
        Host.Quit();
    }

    protected string Cfg => File.ReadAllText(Path.Combine(Folder, "beldelix.DragUI.cfg"));

    public void Dispose()
    {
        try { Quit(); }
        finally { Console.SetOut(_console); }
    }
}

using System.Diagnostics;

// Settings, services, registry values and cache folders are machine state the tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpdUp.Tests;

/// <summary>
/// A stand-in "game": Wine's ping.exe, running for a minute unless a test ends it sooner.
/// </summary>
internal sealed class Game : IDisposable
{
    public const string Name = "ping";

    public Process Process { get; } = Process.Start(
        new ProcessStartInfo("ping.exe", "-n 60 127.0.0.1") { RedirectStandardOutput = true })!;

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
    }
}

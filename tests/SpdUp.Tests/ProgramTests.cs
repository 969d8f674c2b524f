/*
 * Starts the built executable, sends commands through standard input and checks the printed output
 * and the saved settings file.
 */
using System.Diagnostics;

namespace SpdUp.Tests;

public class ProgramTests
{
    [Fact]
    public void CommandsRunThroughTheServicesAndExitSavesTheSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsTests.SettingsFile)!);
        // Pinning the ping target to loopback lets the bare ping command get a reply.
        File.WriteAllText(AppSettingsTests.SettingsFile, """{ "PingTarget": "127.0.0.1" }""");
        using var program = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SpdUp.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;

        // The final exit ends the loop, so ReadToEnd returns once the process closes its output.
        program.StandardInput.Write("mem\nping\nservices Spooler NoSuchService\nkill abc\nexit\n");
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();

        Assert.Contains("MB, load", output);
        Assert.Contains("Reply in", output);
        Assert.Contains("Spooler\tPrint Spooler\t", output);
        // An unknown service is listed with its own name as the display name and the status
        // NotFound.
        Assert.Contains("NoSuchService\tNoSuchService\tNotFound", output);
        Assert.Contains("Usage: kill PID", output);
        // The file held only PingTarget, so finding ServicesToStop in it shows that Save ran on
        // exit.
        Assert.Contains("ServicesToStop", File.ReadAllText(AppSettingsTests.SettingsFile));
    }
}

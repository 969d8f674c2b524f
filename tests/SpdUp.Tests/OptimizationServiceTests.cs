/*
 * Tests boost activation and deactivation against the Spooler service and a Game process, along
 * with the static priority and kill helpers.
 */
using System.Diagnostics;
using System.ServiceProcess;
using SpdUp.Models;
using SpdUp.Services;

namespace SpdUp.Tests;

public class OptimizationServiceTests
{
    [Fact]
    public async Task BoostStopsServicesRaisesTheGameAndDeactivationUndoesBoth()
    {
        // Spooler must be running so that boost has a service to stop and deactivation can be seen
        // restarting it.
        ServiceManagementService.StartService("Spooler");
        using var game = new Game();
        var optimization = new OptimizationService(new AppSettings { ServicesToStop = ["Spooler"] });
        bool deactivated = false;
        optimization.BoostDeactivated += () => deactivated = true;
        using var spooler = new ServiceController("Spooler");

        Assert.True((await optimization.ActivateBoostAsync(Game.Name)).Success);
        // The stop may finish after the call returns, so the test waits up to 15 seconds;
        // WaitForStatus throws on timeout.
        spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        game.Process.Refresh();
        Assert.Equal(ProcessPriorityClass.High, game.Process.PriorityClass);
        // A second activation, even with no process name, only reports that boost is already
        // active.
        Assert.Equal("Boost is already active.", (await optimization.ActivateBoostAsync()).Message);

        await optimization.DeactivateBoostAsync();
        spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        game.Process.Refresh();
        // Deactivation returns the game from High to Normal priority.
        Assert.Equal(ProcessPriorityClass.Normal, game.Process.PriorityClass);
        Assert.True(deactivated);
    }

    [Fact]
    public void SetProcessPriorityAndKillProcessActOnTheGame()
    {
        using var game = new Game();

        OptimizationService.SetProcessPriority(Game.Name, ProcessPriorityClass.BelowNormal);
        game.Process.Refresh();
        Assert.Equal(ProcessPriorityClass.BelowNormal, game.Process.PriorityClass);

        Assert.True(OptimizationService.KillProcess(game.Process.Id));
        Assert.True(game.Process.WaitForExit(10_000));
        // Killing a process that has already exited returns false.
        Assert.False(OptimizationService.KillProcess(game.Process.Id));
    }
}

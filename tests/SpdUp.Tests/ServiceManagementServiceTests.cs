/*
 * Tests service listing, stopping and starting using Spooler and a name that does not exist.
 */
using SpdUp.Services;

namespace SpdUp.Tests;

public class ServiceManagementServiceTests
{
    /// <summary>
    /// Reads a single service's status text through GetServiceList.
    /// </summary>
    private static string StatusOf(string name) => ServiceManagementService.GetServiceList([name])[0].Status;

    [Fact]
    public void GetServiceListKeepsCountAndOrderAndMarksUnknownNames()
    {
        var entries = ServiceManagementService.GetServiceList(["NoSuchService", "Spooler"]);

        // There is one entry per name, in the order given, unknown names included.
        Assert.Equal(["NoSuchService", "Spooler"], entries.Select(e => e.ServiceName));
        Assert.Equal("NotFound", entries[0].Status);
        Assert.NotEqual("NotFound", entries[1].Status);
    }

    [Fact]
    public void StopAndStartChangeTheStatusAndStoppingAStoppedServiceFails()
    {
        ServiceManagementService.StartService("Spooler");

        Assert.True(ServiceManagementService.StopService("Spooler"));
        Assert.Equal("Stopped", StatusOf("Spooler"));
        // Stopping a service that is already stopped returns false.
        Assert.False(ServiceManagementService.StopService("Spooler"));

        Assert.True(ServiceManagementService.StartService("Spooler"));
        Assert.Equal("Running", StatusOf("Spooler"));
    }
}

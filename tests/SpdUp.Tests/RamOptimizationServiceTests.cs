/*
 * Checks that a full cleanup trims at least one process, with Game running, and that the memory
 * figures fall in consistent ranges.
 */
using SpdUp.Services;

namespace SpdUp.Tests;

public class RamOptimizationServiceTests
{
    [Fact]
    public void FullCleanupTrimsProcessesAndMemoryStatusIsConsistent()
    {
        using var game = new Game();

        Assert.True(new RamOptimizationService().FullCleanup().TrimmedCount >= 1);

        var (totalMB, availMB, loadPercent) = RamOptimizationService.GetMemoryStatus();
        Assert.True(totalMB > 0);
        Assert.True(availMB <= totalMB);
        Assert.True(loadPercent <= 100);
    }
}

/*
 * Tests ping against loopback and an unresolvable name, and checks that restore brings the TCP
 * registry values back to their state before the first apply.
 */
using Microsoft.Win32;
using SpdUp.Services;

namespace SpdUp.Tests;

public class NetworkServiceTests
{
    [Fact]
    public async Task PingMeasuresLoopbackAndGivesMinusOneForAHostThatDoesNotResolve()
    {
        Assert.True(await NetworkService.PingAsync("127.0.0.1") >= 0);
        // An empty label fails to resolve on this machine, before any lookup leaves it.
        Assert.Equal(-1, await NetworkService.PingAsync("bad..host"));
    }

    [Fact]
    public void RestoreTcpSettingsUndoesApplyEvenAfterApplyingTwice()
    {
        // The test starts from a known state, with two values absent and TcpDelAckTicks set to 2.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", true)!;
        key.DeleteValue("TcpAckFrequency", false);
        key.DeleteValue("TCPNoDelay", false);
        key.SetValue("TcpDelAckTicks", 2, RegistryValueKind.DWord);
        var network = new NetworkService();

        network.ApplyTcpOptimizations();
        Assert.Equal(1, key.GetValue("TcpAckFrequency"));
        Assert.Equal(1, key.GetValue("TCPNoDelay"));
        Assert.Equal(0, key.GetValue("TcpDelAckTicks"));

        // Applying a second time before restoring checks that the recorded originals are not
        // overwritten by the optimized values.
        network.ApplyTcpOptimizations();
        network.RestoreTcpSettings();
        Assert.Null(key.GetValue("TcpAckFrequency"));
        Assert.Null(key.GetValue("TCPNoDelay"));
        Assert.Equal(2, key.GetValue("TcpDelAckTicks"));
    }
}

/*
 * Measures round-trip latency with ICMP echo and writes low-delay TCP values into the machine-wide
 * Tcpip registry keys, keeping the values it replaces so they can be put back.
 * ApplyTcpOptimizations routes every write through SetRegistryValueWithBackup, which fills
 * _previousRegValues; RestoreTcpSettings reads that dictionary to reset or delete each value and
 * then empties it. The backups live only in this instance's memory, so restoring works only on the
 * same object that applied the changes.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;
using SpdUp.Core;

namespace SpdUp.Services;

/// <summary>
/// Network latency monitoring and TCP/IP optimization for gaming.
/// </summary>
public sealed class NetworkService
{
    // ---------------------------------------------------------------
    // Ping / latency
    // ---------------------------------------------------------------
    public static async Task<long> PingAsync(string host = "8.8.8.8", int timeoutMs = 2000)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, timeoutMs);
            // A non-success status or any exception both yield -1; success gives the round trip in
            // milliseconds.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
        }
        catch
        {
            return -1;
        }
    }

    // ---------------------------------------------------------------
    // TCP optimization via registry (applied at system level)
    // ---------------------------------------------------------------
    private readonly Dictionary<string, object?> _previousRegValues = new();

    public void ApplyTcpOptimizations()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", true);
            // A missing key ends the method silently, while a write-open that is denied throws and
            // lands in the catch below.
            if (key is null) return;

            SetRegistryValueWithBackup(key, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                "TcpAckFrequency", 1, RegistryValueKind.DWord);
            SetRegistryValueWithBackup(key, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                "TCPNoDelay", 1, RegistryValueKind.DWord);
            // TcpDelAckTicks is set only on the root Parameters key, not on each interface.
            SetRegistryValueWithBackup(key, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                "TcpDelAckTicks", 0, RegistryValueKind.DWord);

            // Per-interface settings
            using var ifaceBase = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
            if (ifaceBase is not null)
            {
                foreach (string ifKey in ifaceBase.GetSubKeyNames())
                {
                    // The base key is opened read-only; each interface subkey is opened writable
                    // on its own, and one that cannot be opened is skipped.
                    using var ifSub = ifaceBase.OpenSubKey(ifKey, true);
                    if (ifSub is null) continue;
                    string path = $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{ifKey}";
                    SetRegistryValueWithBackup(ifSub, path, "TcpAckFrequency", 1, RegistryValueKind.DWord);
                    SetRegistryValueWithBackup(ifSub, path, "TCPNoDelay", 1, RegistryValueKind.DWord);
                }
            }

            Logger.Info("TCP gaming optimizations applied.");
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to apply TCP optimizations", ex);
        }
    }

    public void RestoreTcpSettings()
    {
        try
        {
            foreach (var (path, value) in _previousRegValues)
            {
                string[] parts = path.Split('|');
                // Keys are built as "path|valueName" by SetRegistryValueWithBackup; any entry that
                // does not split into exactly two parts is skipped.
                if (parts.Length != 2) continue;
                using var key = Registry.LocalMachine.OpenSubKey(parts[0], true);
                if (key is null) continue;
                // A null backup means the value did not exist before, so it is deleted, with false
                // keeping DeleteValue from throwing if it is already gone; SetValue without a kind
                // infers it from the stored object, so an int comes back as a DWORD.
                if (value is null)
                    key.DeleteValue(parts[1], false);
                else
                    key.SetValue(parts[1], value);
            }
            // Reached only after every entry is processed; if an exception stops the loop, all
            // backups stay for a later call.
            _previousRegValues.Clear();
            Logger.Info("TCP settings restored.");
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to restore TCP settings", ex);
        }
    }

    private void SetRegistryValueWithBackup(RegistryKey key, string keyPath, string valueName,
        object newValue, RegistryValueKind kind)
    {
        string compoundKey = $"{keyPath}|{valueName}";
        // Only the first original value is kept, so applying twice does not overwrite the backup
        // with the already-optimized value.
        if (!_previousRegValues.ContainsKey(compoundKey))
            _previousRegValues[compoundKey] = key.GetValue(valueName);
        key.SetValue(valueName, newValue, kind);
    }
}

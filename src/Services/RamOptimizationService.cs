using System.Runtime.InteropServices;
using SpdUp.Core;

namespace SpdUp.Services;

/// <summary>
/// Deep RAM cleaning: standby list purge, working-set trimming,
/// memory compression management.
/// </summary>
public sealed class RamOptimizationService
{
    /// <summary>
    /// Trim working sets of all processes (equivalent to "Empty Working Set").
    /// Forces Windows to page out rarely-used pages to disk/standby.
    /// </summary>
    public RamCleanupResult TrimWorkingSets()
    {
        int trimmedCount = 0;
        int failedCount = 0;
        int ownPid = Environment.ProcessId;

        foreach (var proc in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // Skips this process and PIDs 0 and 4, the System Idle and System processes, which
                // cannot be opened anyway.
                if (proc.Id == ownPid || proc.Id == 0 || proc.Id == 4)
                    continue;

                // 0x0500 combines PROCESS_QUERY_INFORMATION and PROCESS_SET_QUOTA, the rights
                // EmptyWorkingSet needs.
                IntPtr handle = NativeMethods.OpenProcess(0x0500u, false, proc.Id);
                if (handle == IntPtr.Zero)
                {
                    failedCount++;
                    continue;
                }

                try
                {
                    if (NativeMethods.EmptyWorkingSet(handle))
                        trimmedCount++;
                    else
                        failedCount++;
                }
                finally
                {
                    // Closed in finally so a handle never leaks even if EmptyWorkingSet throws.
                    NativeMethods.CloseHandle(handle);
                }
            }
            catch
            {
                failedCount++;
            }
            finally
            {
                proc.Dispose();
            }
        }
        Logger.Info($"Working-set trim complete: {trimmedCount} trimmed, {failedCount} skipped.");
        // StandbyPurged is always 0 here; FullCleanup fills it in.
        return new RamCleanupResult(trimmedCount, failedCount, 0);
    }

    /// <summary>
    /// Purge the standby (cached) memory list – the most impactful RAM
    /// cleaning operation.  Requires SeProfileSingleProcessPrivilege.
    /// </summary>
    public bool PurgeStandbyList()
    {
        try
        {
            NativeMethods.EnablePrivilege("SeProfileSingleProcessPrivilege");

            // Command 4 passed with information class 80 asks the kernel to purge the standby
            // list.
            int command = 4;
            int status = NativeMethods.NtSetSystemInformation(
                80,
                ref command,
                Marshal.SizeOf<int>());

            // A non-zero NTSTATUS, commonly a privilege failure when not elevated, is logged in
            // hex and reported as false.
            if (status == 0)
            {
                Logger.Info("Standby list purged successfully.");
                return true;
            }

            Logger.Warn($"NtSetSystemInformation returned NTSTATUS 0x{status:X8}");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to purge standby list", ex);
            return false;
        }
    }

    /// <summary>
    /// Full deep-clean: trim working sets then purge standby list.
    /// </summary>
    public RamCleanupResult FullCleanup()
    {
        // Trimming first pushes pages onto the standby list, which the purge then frees.
        var result = TrimWorkingSets();
        bool purged = PurgeStandbyList();
        return result with { StandbyPurged = purged ? 1 : 0 };
    }

    /// <summary>
    /// Get current memory usage in MB.
    /// </summary>
    public static (ulong totalMB, ulong availMB, uint loadPercent) GetMemoryStatus()
    {
        var mem = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        // dwLength must be set before the call or it fails; its return value is not checked, so a
        // failure yields zeros.
        NativeMethods.GlobalMemoryStatusEx(ref mem);
        return (mem.ullTotalPhys / (1024 * 1024),
                mem.ullAvailPhys / (1024 * 1024),
                mem.dwMemoryLoad);
    }
}

public record struct RamCleanupResult(int TrimmedCount, int FailedCount, int StandbyPurged);

/*
 * Declares P/Invoke signatures for memory status, process handles, working-set trimming, timer
 * resolution and NT system information, and enables one named privilege in the current process
 * token. EnablePrivilege opens the token, looks up the privilege's LUID, applies a single-entry
 * TOKEN_PRIVILEGES and closes the token in a finally block. Callers must set
 * MEMORYSTATUSEX.dwLength before calling GlobalMemoryStatusEx.
 */
using System.Runtime.InteropServices;

namespace SpdUp.Core;

/// <summary>
/// Win32 and NT calls used by the services.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// These are the token access rights needed to adjust privileges; they are OR-ed together when
    /// the token is opened.
    /// </summary>
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// This must hold the struct size before the call, or GlobalMemoryStatusEx fails: 2 uints
        /// plus 7 ulongs is 8 + 56 = 64 bytes.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        /// <summary>
        /// All the sizes that follow are in bytes.
        /// </summary>
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    // Pack 4 keeps the 8-byte LUID at offset 4, as in the Win32 struct.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// The Win32 type ends in a variable-length array; a count of 1 matches the single LUID and
        /// attributes pair held here.
        /// </summary>
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// This returns IntPtr.Zero on failure, and any handle it returns must be closed with
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("psapi.dll", SetLastError = true)]
    public static extern bool EmptyWorkingSet(IntPtr processHandle);

    /// <summary>
    /// The NT calls return an NTSTATUS, where 0 means success, and resolutions are in
    /// 100-nanosecond units.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution,
        out uint currentResolution);

    /// <summary>
    /// U1 marshals the flag as the one-byte BOOLEAN the NT call expects; true requests the
    /// resolution and false drops this process's request.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtSetTimerResolution(uint desiredResolution,
        [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);

    /// <summary>
    /// The length is the size in bytes of the int passed by reference, which is 4.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtSetSystemInformation(int systemInformationClass, ref int systemInformation,
        int systemInformationLength);

    /// <summary>
    /// This returns a pseudo-handle that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    /// <summary>
    /// A buffer length of 0 with null previous-state pointers means the old privilege state is not
    /// returned.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    /// <summary>
    /// Enables a privilege in this process's token; false when the token does not hold it.
    /// </summary>
    public static bool EnablePrivilege(string name)
    {
        // If the token cannot be opened there is no handle to close, so this returns before the
        // try block.
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
            return false;
        try
        {
            // An unknown privilege name returns false here, and the finally block still closes the
            // token.
            if (!LookupPrivilegeValue(null, name, out long luid)) return false;
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // The call also succeeds when the privilege is not held; the last error then tells.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }
}

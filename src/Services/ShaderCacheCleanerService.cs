/*
 * Deletes files under four cache and temp folders and reports how many files and bytes went. Every
 * public method runs the private CleanDirectory on one or more paths, summing its returned byte
 * count and letting it increment a file counter passed by ref. CleanDirectory does not throw:
 * per-file failures are skipped and a failure of the walk itself is logged, leaving the totals at
 * what was deleted so far.
 */
using System.IO;
using SpdUp.Core;

namespace SpdUp.Services;

/// <summary>
/// Cleans DirectX shader cache, GPU compile cache, and temp files.
/// </summary>
public static class ShaderCacheCleanerService
{
    /// <summary>
    /// Run all cache cleaners and return total freed bytes.
    /// </summary>
    public static ShaderCleanResult CleanAll()
    {
        long totalFreed = 0;
        int filesDeleted = 0;

        // Each path is cleaned independently, and a folder that does not exist adds 0 to both
        // totals.
        totalFreed += CleanDirectory(GetDirectXShaderCachePath(), ref filesDeleted);
        totalFreed += CleanDirectory(GetNvidiaShaderCachePath(), ref filesDeleted);
        totalFreed += CleanDirectory(GetWindowsTempPath(), ref filesDeleted);
        totalFreed += CleanDirectory(GetLocalTempPath(), ref filesDeleted);

        // Bytes are shown in MB with one decimal: 5,242,880 bytes logs as 5.0 MB.
        Logger.Info($"Shader cache clean: {filesDeleted} files, {totalFreed / (1024.0 * 1024):F1} MB freed.");
        return new ShaderCleanResult(filesDeleted, totalFreed);
    }

    public static ShaderCleanResult CleanDirectXCache()
    {
        long freed = 0;
        int count = 0;
        freed += CleanDirectory(GetDirectXShaderCachePath(), ref count);
        return new ShaderCleanResult(count, freed);
    }

    public static ShaderCleanResult CleanNvidiaCache()
    {
        long freed = 0;
        int count = 0;
        freed += CleanDirectory(GetNvidiaShaderCachePath(), ref count);
        return new ShaderCleanResult(count, freed);
    }

    public static ShaderCleanResult CleanTempFiles()
    {
        long freed = 0;
        int count = 0;
        freed += CleanDirectory(GetWindowsTempPath(), ref count);
        freed += CleanDirectory(GetLocalTempPath(), ref count);
        return new ShaderCleanResult(count, freed);
    }

    private static string GetDirectXShaderCachePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");

    private static string GetNvidiaShaderCachePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "DXCache");

    private static string GetWindowsTempPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");

    /// <summary>
    /// This is the current user's temp folder, taken from the TMP or TEMP environment variables,
    /// separate from the Windows Temp folder above.
    /// </summary>
    private static string GetLocalTempPath() =>
        Path.GetTempPath();

    private static long CleanDirectory(string path, ref int fileCount)
    {
        // A missing folder returns 0 without touching fileCount.
        if (!Directory.Exists(path)) return 0;
        long freed = 0;

        try
        {
            // Length is read before Delete but counted after it, so a file that cannot be deleted
            // counts toward neither freed bytes nor fileCount.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                // This catch covers only reading and deleting one file; an exception raised while
                // the walk moves on, such as a denied subdirectory, escapes to the outer catch and
                // ends cleaning of this folder.
                try
                {
                    var info = new FileInfo(file);
                    long length = info.Length;
                    info.Delete();
                    freed += length;
                    fileCount++;
                }
                catch { /* locked files etc. */ }
            }

            // Remove empty subdirectories
            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
                                .OrderByDescending(d => d.Length))
            {
                // Ordering by descending path length visits deeper folders first, e.g. ...\a\b
                // before ...\a, so a parent emptied by removing its child is then seen as empty
                // and removed too; the sort also collects the whole list before any deletion, and
                // the root folder itself is never removed.
                try
                {
                    // Only a folder with no files or subfolders left is deleted, since
                    // Directory.Delete without recursion throws on a non-empty folder.
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Error cleaning {path}: {ex.Message}");
        }

        return freed;
    }
}

public record struct ShaderCleanResult(int FilesDeleted, long BytesFreed)
{
    /// <summary>
    /// Divides by 1,048,576, so 3,145,728 bytes gives 3.0.
    /// </summary>
    public double MBFreed => BytesFreed / (1024.0 * 1024);
}

/*
 * Writes cache files of known sizes into the DirectX and NVIDIA cache folders under local
 * application data, then checks the cleaners' results and the removal of the folders.
 */
using SpdUp.Services;

namespace SpdUp.Tests;

public class ShaderCacheCleanerServiceTests
{
    private static readonly string _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Writes one zero-filled file of the given byte size into a "sub" folder and returns that
    /// folder's path.
    /// </summary>
    private static string WriteFile(string folder, int size)
    {
        string sub = Path.Combine(_localAppData, folder, "sub");
        Directory.CreateDirectory(sub);
        File.WriteAllBytes(Path.Combine(sub, "cache.bin"), new byte[size]);
        return sub;
    }

    [Fact]
    public void CleanersCountAndDeleteFilesAndRemoveEmptyFolders()
    {
        string directX = WriteFile("D3DSCache", 1000);
        string nvidia = WriteFile(@"NVIDIA\DXCache", 500);

        // One 1000-byte file was written, so the expected result is (1, 1000).
        Assert.Equal(new ShaderCleanResult(1, 1000), ShaderCacheCleanerService.CleanDirectXCache());
        // The emptied subfolder is removed as well as the file.
        Assert.False(Directory.Exists(directX));
        Assert.Equal(new ShaderCleanResult(1, 500), ShaderCacheCleanerService.CleanNvidiaCache());
        Assert.False(Directory.Exists(nvidia));

        // A non-recursive delete throws if the folder is not empty, so this step also checks that
        // the cleaner left the root empty. Cleaning a missing folder then gives the default
        // result.
        Directory.Delete(Path.Combine(_localAppData, "D3DSCache"));
        Assert.Equal(default, ShaderCacheCleanerService.CleanDirectXCache());
    }
}

/*
 * Checks AppSettings.Load and Save against the real settings file under local application data.
 */
using SpdUp.Models;

namespace SpdUp.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// ProgramTests uses the same path to prepare the file.
    /// </summary>
    internal static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpdUp", "settings.json");

    [Fact]
    public void LoadGivesDefaultsWithoutAFileOrForNullAndReadsOtherCasing()
    {
        string defaultTarget = new AppSettings().PingTarget;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // The folder is created first so File.Delete has a directory to work in; deleting an
        // absent file does nothing.
        File.Delete(SettingsFile);
        Assert.Equal(defaultTarget, AppSettings.Load().PingTarget);

        File.WriteAllText(SettingsFile, "null");
        Assert.Equal(defaultTarget, AppSettings.Load().PingTarget);

        // The lower-case key still loads, so property names are matched without regard to case.
        File.WriteAllText(SettingsFile, """{ "pingtarget": "127.0.0.1" }""");
        Assert.Equal("127.0.0.1", AppSettings.Load().PingTarget);
    }

    [Fact]
    public void ASavedServiceListReplacesTheDefaults()
    {
        new AppSettings { ServicesToStop = ["Spooler"] }.Save();

        Assert.Equal(["Spooler"], AppSettings.Load().ServicesToStop);
    }
}

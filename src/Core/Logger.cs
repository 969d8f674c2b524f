namespace SpdUp.Core;

/// <summary>
/// Console log: one line per entry with the time and level.
/// </summary>
public static class Logger
{
    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex.Message}");

    private static void Write(string level, string message) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
}

/*
 * Reads commands from standard input until exit or end of input, splits each into words and
 * dispatches it to the optimization, network, RAM, service and shader-cache services. Settings are
 * loaded once and saved after the loop ends.
 */
using System.Diagnostics;
using System.Text;
using SpdUp.Models;
using SpdUp.Services;

// One command per line from standard input; the services live for the whole run because
// unboost and tcp restore undo what this run's instances recorded.
Console.OutputEncoding = Encoding.UTF8;

// Settings are loaded first because OptimizationService takes them and ping falls back to their
// PingTarget.
var settings = AppSettings.Load();
var optimization = new OptimizationService(settings);
var network = new NetworkService();
var ram = new RamOptimizationService();

const string help = "Commands: boost [process], unboost, ram, mem, services [name ...], stop NAME, start NAME, "
    + "ping [host], tcp [restore], clean [directx|nvidia|temp], priority NAME LEVEL, kill PID, exit";

// ReadLine gives null at end of input, which ends the loop the same way exit does, so settings are
// still saved.
while (Console.ReadLine() is string line)
{
    // Repeated spaces collapse, so "  stop   Spooler" gives ["stop", "Spooler"]. An empty line
    // gives no words and the command "", which falls to the help text.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Only the command is lowercased; arguments keep their case, so "tcp RESTORE" prints the tcp
    // usage.
    string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
    string? arg = words.Length > 1 ? words[1] : null;
    if (command == "exit") break;

    switch (command)
    {
        case "boost":
            Console.WriteLine((await optimization.ActivateBoostAsync(arg)).Message);
            break;
        case "unboost":
            await optimization.DeactivateBoostAsync();
            break;
        case "ram":
            var cleanup = ram.FullCleanup();
            Console.WriteLine($"Trimmed {cleanup.TrimmedCount} processes, {cleanup.FailedCount} failed, "
                + $"standby list {(cleanup.StandbyPurged > 0 ? "purged" : "not purged")}.");
            break;
        case "mem":
            var (totalMB, availMB, loadPercent) = RamOptimizationService.GetMemoryStatus();
            Console.WriteLine($"Total {totalMB} MB, available {availMB} MB, load {loadPercent}%.");
            break;
        case "services":
            // With no argument this lists the known non-critical services. Otherwise every word
            // after the command is used: "services Spooler Foo" gives ["Spooler", "Foo"].
            IEnumerable<string> names = arg is null ? ServiceManagementService.KnownNonCriticalServices.Keys : words[1..];
            foreach (var entry in ServiceManagementService.GetServiceList(names))
                Console.WriteLine($"{entry.ServiceName}\t{entry.DisplayName}\t{entry.Status}\t{entry.Description}");
            break;
        // The when guard applies to both alternatives, and this case must come before the next
        // two, which use arg! on the assumption that it is set.
        case "stop" or "start" when arg is null:
            Console.WriteLine($"Usage: {command} NAME");
            break;
        case "stop":
            Console.WriteLine(ServiceManagementService.StopService(arg!) ? $"Stopped {arg}." : $"Could not stop {arg}.");
            break;
        case "start":
            Console.WriteLine(ServiceManagementService.StartService(arg!) ? $"Started {arg}." : $"Could not start {arg}.");
            break;
        case "ping":
            // A negative round trip means no reply.
            long roundTrip = await NetworkService.PingAsync(arg ?? settings.PingTarget);
            Console.WriteLine(roundTrip >= 0 ? $"Reply in {roundTrip} ms." : "No reply.");
            break;
        // These tcp cases are tried in order: no argument applies the optimizations, "restore"
        // undoes them, and anything else prints usage.
        case "tcp" when arg is null:
            network.ApplyTcpOptimizations();
            break;
        case "tcp" when arg == "restore":
            network.RestoreTcpSettings();
            break;
        case "tcp":
            Console.WriteLine("Usage: tcp [restore]");
            break;
        case "clean":
            // An unrecognised argument maps to null, which prints the usage line instead of a
            // result.
            ShaderCleanResult? cleaned = arg switch
            {
                null => ShaderCacheCleanerService.CleanAll(),
                "directx" => ShaderCacheCleanerService.CleanDirectXCache(),
                "nvidia" => ShaderCacheCleanerService.CleanNvidiaCache(),
                "temp" => ShaderCacheCleanerService.CleanTempFiles(),
                _ => null,
            };
            Console.WriteLine(cleaned is { } result
                ? $"Deleted {result.FilesDeleted} files, freed {result.MBFreed:F1} MB."
                : "Usage: clean [directx|nvidia|temp]");
            break;
        // Exactly a name and a level are required; extra words also print usage.
        case "priority" when words.Length != 3:
            Console.WriteLine("Usage: priority NAME LEVEL");
            break;
        case "priority":
            // TryParse also accepts numbers such as "999" that name no level, and IsDefined
            // rejects those. The true argument makes names case-insensitive.
            if (Enum.TryParse(words[2], true, out ProcessPriorityClass level) && Enum.IsDefined(level))
                OptimizationService.SetProcessPriority(words[1], level);
            else
                Console.WriteLine("Levels: " + string.Join(", ", Enum.GetNames<ProcessPriorityClass>()));
            break;
        case "kill":
            // A missing argument makes TryParse fail, so a bare "kill" prints usage.
            if (int.TryParse(arg, out int pid))
                Console.WriteLine(OptimizationService.KillProcess(pid) ? $"Killed {pid}." : $"Could not kill {pid}.");
            else
                Console.WriteLine("Usage: kill PID");
            break;
        default:
            Console.WriteLine(help);
            break;
    }
}

// Saving on the way out leaves settings.json for the user to edit after the first run.
settings.Save();

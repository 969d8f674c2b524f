/*
 * Lists, stops and starts Windows services by name through ServiceController, with a fixed table
 * of names and descriptions that GetServiceList uses for its Description field. Every method
 * catches its own exceptions: listing turns a failing name into a NotFound entry, and stopping or
 * starting reports failure as false after logging. Stop and start act only from the matching
 * settled state and then wait up to 15 seconds for the change.
 */
using System.ServiceProcess;
using SpdUp.Core;
using SpdUp.Models;

namespace SpdUp.Services;

/// <summary>
/// Manages Windows services: list, start, stop – with gaming presets.
/// </summary>
public static class ServiceManagementService
{
    // Known non-essential services that can be safely stopped for gaming
    public static readonly Dictionary<string, string> KnownNonCriticalServices = new()
    {
        ["SysMain"]             = "Superfetch / SysMain – pre-loads apps into RAM",
        ["WSearch"]             = "Windows Search indexing",
        ["DiagTrack"]           = "Connected User Experiences and Telemetry",
        ["TabletInputService"]  = "Touch Keyboard and Handwriting Panel",
        ["MapsBroker"]          = "Downloaded Maps Manager",
        ["PcaSvc"]              = "Program Compatibility Assistant",
        ["wisvc"]               = "Windows Insider Service",
        ["WbioSrvc"]            = "Windows Biometric Service",
        ["Fax"]                 = "Fax service",
        ["XblAuthManager"]      = "Xbox Live Auth Manager",
        ["XblGameSave"]         = "Xbox Live Game Save",
        ["XboxNetApiSvc"]       = "Xbox Live Networking Service",
    };

    public static List<ServiceEntry> GetServiceList(IEnumerable<string> serviceNames)
    {
        var result = new List<ServiceEntry>();
        foreach (string name in serviceNames)
        {
            try
            {
                // Reading DisplayName or Status queries the service, and a failure there falls
                // through to the NotFound entry.
                using var sc = new ServiceController(name);
                // The description lookup uses the name as passed with the dictionary's
                // case-sensitive default comparer, so "sysmain" gets an empty description.
                result.Add(new ServiceEntry
                {
                    ServiceName = sc.ServiceName,
                    DisplayName = sc.DisplayName,
                    Status = sc.Status.ToString(),
                    Description = KnownNonCriticalServices.GetValueOrDefault(name, ""),
                });
            }
            catch
            {
                // Output keeps one entry per input name, in input order, whether or not the
                // service exists.
                result.Add(new ServiceEntry
                {
                    ServiceName = name,
                    DisplayName = name,
                    Status = "NotFound",
                });
            }
        }
        return result;
    }

    public static bool StopService(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // A service in any state other than Running, including one already stopping, returns
            // false without any action.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                // WaitForStatus throws on timeout, so a slow service makes the method log and
                // return false even though the stop was already requested.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                Logger.Info($"Stopped service: {serviceName}");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to stop {serviceName}", ex);
        }
        return false;
    }

    public static bool StartService(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
                // As in StopService, a service slow to reach Running yields false after Start was
                // already issued.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                Logger.Info($"Started service: {serviceName}");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to start {serviceName}", ex);
        }
        return false;
    }
}

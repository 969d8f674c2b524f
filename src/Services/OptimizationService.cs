/*
 * Runs a reversible boost: ActivateBoostAsync cleans RAM, stops the services named in the
 * settings, raises a named game's priority and requests a finer system timer, recording what it
 * changed in its fields. DeactivateBoostAsync reads those fields to undo the timer, service and
 * priority changes, then clears them. The _isBoosted flag gates both calls, so a second activation
 * is refused and a deactivation without an active boost does nothing. The heavy steps run on the
 * thread pool but are awaited one after another, so the shared messages list and fields are never
 * touched by two steps at once.
 */
using System.Diagnostics;
using System.ServiceProcess;
using SpdUp.Core;
using SpdUp.Models;

namespace SpdUp.Services;

/// <summary>
/// One-click gaming optimization, FPS boost, and process management.
/// </summary>
public sealed class OptimizationService
{
    private readonly AppSettings _settings;
    private readonly RamOptimizationService _ramService = new();
    /// <summary>
    /// Timer resolution read just before the boost, in the 100-nanosecond units the native call
    /// reports; it is written back only when _timerResolutionChanged is true.
    /// </summary>
    private uint _previousTimerResolution;
    private bool _timerResolutionChanged;
    /// <summary>
    /// Holds only services this instance found running and stopped, so deactivation restarts those
    /// and not ones that were already stopped.
    /// </summary>
    private readonly List<string> _stoppedServices = new();
    private string? _boostedProcessName;
    private bool _isBoosted;

    public bool IsBoosted => _isBoosted;
    public string? BoostedProcessName => _boostedProcessName;
    public event Action<string>? BoostActivated;
    public event Action? BoostDeactivated;

    public OptimizationService(AppSettings settings)
    {
        _settings = settings;
    }

    // ---------------------------------------------------------------
    // One-Click Gaming Boost
    // ---------------------------------------------------------------
    public async Task<BoostResult> ActivateBoostAsync(string? gameProcessName = null)
    {
        // A refused second call returns Success false and changes nothing.
        if (_isBoosted) return new BoostResult(false, "Boost is already active.");

        var messages = new List<string>();

        try
        {
            // Enable privileges
            NativeMethods.EnablePrivilege("SeDebugPrivilege");
            NativeMethods.EnablePrivilege("SeIncreaseBasePriorityPrivilege");
            NativeMethods.EnablePrivilege("SeProfileSingleProcessPrivilege");

            // 1. Deep RAM cleanup
            await Task.Run(() =>
            {
                var ram = _ramService.FullCleanup();
                // FullCleanup sets StandbyPurged to 1 or 0, so any positive value reads as OK.
                messages.Add($"RAM: trimmed {ram.TrimmedCount} processes, standby purge {(ram.StandbyPurged > 0 ? "OK" : "skipped")}.");
            });

            // 2. Stop non-essential services
            await Task.Run(() =>
            {
                foreach (string svcName in _settings.ServicesToStop)
                {
                    try
                    {
                        using var sc = new ServiceController(svcName);
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            // Stop only requests the stop; it does not wait for the service to
                            // reach Stopped.
                            sc.Stop();
                            _stoppedServices.Add(svcName);
                            messages.Add($"Stopped service: {sc.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Could not stop {svcName}: {ex.Message}");
                    }
                }
            });

            // 3. Set game process priority
            if (!string.IsNullOrEmpty(gameProcessName))
            {
                // The name is recorded whether or not a process matches, so deactivation always
                // tries to reset it.
                _boostedProcessName = gameProcessName;
                await Task.Run(() => SetProcessPriority(gameProcessName, ProcessPriorityClass.High));
                messages.Add($"Set {gameProcessName} to HIGH priority.");
            }

            // 4. Increase system timer resolution
            await Task.Run(() =>
            {
                // The third out value, the current resolution, is saved as the restore target.
                NativeMethods.NtQueryTimerResolution(out _, out uint maxRes, out _previousTimerResolution);
                // The units are 100 ns, so 5000 requests 0.5 ms; true sets the request rather than
                // releasing it, and an NTSTATUS of 0 marks success.
                int result = NativeMethods.NtSetTimerResolution(5000, true, out _);
                _timerResolutionChanged = result == 0;
                if (_timerResolutionChanged)
                    messages.Add("Timer resolution set to 0.5 ms.");
            });

            // The flag is set only after every step has returned; an exception jumps to the catch
            // with _isBoosted still false.
            _isBoosted = true;
            // Subscribers get the step messages joined by newlines, the same text returned in
            // BoostResult.
            BoostActivated?.Invoke(string.Join("\n", messages));
            Logger.Info("Boost activated: " + string.Join(" | ", messages));
            return new BoostResult(true, string.Join("\n", messages));
        }
        catch (Exception ex)
        {
            Logger.Error("Boost activation failed", ex);
            return new BoostResult(false, $"Error: {ex.Message}");
        }
    }

    public async Task DeactivateBoostAsync()
    {
        if (!_isBoosted) return;

        try
        {
            // Restore timer resolution
            if (_timerResolutionChanged)
            {
                // The flag is cleared whatever this call returns, so the timer is restored at most
                // once per boost.
                NativeMethods.NtSetTimerResolution(_previousTimerResolution, true, out _);
                _timerResolutionChanged = false;
                Logger.Info("Timer resolution restored.");
            }

            // Restart stopped services
            await Task.Run(() =>
            {
                foreach (string svcName in _stoppedServices)
                {
                    try
                    {
                        using var sc = new ServiceController(svcName);
                        // Only services still in the Stopped state are started; one still stopping
                        // or already running is left alone, and the list is cleared either way.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                            Logger.Info($"Restarted service: {sc.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Could not restart {svcName}: {ex.Message}");
                    }
                }
                _stoppedServices.Clear();
            });

            // Reset process priority
            if (_boostedProcessName is not null)
            {
                // Every instance of the name goes back to Normal, not to whatever class it had
                // before the boost.
                await Task.Run(() => SetProcessPriority(_boostedProcessName, ProcessPriorityClass.Normal));
                _boostedProcessName = null;
            }

            _isBoosted = false;
            BoostDeactivated?.Invoke();
            Logger.Info("Boost deactivated – all settings restored.");
        }
        catch (Exception ex)
        {
            Logger.Error("Boost deactivation error", ex);
        }
    }

    // ---------------------------------------------------------------
    // Process priority & management
    // ---------------------------------------------------------------
    public static void SetProcessPriority(string processName, ProcessPriorityClass priority)
    {
        // GetProcessesByName takes the name without the .exe extension and returns every running
        // instance; a name with no match does nothing.
        foreach (var proc in Process.GetProcessesByName(processName))
        {
            try
            {
                proc.PriorityClass = priority;
                Logger.Info($"Set {processName} (PID {proc.Id}) priority to {priority}.");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Cannot set priority for {processName}: {ex.Message}");
            }
            finally
            {
                // Each Process object is disposed whether or not its priority change succeeded.
                proc.Dispose();
            }
        }
    }

    public static bool KillProcess(int pid)
    {
        try
        {
            // A PID with no running process throws here and the method returns false.
            using var proc = Process.GetProcessById(pid);
            // Read before Kill: an exited process has no name to read.
            string name = proc.ProcessName;
            // Passing entireProcessTree ends the process's descendants as well.
            proc.Kill(entireProcessTree: true);
            Logger.Info($"Killed process {name} (PID {pid}).");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to kill PID {pid}", ex);
            return false;
        }
    }
}

/// <summary>
/// Success is false for a refused or failed activation; Message holds either the joined step
/// messages or the error text.
/// </summary>
public record BoostResult(bool Success, string Message);

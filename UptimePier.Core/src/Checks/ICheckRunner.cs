using UptimePier.Core.Model;

namespace UptimePier.Core.Checks;

/// <summary>Runs one check against one device; can be swapped for a fake in tests.</summary>
public interface ICheckRunner
{
    /// <summary>
    /// nowUtc is passed in so tests can set the time.
    /// </summary>
    Task<CheckResult> RunAsync(Device device, CheckDef check, DateTime nowUtc, CancellationToken ct);
}

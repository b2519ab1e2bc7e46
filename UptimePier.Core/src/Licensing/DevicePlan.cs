using SOLMEVIO.Tools;

namespace UptimePier.Core.Licensing;

/// <summary>How many enabled devices the edition checks; the rest stay unchecked, never deleted.</summary>
public static class DevicePlan
{
    public const int FreeDevices = 10;
    private const int SmallestPlan = 250;

    /// <summary>10 in the free edition; with a license the plan's number from its "devices" feature
    /// (250, 1,000 or 5,000), the smallest plan when the license names none.</summary>
    public static int? Current()
    {
        if (!AppLicense.IsPaidEdition) return FreeDevices;
        return int.TryParse(LicenseManager.GetFeature("devices"), out int n) && n > 0 ? n : SmallestPlan;
    }

    /// <summary>null within the allowance (or with no limit); otherwise the sentence for the operator.
    /// MonitorEngine recognises it by its start, "The free edition" or "Your plan".</summary>
    public static string? Problem(int? limit, int enabledCount)
    {
        if (limit is not int max || enabledCount <= max) return null;
        int over = enabledCount - max;
        return max == FreeDevices
            ? $"The free edition checks {max} enabled devices: {over} more stay unchecked. Start the free trial or activate a license to check them all."
            : $"Your plan covers {max} enabled devices: {over} more stay unchecked. A larger plan covers them.";
    }
}

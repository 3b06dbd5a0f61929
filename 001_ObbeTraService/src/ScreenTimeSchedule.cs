namespace ObbeTra.Service;

/// <summary>
/// ONE classification decision — shared by the enforcers and the
/// time-block report — so "when is screen time blocked" cannot diverge.
/// </summary>
public static class ScreenTimeSchedule
{
    public static string Classify(DevicePolicy policy, DateTime nowLocal)
    {
        var lim = policy.Limits;
        // Order sets the reported label when several rules match: after-tasks, then entertainment,
        // then sleep.
        if (lim.TravelMode) return "none";   // the global mode beats every schedule
        // Being locked by pending tasks blocks at all times, whatever the time window says.
        if (lim.ScreenTimeEnabled && lim.EntertainmentGateEnabled && policy.EntertainmentLocked) return "after-tasks";
        if (lim.ScreenTimeEnabled && lim.EntertainmentWindowEnabled &&
            !ScheduleWindow.Contains(nowLocal, lim.EntertainmentWindowStart, lim.EntertainmentWindowEnd))
            return "entertainment";
        if (lim.BedtimeEnabled && ScheduleWindow.Contains(nowLocal, lim.Bedtime, lim.WakeTime)) return "sleep";
        return "none";
    }

    public static bool IsBlocking(DevicePolicy policy, DateTime nowLocal) =>
        Classify(policy, nowLocal) != "none";
}

namespace ObbeTra.Service;

/// <summary>
/// "HH:mm" local-time window helpers. Kept Windows-free (pure DateTime math).
/// </summary>
public static class ScheduleWindow
{
    /// <summary>
    /// Parses "HH:mm" (0-23:0-59). Null/blank/malformed → (false, 0); never throws.
    /// </summary>
    public static bool TryParseMinutes(string? hhmm, out int minutes)
    {
        minutes = 0;
        if (string.IsNullOrWhiteSpace(hhmm)) return false;
        var parts = hhmm.Split(':');
        if (parts.Length != 2) return false;
        // int.TryParse accepts forms like "7" or " 07", so "7:5" parses as 07:05.
        if (!int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return false;
        if (h < 0 || h > 23 || m < 0 || m > 59) return false;
        // Example: "21:30" → 21*60+30 = 1290.
        minutes = h * 60 + m;
        return true;
    }

    /// <summary>Half-open [start, end); wraps midnight when start &gt; end; start == end is empty.</summary>
    public static bool Contains(int nowMinutes, int startMinutes, int endMinutes)
    {
        if (startMinutes == endMinutes) return false;            // empty window
        // Example: 22:00–07:00 (1320, 420) contains 23:00 (1380) and 06:59 (419), but not 07:00.
        return startMinutes < endMinutes
            ? nowMinutes >= startMinutes && nowMinutes < endMinutes
            : nowMinutes >= startMinutes || nowMinutes < endMinutes;   // wraps midnight
    }

    public static bool Contains(DateTime now, string? startHhmm, string? endHhmm)
    {
        // An unparsable end means the window never matches. For the entertainment window, Classify
        // then treats every minute as outside it.
        if (!TryParseMinutes(startHhmm, out var start) || !TryParseMinutes(endHhmm, out var end)) return false;
        // Seconds are ignored; the window changes on whole minutes.
        return Contains(now.Hour * 60 + now.Minute, start, end);
    }
}

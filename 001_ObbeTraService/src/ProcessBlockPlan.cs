namespace ObbeTra.Service;

/// <summary>A running process as the sweep sees it; Name is already normalised.</summary>
public readonly record struct ProcessInfo(int Pid, string Name);

/// <summary>Pure decision of which processes a sweep ends.</summary>
public static class ProcessBlockPlan
{
    /// <summary>
    /// Windows' own processes, and the tray and the setup, so a block never closes the desktop or
    /// the notices that explain it.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultCriticalAllowlist = new HashSet<string>(StringComparer.Ordinal)
    {
        "system", "idle", "registry", "memory compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "lsaiso", "svchost", "fontdrvhost", "dwm", "explorer", "sihost",
        "ctfmon", "conhost", "taskhostw", "runtimebroker", "searchhost", "startmenuexperiencehost",
        "shellexperiencehost", "textinputhost", "logonui", "userinit", "spoolsv", "audiodg",
        "dllhost", "wudfhost", "msmpeng", "securityhealthservice", "obdanortray", "obdanorsetup",
    };

    /// <summary>"C:\Apps\Chrome.EXE " → "chrome".</summary>
    public static string NormalizeOne(string? name)
    {
        var n = Path.GetFileName((name ?? "").Trim().Replace('\\', '/')).ToLowerInvariant();
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }

    public static IReadOnlyList<ProcessInfo> Decide(IEnumerable<ProcessInfo> snapshot, PolicyContent content,
        IReadOnlySet<string> critical, string self)
    {
        if (!content.Enabled) return Array.Empty<ProcessInfo>();
        var listed = (content.AppWhitelist ? content.AllowedApps : content.BlockedApps)
            .Select(NormalizeOne).ToHashSet(StringComparer.Ordinal);
        return snapshot
            .Where(p => p.Name != self && !critical.Contains(p.Name))
            .Where(p => content.AppWhitelist ? !listed.Contains(p.Name) : listed.Contains(p.Name))
            .ToList();
    }
}

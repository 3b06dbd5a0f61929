namespace ObbeTra.Service;

/// <summary>The policy the parent pushes for this device (GET /device/policy, camelCase JSON).</summary>
public sealed class DevicePolicy
{
    public PolicyContent Content { get; set; } = new();
    public PolicyLimits Limits { get; set; } = new();
    /// <summary>Tasks are still pending, so the entertainment gate stays shut.</summary>
    public bool EntertainmentLocked { get; set; }
}

public sealed class PolicyContent
{
    public bool Enabled { get; set; }
    /// <summary>On: only AllowedApps may run. Off: BlockedApps are closed.</summary>
    public bool AppWhitelist { get; set; }
    public List<string> BlockedApps { get; set; } = new();
    public List<string> AllowedApps { get; set; } = new();
    public bool WebAdultFilter { get; set; }
    public List<string> AllowDomains { get; set; } = new();
    public List<string> DenyDomains { get; set; } = new();
}

/// <summary>Screen-time limits; times are local "HH:mm".</summary>
public sealed class PolicyLimits
{
    public bool TravelMode { get; set; }
    public bool ScreenTimeEnabled { get; set; }
    public bool EntertainmentGateEnabled { get; set; }
    public bool EntertainmentWindowEnabled { get; set; }
    public string? EntertainmentWindowStart { get; set; }
    public string? EntertainmentWindowEnd { get; set; }
    public bool BedtimeEnabled { get; set; }
    public string? Bedtime { get; set; }
    public string? WakeTime { get; set; }
}

public enum WebAction { ForwardDirect, ForwardFiltered, Block }

namespace ObbeTra.Service;

/// <summary>One enforcement layer: applies a pushed policy, and removes what it set on teardown.</summary>
public interface IPolicyEnforcer
{
    Task ApplyAsync(DevicePolicy policy, CancellationToken ct);
    Task TeardownAsync(CancellationToken ct);
}

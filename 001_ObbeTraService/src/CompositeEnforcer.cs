using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// Applies every wired enforcement layer for a policy in order, and tears them
/// all down in reverse. A failure in one layer is logged but does not abort the
/// others — partial enforcement beats none at all.
/// </summary>
public sealed class CompositeEnforcer : IPolicyEnforcer
{
    private readonly IReadOnlyList<IPolicyEnforcer> _layers;
    private ILogger<CompositeEnforcer> _log;

    public CompositeEnforcer(IEnumerable<IPolicyEnforcer> layers, ILogger<CompositeEnforcer> log)
    {
        _log = log;
        _layers = layers.ToList();
    }

    public async Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        foreach (var layer in _layers)
            await SafeRun(() => layer.ApplyAsync(policy, ct), layer, "apply");
    }

    public async Task TeardownAsync(CancellationToken ct)
    {
        // Layers are torn down in reverse of apply order, so later layers that may rely on earlier
        // ones are removed first.
        for (int i = _layers.Count - 1; i >= 0; i--)
            await SafeRun(() => _layers[i].TeardownAsync(ct), _layers[i], "teardown");
    }

    private async Task SafeRun(Func<Task> action, IPolicyEnforcer layer, string phase)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogError(ex, "Enforcement layer {Layer} failed during {Phase}.", layer.GetType().Name, phase);
        }
    }
}

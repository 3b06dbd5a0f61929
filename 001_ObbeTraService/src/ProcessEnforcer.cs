using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// SYSTEM-context app blocking. Every <see cref="SweepInterval"/>, while the
/// effective app gate is on (from the policy content, or forced by a blocking
/// screen-time schedule), the processes chosen by
/// <see cref="ProcessBlockPlan.Decide"/> are terminated.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessEnforcer : IPolicyEnforcer, IDisposable
{
    /// <summary>
    /// Short enough that a blocked app relaunched by the user is closed within about three seconds;
    /// also the retry delay for a skipped sweep.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(3);

    private readonly ILogger<ProcessEnforcer> _log;
    private readonly BlockState _blockState;
    private readonly string _selfName;
    private readonly Timer _sweepTimer;

    // Swapped wholesale on every ApplyAsync while the interval-driven sweep
    // callback reads it concurrently — a plain mutable field gave the SYSTEM
    // sweep no happens-before edge to the new policy.
    private volatile Target _target = Target.Off;
    private volatile bool _disposed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Names killed on the previous sweep, so a still-blocked app is reported once per block and
    /// not on every 3 s kill. Touched only under _gate.
    /// </summary>
    private HashSet<string> _prevKilled = new(StringComparer.Ordinal);

    public ProcessEnforcer(ILogger<ProcessEnforcer> log, BlockState blockState)
    {
        _log = log;
        _blockState = blockState;
        // Normalised the same way as snapshot names so Decide can exclude this service's own
        // process.
        _selfName = ProcessBlockPlan.NormalizeOne(Process.GetCurrentProcess().ProcessName);
        // The first tick fires one interval after construction; ApplyAsync also sweeps at once.
        _sweepTimer = new Timer(_ => SweepSafely(), null, SweepInterval, SweepInterval);
    }

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        // Set before sweeping so the immediate sweep enforces the new policy. If a sweep is
        // already running, that sweep skips and the next tick picks the target up.
        _target = new Target(policy);
        SweepSafely();
        return Task.CompletedTask;
    }

    public Task TeardownAsync(CancellationToken ct)
    {
        // Drops back off. The sweep callback can still be mid-flight (it
        // checks _disposed, not the target) — it re-reads _target under the
        // gate and picks this Off target up within one sweep.
        _target = Target.Off;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The policy the sweep actually enforces right now: while the screen-time
    /// schedule is blocking (sleep, minimum tasks, or outside the entertainment
    /// window) the app gate is forced on with the app whitelist; otherwise the
    /// policy's own content applies.
    /// </summary>
    public static PolicyContent EffectiveContent(DevicePolicy policy, DateTime now)
    {
        // One schedule decision shared with the time-block classification,
        // so the sweep and the reported time block can never disagree.
        if (!ScreenTimeSchedule.IsBlocking(policy, now)) return policy.Content;
        // Only the gate and the whitelist flag are set, so an empty whitelist applies while
        // blocking; the policy's own lists are not carried over.
        return new PolicyContent { Enabled = true, AppWhitelist = true };
    }

    private void SweepSafely()
    {
        if (_disposed) return;
        // Never waits behind a running sweep; a skipped tick recurs in 3 s.
        // Callers are ApplyAsync (just set _target) + the timer — none needs
        // a guaranteed run.
        try { if (_gate.Wait(0) == false) return; }
        catch (ObjectDisposedException) { return; }   // racing Dispose
        try
        {
            // Read the volatile field once so the whole sweep uses one consistent policy.
            var policy = _target.Policy;
            var now = DateTime.Now;
            var timeBlock = ScreenTimeSchedule.Classify(policy, now);
            // Published every sweep, even when the gate is off, so the reported time block follows
            // the clock.
            _blockState.SetTimeBlock(timeBlock);

            var content = EffectiveContent(policy, now);
            if (!content.Enabled)
            {
                _prevKilled.Clear();   // unblocked; the next block reports fresh
                return;
            }

            var snapshot = SnapshotProcesses();
            IReadOnlyList<ProcessInfo> doomed = ProcessBlockPlan.Decide(
                snapshot, content, ProcessBlockPlan.DefaultCriticalAllowlist, _selfName);

            // During a schedule block the kills come from the time block, which is already
            // reported, so per-app reports are suppressed.
            var timeBlocking = timeBlock != "none";
            var currentKilled = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in doomed)
            {
                TryTerminate(p);
                // Added even if termination failed, so a process that survives is not reported
                // again on every sweep.
                currentKilled.Add(p.Name);
                if (!timeBlocking && !_prevKilled.Contains(p.Name)) _blockState.ReportAppBlocked(p.Name);
            }
            // Replaced rather than merged: an app missing from this sweep is reported again if it
            // is blocked later.
            _prevKilled = currentKilled;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Process sweep failed.");
        }
        finally { try { _gate.Release(); } catch (ObjectDisposedException) { } } // racing Dispose
    }

    private static List<ProcessInfo> SnapshotProcesses()
    {
        var list = new List<ProcessInfo>();
        foreach (var p in Process.GetProcesses())
        {
            // Accessing ProcessName can throw for a process that exited or cannot be read; such
            // entries are dropped.
            try { list.Add(new ProcessInfo(p.Id, ProcessBlockPlan.NormalizeOne(p.ProcessName))); }
            catch { // process exited between enumeration and access
            }
            finally { p.Dispose(); }
        }
        return list;
    }

    private void TryTerminate(ProcessInfo info)
    {
        try
        {
            using var proc = Process.GetProcessById(info.Pid);
            // PID-reuse guard: the snapshot may be from an instant ago but a
            // fresh lookup can still race a recycled PID — re-check the name.
            if (ProcessBlockPlan.NormalizeOne(proc.ProcessName) != info.Name) return;
            // Kills the whole tree so child processes of a blocked app do not keep running.
            proc.Kill(entireProcessTree: true);
            _log.LogInformation("Blocked app terminated: {Name} (pid {Pid}).", info.Name, info.Pid);
        }
        catch (ArgumentException) { /* already exited */ }
        catch (InvalidOperationException) { /* already exited / not associable */ }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not terminate {Name} (pid {Pid}).", info.Name, info.Pid);
        }
    }

    public void Dispose()
    {
        // Never waits on _gate: _disposed makes any later timer sweep a no-op,
        // and a racing sweep tolerates the disposed gate.
        _disposed = true;
        // The timer is disposed before the gate, so fewer callbacks reach the disposed semaphore.
        _sweepTimer.Dispose();
        _gate.Dispose();
    }

    private sealed record Target(DevicePolicy Policy)
    {
        /// <summary>
        /// A shared Off instance; Enabled = false makes the sweep only clear _prevKilled and update
        /// the time block.
        /// </summary>
        public static readonly Target Off = new(new DevicePolicy { Content = new PolicyContent { Enabled = false } });
    }
}

using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>
/// Silent-update loop. Every few hours it fetches the public release
/// manifest — latest.json in the obdanor-backend-downloads GCS bucket — and if
/// a newer version is published it downloads the Inno installer to a temp
/// file, checks the file SHA-256 against the manifest, verifies the file
/// signature, and launches it silently
/// (/VERYSILENT /SUPPRESSMSGBOXES /NORESTART).
/// Verification fails closed; network/parse failure → retry next cycle.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdateChecker : BackgroundService
{
    private const string ManifestUrl =
        "https://storage.googleapis.com/obdanor-backend-downloads/windows/latest.json";
    private const string ExpectedSigner = "OBDANOR SMART";
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly ILogger<UpdateChecker> _log;
    private readonly IHttpClientFactory _httpFactory;
    private readonly string _manifestUrl;

    public UpdateChecker(ILogger<UpdateChecker> log, IHttpClientFactory httpFactory, IConfiguration config)
    {
        _log = log;
        _httpFactory = httpFactory;
        // The setting UpdateManifestUrl points the check elsewhere (e.g. a local stand-in).
        _manifestUrl = config["UpdateManifestUrl"] ?? ManifestUrl;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first check is delayed a few minutes after start, not run at boot.
        try { await Task.Delay(FirstDelay, ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await CheckOnceAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "update check failed (will retry)"); }
            try { await Task.Delay(Interval, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckOnceAsync(CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("obdanor");
        // Set before the first request; HttpClient throws if Timeout is changed after it has sent
        // one.
        http.Timeout = TimeSpan.FromSeconds(30);
        var manifest = await http.GetStringAsync(_manifestUrl, ct);
        var (latest, url, sha256) = ParseManifest(manifest);   // (version, url, sha256)
        if (latest is null || url is null || sha256 is null) return;
        if (!Version.TryParse(latest, out var available)) return;
        // A missing assembly version counts as 0.0.0, so any published version is newer.
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        // Normalise to (major, minor, build) so a differing revision
        // compares equal on the semantic fields.
        var availableCmp = new Version(available.Major, available.Minor, Math.Max(0, available.Build));
        var currentCmp = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        if (availableCmp <= currentCmp) return;                  // already current

        _log.LogInformation("Update available: {Available} > {Installed}. Downloading.", availableCmp, currentCmp);
        // The file is named by version, so a retry of the same version overwrites the earlier
        // download.
        var tmp = Path.Combine(Path.GetTempPath(), $"ObdanorSetup-{availableCmp}.exe");
        var bytes = await http.GetByteArrayAsync(url, ct);
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        // Held open, shared for reading only, from before the checks until the installer has
        // started, so the file that runs cannot be written, renamed or replaced after it passed.
        using var hold = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Both the hash and the signature must pass before anything runs; failure leaves nothing
        // launched.
        if (!VerifyDownload(tmp, sha256))
        {
            _log.LogWarning("Downloaded update failed verification — discarding.");
            hold.Dispose();
            try { File.Delete(tmp); } catch { /* ignore */ }
            return;
        }

        // Inno installer: fully silent.
        var psi = new ProcessStartInfo(tmp, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // The process is not awaited. The installer may replace this service, so a shutdown can
        // follow.
        Process.Start(psi);
        _log.LogInformation("Update installer launched silently ({Version}).", availableCmp);
    }

    private static (string? Version, string? Url, string? Sha256) ParseManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A non-string value makes GetString throw; the catch turns that into nulls, and the
            // cycle is skipped.
            return (r.TryGetProperty("version", out var v) ? v.GetString() : null,
                    r.TryGetProperty("url", out var u) ? u.GetString() : null,
                    r.TryGetProperty("sha256", out var s) ? s.GetString() : null);
        }
        catch { return (null, null, null); }
    }

    /// <summary>
    /// Checks the downloaded file SHA-256 against the manifest and verifies
    /// its signature against the expected signer. Returns false if either
    /// check fails.
    /// </summary>
    private bool VerifyDownload(string path, string expectedSha256)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Hex is lowercased on both sides, so the manifest may use either case.
            if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                _log.LogWarning("update sha256 mismatch");
                return false;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "update hash failed");
            return false;
        }

        // Runs after the hash stream is closed, so the file is not held open during signature
        // checks.
        if (!AuthenticodeVerifier.IsTrustedObdanor(path, ExpectedSigner))
        {
            _log.LogWarning("update signature not a trusted Obdanor signature");
            return false;
        }
        return true;
    }
}

/*
 * Builds the surroundings each setup test runs in and removes them afterwards. The constructor
 * creates a fresh temp folder and makes it the working directory, puts the stubs/windows folder
 * first on PATH, and points the accounts file and service state into that folder. It then launches
 * ParentApi with dotnet on the given port and polls it, so a test can claim a code or start the
 * wizard as soon as construction returns. Dispose reverses the steps: it kills the API, deletes
 * the two exe files, runs a silent uninstall, restores the AgentConfig file seen at construction,
 * and deletes the folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdanorSetup.Tests;

/// <summary>
/// The setup's surroundings here: the backend stand-in on a test port, stubs/windows first on PATH
/// with its state in a scratch folder (also the working folder, where Mono's empty Program Files
/// puts the install), placeholder service and tray files beside the setup, and AgentConfig's
/// file put back afterwards.
/// </summary>
internal sealed class SetupHost : IDisposable
{
    public static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// Five steps up from the test output folder. For example, from
    /// &lt;root&gt;/tests/ObdanorSetup.Tests/bin/Debug/net10.0/ this reaches &lt;root&gt;, where
    /// the stubs and 002_ObbeTra folders are looked up.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
    public string Scratch { get; } = Path.Combine(Path.GetTempPath(), "obdanor-setup-" + Guid.NewGuid().ToString("N"));
    public string Api { get; }
    private readonly Process _api;
    /// <summary>
    /// Read during field initialisation, before the constructor changes anything, so it holds the
    /// config as it was before the test. When it is null, Dispose leaves AgentConfig's file alone.
    /// </summary>
    private readonly string? _savedConfig = File.Exists(AgentConfig.FilePath) ? File.ReadAllText(AgentConfig.FilePath) : null;

    public SetupHost(int port, string? accounts = null)
    {
        Directory.CreateDirectory(Scratch);
        Environment.CurrentDirectory = Scratch;
        var stubs = Path.Combine(Root, "stubs", "windows");
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // The prefix check stops a later host in the same run from adding the stubs folder a
        // second time. The ':' separator is the Unix form.
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("OBDANOR_ACCOUNTS", Accounts);
        Environment.SetEnvironmentVariable("OBDANOR_SC_STATE", Path.Combine(Scratch, "sc"));
        // Accounts is derived from Scratch, so the variable can point at it before the file
        // exists. The file is only written when the caller passes CSV text.
        if (accounts is not null) File.WriteAllText(Accounts, accounts);
        foreach (var exe in new[] { "ObbeTra.exe", "ObdanorTray.exe" }) File.WriteAllText(Path.Combine(Bin, exe), "placeholder");

        Api = "http://127.0.0.1:" + port;
        // The name of the folder above the test output, the build configuration folder. It is
        // reused so ParentApi and the setup exe come from the same configuration as the tests.
        var config = new DirectoryInfo(Bin).Parent!.Name;
        _api = Process.Start(new ProcessStartInfo("dotnet", "ParentApi.dll --urls " + Api)
        {
            WorkingDirectory = Path.Combine(Root, "stubs", "ParentApi", "bin", config, "net10.0"),
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        using var http = new HttpClient();
        // Up to 100 tries 200 ms apart, about 20 seconds. Any HTTP reply, even an error status,
        // ends the wait, since only a failed connection surfaces as AggregateException. If every
        // try fails, the constructor returns without error.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Api + "/pairing/status").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
    }

    public string Accounts => Path.Combine(Scratch, "accounts.csv");
    /// <summary>
    /// Reads the JSON the sc stub keeps under OBDANOR_SC_STATE. It throws if the service was never
    /// created.
    /// </summary>
    public string Service => File.ReadAllText(Path.Combine(Scratch, "sc", "ObbeTra.json"));
    public static string SetupExe => Path.Combine(Root, "002_ObbeTra", "bin", new DirectoryInfo(Bin).Parent!.Name, "net48", "ObdanorSetup.exe");

    /// <summary>The parent claims the code on the phone; returns the new child's id.</summary>
    public string Claim(string code)
    {
        using var http = new HttpClient();
        // The family and child names here are the ones the tests later look for in the wizard and
        // console output.
        var body = new StringContent($"{{\"code\":\"{code}\",\"familyName\":\"آل سالم\",\"childName\":\"فيصل\"}}", Encoding.UTF8, "application/json");
        var reply = http.PostAsync(Api + "/parent/pairing/claim", body).Result.Content.ReadAsStringAsync().Result;
        // Takes the first childId string in the reply. It returns an empty string when there is
        // none.
        return Regex.Match(reply, "\"childId\":\"([^\"]+)\"").Groups[1].Value;
    }

    public void Dispose()
    {
        _api.Kill();
        foreach (var exe in new[] { "ObbeTra.exe", "ObdanorTray.exe" }) File.Delete(Path.Combine(Bin, exe));
        Installer.RunUninstall(silent: true);
        if (_savedConfig is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AgentConfig.FilePath)!);
            File.WriteAllText(AgentConfig.FilePath, _savedConfig);
        }
        // Leaves Scratch before deleting it, because the working directory still points inside it.
        Environment.CurrentDirectory = Bin;
        Directory.Delete(Scratch, recursive: true);
    }
}

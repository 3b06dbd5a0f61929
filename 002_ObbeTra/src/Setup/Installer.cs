using Microsoft.Win32;
using ObbeTra.Service;

namespace ObbeTra.Setup;

/// <summary>
/// Installing and removing رفيق: the files under Program Files\Obdanor, the service, the tray's
/// logon entry and the entry in «إضافة/إزالة البرامج».
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Installer
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obdanor";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public static string InstallDir =>
        Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obdanor"));

    /// <summary>Copies the setup's folder (setup, tray, service, webhome) into InstallDir, unless it runs from there.</summary>
    public static string EnsureInstalled(Action<string> log)
    {
        var source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var target = InstallDir;
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return target;
        log("ننسخ ملفات رفيق إلى " + target + "…");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }
        return target;
    }

    public static void RegisterUninstall(string installDir)
    {
        var setup = Path.Combine(installDir, "ObdanorSetup.exe");
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "رفيق");
        key.SetValue("DisplayIcon", setup);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", $"\"{setup}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{setup}\" --uninstall --silent");
    }

    /// <summary>--install-service: the service beside the setup, started. 0 when it runs.</summary>
    public static int RunInstallService()
    {
        var exe = ServiceInstaller.DefaultServiceExePath;
        if (!File.Exists(exe)) return 2;
        return ServiceInstaller.Install(exe) ? 0 : 1;
    }

    /// <summary>--service-teardown: stops and removes the service and the tray's logon entry.</summary>
    public static int RunServiceTeardown()
    {
        ServiceInstaller.Uninstall();
        using (var run = Registry.LocalMachine.OpenSubKey(RunKey, writable: true))
            run?.DeleteValue("ObdanorTray", throwOnMissingValue: false);
        return 0;
    }

    /// <summary>--uninstall [--silent]: the teardown, the uninstall entry, AgentConfig and the installed files.</summary>
    public static int RunUninstall(bool silent)
    {
        if (!silent && MessageBox.Show("هل تريد إزالة رفيق من هذا الكمبيوتر؟ ستتوقف الحماية.", "إزالة رفيق",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return 1;
        RunServiceTeardown();
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        if (File.Exists(AgentConfig.FilePath)) File.Delete(AgentConfig.FilePath);
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, recursive: true);
        return 0;
    }
}

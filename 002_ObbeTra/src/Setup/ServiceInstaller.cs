using System.Diagnostics;
using Microsoft.Win32;

namespace ObbeTra.Setup;

/// <summary>
/// تثبيت خدمة «رفيق» (ObbeTra.exe) كخدمة Windows مع إعادة تشغيلها
/// تلقائيًّا عند التوقف، عبر sc.exe.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ServiceInstaller
{
    public const string ServiceName = "ObbeTra";
    public const string DisplayName = "ObbeTra";

    /// <summary>
    /// مسار الخدمة الافتراضي: ObbeTra.exe بجوار ملف الإعداد.
    /// </summary>
    public static string DefaultServiceExePath =>
        Path.Combine(AppContext.BaseDirectory, "ObbeTra.exe");

    /// <summary>
    /// تثبيت الخدمة: sc create + وصفها + إعادة تشغيل تلقائي عند الفشل + بدء فوري.
    /// يرجع true إن بدأت الخدمة.
    /// </summary>
    public static bool Install(string exePath)
    {
        // sc requires a space after each "=". The escaped inner quotes keep an exe path with
        // spaces as a single binPath.
        Sc($"create {ServiceName} binPath= \"\\\"{exePath}\\\"\" start= auto DisplayName= \"{DisplayName}\"");
        Sc($"description {ServiceName} \"خدمة رفيق لحماية كمبيوتر الطفل — تعمل بشفافية ويمكن لوليّ الأمر إزالتها.\"");
        // Restarts 5 s after each of the first three failures. The failure count resets after
        // 86400 s, which is one day.
        Sc($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/5000");
        // Only the start result is reported. Failures of create, description or failure are
        // ignored, so an already-existing service still reports true if it starts.
        return Sc($"start {ServiceName}") == 0;
    }

    /// <summary>إزالة الخدمة (إن كانت مثبّتة).</summary>
    public static void Uninstall()
    {
        // Stop runs before delete, and both results are ignored, so removing a service that isn't
        // installed does nothing harmful here.
        Sc($"stop {ServiceName}");
        Sc($"delete {ServiceName}");
    }

    /// <summary>
    /// sc query exits with 0 only when the service exists.
    /// </summary>
    public static bool IsInstalled() => Sc($"query {ServiceName}") == 0;

    /// <summary>
    /// مسار ObdanorTray.exe بجوار ملف الإعداد.
    /// </summary>
    public static string DefaultTrayExePath =>
        Path.Combine(AppContext.BaseDirectory, "ObdanorTray.exe");

    /// <summary>
    /// تشغيل الأيقونة تلقائيًّا عند دخول أي حساب ويندوز، عبر المفتاح
    /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run. الفشل لا يكسر الربط.
    /// </summary>
    public static void RegisterTrayAtLogon(string trayExePath)
    {
        try
        {
            using var run = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // The path is quoted so a path with spaces runs as a single command.
            run?.SetValue("ObdanorTray", $"\"{trayExePath}\"", RegistryValueKind.String);
        }
        catch
        {
            // مسار غير متاح (سياسة/صلاحية) — ليس سبب فشل الربط.
        }
    }

    private static int Sc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("sc", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return -1;
            // If sc doesn't exit within 15 s, reading ExitCode throws, and the catch returns -1.
            p.WaitForExit(15000);
            return p.ExitCode;
        }
        catch
        {
            // -1 also covers sc failing to start at all.
            return -1; // الربط لا يتوقف على نجاح الخدمة.
        }
    }
}

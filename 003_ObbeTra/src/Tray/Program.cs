using System.Runtime.Versioning;

namespace ObbeTra.Tray;

internal static class Program
{
    // يمسك الـ Mutex نسخة واحدة: النسخة الثانية تطلب من الأولى إظهار
    // نافذتها وتخرج.
    private static Mutex? _single;
    internal const string ShowEventName = "ObbeTra.Tray.Show";

    [STAThread]
    private static void Main(string[] args)
    {
        // وضع الفحص: --screenshot <مجلد> يلتقط صور الشاشات في المجلد ثم يخرج.
        if (args.Length >= 2 && args[0] == "--screenshot")
        {
            ApplicationConfiguration.Initialize();
            Environment.Exit(Screenshots.Capture(args[1]));
            return;
        }

        // Only the process that creates the mutex goes on; holding the handle in a static field
        // keeps it alive for the whole run.
        _single = new Mutex(true, "ObbeTra.Tray.SingleInstance", out var created);
        if (!created)
        {
            // If the first instance has not created the event yet, the signal is lost and this
            // copy still exits.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch { }
            return; // النسخة الأصلية تفتح نافذتها
        }

        // AutoReset, so each Set wakes one waiter once.
        var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(showEvent));
    }
}

using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObbeTra.UI;
using Timer = System.Windows.Forms.Timer;

namespace ObbeTra.Tray;

/// <summary>
/// أيقونة دائمة في شريط المهام + نافذة رفيق، ومؤقّت يفحص حالة الحظر كل ثانيتين
/// ويعرض نوافذ حظر الوقت والتطبيقات.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private MainWindow? _main;
    private readonly Control _marshal = new();         // مقبض لتمرير الاستدعاءات إلى خيط الواجهة
    private readonly EventWaitHandle _showEvent;
    private readonly Timer _statusTimer;
    private bool _pollBusy;

    // حالة النوافذ المعروضة (لا تتكرر النافذة إلا بتغيّر السبب)
    private string _timeKind = "none";
    private TimeBlockWindow? _timeWin;
    private BlockedAppWindow? _appWin;
    private bool _timeDismissed;
    private long _lastAppAt;
    private bool _appPrimed;

    public TrayContext(EventWaitHandle showEvent)
    {
        _showEvent = showEvent;

        // الوضع الليلي محفوظ بين الجلسات
        ObdanorTheme.SetDark(UiPrefs.IsDark);
        ObdanorTheme.Changed += OnThemeChanged;

        // قائمة الزر الأيمن البسيطة
        var menu = new ContextMenuStrip();
        var heading = new ToolStripMenuItem("رفيق — الحماية نشطة على هذا الجهاز")
        { Enabled = false };
        menu.Items.Add(heading);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("افتح رفيق 🏠", null, (_, _) => ShowMain());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("عن رفيق", null, (_, _) => ShowAbout());

        _icon = new NotifyIcon
        {
            Icon = Branding.Load(16),
            Visible = true,
            Text = "رفيق يحمي هذا الجهاز",
            ContextMenuStrip = menu
        };

        // النقر المزدوج على الأيقونة يفتح رفيق
        _icon.DoubleClick += (_, _) => ShowMain();
        _icon.BalloonTipTitle = "رفيق يحمي هذا الجهاز";
        _icon.BalloonTipText = "هذا الجهاز محميّ برفيق. وليّ الأمر يتحكّم بالإعدادات من جواله.";
        _icon.ShowBalloonTip(6000);

        // فتح النافذة الرئيسية مباشرة عند الإطلاق
        ShowMain();

        // Reading Handle creates the marshal control's window on this thread, so BeginInvoke from
        // the listener thread runs ShowMain on the UI thread.
        _ = _marshal.Handle; // ينشئ المقبض على خيط واجهة المستخدم

        // خيط خلفي ينتظر طلب «افتح رفيق» من نسخة أخرى من التطبيق
        var listener = new Thread(ShowListenerLoop)
        { IsBackground = true, Name = "ObdanorShowListener" };
        listener.Start();

        // مؤقّت كل ثانيتين يفحص حالة الحظر
        _statusTimer = new Timer { Interval = 2000 };
        _statusTimer.Tick += async (_, _) => await PollStatusAsync();
        _statusTimer.Start();
    }

    private async Task PollStatusAsync()
    {
        // The timer fires every two seconds but a poll may wait up to two seconds; this flag drops
        // a tick while a previous poll is still awaiting, so responses never overlap.
        if (_pollBusy) return;
        _pollBusy = true;
        try
        {
            var json = await BlockStatusClient.GetStatusAsync(TimeSpan.FromSeconds(2.0));
            // A null reply leaves every open notice as it is rather than closing it.
            if (json is null) return;      // لا ردّ الآن — لا شيء يُفرض
            DriveStatus(json);
        }
        finally { _pollBusy = false; }
    }

    private void DriveStatus(string json)
    {
        string time = "none";
        string? app = null;
        long appAt = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("time", out var t)) time = t.GetString() ?? "none";
            if (root.TryGetProperty("app", out var a)) app = a.GetString(); // null للمسموح
            if (root.TryGetProperty("appAt", out var ts)) appAt = ts.GetInt64();
        }
        catch { return; }

        DriveTimeBlock(time);
        DriveAppBlock(app, appAt);
    }

    private void DriveTimeBlock(string time)
    {
        if (time == "none")
        {
            if (_timeWin is { IsDisposed: false }) _timeWin.Close();
            _timeWin = null;
            _timeKind = "none";
            _timeDismissed = false;
            return;
        }
        // A new reason closes the old notice and clears the dismissal, so each reason is shown
        // once until it changes.
        if (time != _timeKind)                 // تغيّر السبب = نافذة جديدة
        {
            _timeKind = time;
            if (_timeWin is { IsDisposed: false }) _timeWin.Close();
            _timeWin = null;
            _timeDismissed = false;
        }
        // _timeDismissed is set only when the current window closes itself; it stays set until the
        // reason changes or becomes "none".
        if (_timeDismissed || _timeWin is { IsDisposed: false }) return; // «تمام» يُخفيها
        var win = new TimeBlockWindow(time);
        win.FormClosed += (_, _) =>
        {
            // The reference check stops a window closed by the code when the reason changed from
            // marking the new reason as dismissed.
            if (ReferenceEquals(_timeWin, win)) { _timeDismissed = true; _timeWin = null; }
        };
        _timeWin = win;
        win.Show();
    }

    private void DriveAppBlock(string? app, long appAt)
    {
        // The first status reading after start, whatever it holds, only records its timestamp, so
        // a block that happened before launch is never shown.
        if (!_appPrimed)            // أول قراءة بعد التشغيل = حظر سابق: لا نُظهر ما مضى
        {
            _appPrimed = true;
            _lastAppAt = appAt;
            return;
        }
        if (app is null || appAt <= 0) return;
        // Only a strictly newer appAt opens a notice; repeated polls of the same block are
        // ignored.
        if (appAt <= _lastAppAt) return;
        _lastAppAt = appAt;
        // حظر أقدم من 12 ثانية لا يُعرض
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - appAt > 12_000) return;
        if (_appWin is { IsDisposed: false })
        {
            // The same app blocked again keeps the open window instead of replacing it.
            if (string.Equals(_appWin.AppRef, app, StringComparison.Ordinal)) return;
            _appWin.Close();
        }
        var win = new BlockedAppWindow(app);
        win.FormClosed += (_, _) => { if (ReferenceEquals(_appWin, win)) _appWin = null; };
        _appWin = win;
        win.Show();
    }

    // طلب «افتح رفيق» يُنتظر في خيط مستقل ويُمرَّر إلى خيط الواجهة
    private void ShowListenerLoop()
    {
        while (true)
        {
            // A wait that throws, such as after the handle is disposed on exit, ends the loop.
            try { _showEvent.WaitOne(); } catch { break; }
            try { _marshal.BeginInvoke(ShowMain); } catch { break; } // التطبيق قيد الإغلاق
        }
    }

    private void ShowMain()
    {
        if (_main is { IsDisposed: false })
        {
            if (_main.WindowState == FormWindowState.Minimized)
                _main.WindowState = FormWindowState.Normal;
            _main.Activate();
            return;
        }

        _main = new MainWindow(false);
        _main.FormClosed += (_, _) => _main = null;
        _main.Show();
    }

    private void OnThemeChanged()
    {
        // تبديل فوري: تُعاد ألوان كل نافذة مفتوحة
        void Refresh()
        {
            // The open-forms list is copied first so forms closing during the refresh do not alter
            // the collection being iterated.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                try
                {
                    ObdanorTheme.ApplyTitleBar(form);
                    form.BackColor = ObdanorTheme.Bg;
                    form.ForeColor = ObdanorTheme.Ink;
                    form.Invalidate(true);
                }
                catch { /* نافذة قيد الإغلاق: تتجاوزها */ }
            }
        }
        try
        {
            // Changed may be raised off the UI thread; once the handle exists the refresh is
            // posted to the UI thread.
            if (_marshal.IsHandleCreated) _marshal.BeginInvoke((Action)Refresh);
            else Refresh();
        }
        catch { /* قيد الإغلاق */ }
    }

    // نافذة «عن رفيق» واحدة فقط: تُفعَّل إن كانت مفتوحة ولا تتكرّر
    private static void ShowAbout()
    {
        var open = Application.OpenForms.OfType<AboutForm>().FirstOrDefault();
        if (open is not null) { open.Activate(); return; }
        new AboutForm().Show();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ObdanorTheme.Changed -= OnThemeChanged;
            _statusTimer.Stop();
            _statusTimer.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            // The listener thread may still be waiting on this handle, so a failure while
            // disposing it is ignored.
            try { _showEvent.Dispose(); } catch { }
            _marshal.Dispose();
        }
        base.Dispose(disposing);
    }
}

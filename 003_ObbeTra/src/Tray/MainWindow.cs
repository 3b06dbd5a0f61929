/*
 * Decides what the main window shows: a pairing flow when the device is unlinked, or the
 * WebView2-hosted home page when it is linked. RefreshStateAsync asks the background service for a
 * session. The answer leads to the link screen, a retry screen, or ShowChildHome. Pairing runs
 * through PairingClient and a WinForms timer that polls status and updates the code label and QR
 * image in place. Every screen swap goes through SetBody, which disposes the previous controls, so
 * fields pointing into an old screen become disposed when a new one is shown.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using ObbeTra.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObbeTra.Tray;

// «بيت الطفل» داخل نفس النافذة: إن لم يكن الجهاز مرتبطًا نعرض شاشة
// "ربط الجهاز" عبر الخدمة الخلفية.
[SupportedOSPlatform("windows")]
internal sealed class MainWindow : Form
{
    /// <summary>
    /// This single host name serves two purposes: it is mapped to the local webhome folder, and it
    /// is the only host the navigation filter lets absolute URIs reach.
    /// </summary>
    private const string VirtualHost = "child.obdanor.local";
    private readonly Panel _body;
    private System.Windows.Forms.Timer? _pairTimer;       // يستطلع حالة الربط
    private PictureBox? _qrBox;                           // صورة الرمز
    private Label? _codeLbl;                              // كود الربط
    /// <summary>
    /// Re-entrancy flag for PollPairAsync. It is set while a status request is in flight and
    /// cleared in its finally block.
    /// </summary>
    private bool _polling;

    /// <summary>
    /// With preview true, nothing is attached to Load, so no service call happens and the
    /// screenshot path can drive PreviewLink or PreviewPairing directly.
    /// </summary>
    public MainWindow(bool preview = false)
    {
        Text = "رفيق";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Icon = ObdanorTheme.Shield(32);
        BackColor = ObdanorTheme.Bg;
        ForeColor = ObdanorTheme.Ink;
        Font = ObdanorTheme.Font(10.5f, ObdanorTheme.Weight.Regular);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1000, 680);
        ClientSize = new Size(1080, 740);
        ShowInTaskbar = true;

        _body = new Panel { Dock = DockStyle.Fill, BackColor = ObdanorTheme.Bg };
        Controls.Add(_body);

        // The title bar is themed once the native window handle exists.
        HandleCreated += (_, _) => ObdanorTheme.ApplyTitleBar(this);
        if (!preview)
        {
            Load += async (_, _) => await RefreshStateAsync();
        }
        // Closing the form stops the poll timer, so ticks cannot fire against a closed window.
        FormClosed += (_, _) => StopPairTimer();
    }

    // معاينة شاشة الربط بالرمز (للاختبار مع --screenshot).
    internal void PreviewLink() => ShowLinkScreen();
    internal void PreviewPairing() => ShowPairingScreen("A7X-42", MakeQr("rafeeqsmart://pair?code=A7X-42"));

    /// <summary>
    /// Any running poll timer is stopped first so a pending tick cannot swap screens while the
    /// session request (up to 25 s) is outstanding.
    /// </summary>
    private async Task RefreshStateAsync()
    {
        StopPairTimer();
        ShowLoading();
        var (session, error, notPaired) = ParseSession(await WebSessionClient.RequestAsync(TimeSpan.FromSeconds(25)));
        if (notPaired)
        {
            ShowLinkScreen();
            return;
        }
        if (session is null)
        {
            // The error is null when the service replied with an error other than "not-paired", so
            // this fallback text is used in that case.
            ShowRetry(error ?? "تعذّر فتح رفيق الآن.");
            return;
        }
        ShowChildHome(session);
    }

    // ============ الشاشات ============
    private void ShowLoading()
    {
        SetBody(CenterColumn(
            ShieldPic(84),
            Lbl("لحظة…", 14, ObdanorTheme.InkSub, ObdanorTheme.Weight.Medium)));
    }

    // شاشة الربط (درع + زر بالعرض الكامل). عند الضغط
    // يعرض كود الربط + الرمز الذي يمسحه تطبيق الجوال (= ربط جهاز الطفل).
    private void ShowLinkScreen()
    {
        var btn = new ObdanorButton("ربط الجهاز", ObdanorButtonVariant.Primary)
        { Height = 54 }.FitWidth(220);
        btn.Font = ObdanorTheme.Font(13, ObdanorTheme.Weight.Bold);
        btn.Click += (_, _) => StartPairing();

        SetBody(CenterColumn(
            LiveShieldPic(132),
            Lbl("اربط هذا الكمبيوتر بحساب طفلك", 24, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, maxWidth: 700),
            Lbl("اضغط «ربط الجهاز»، وبيطلع لك رمز QR تمسحه من تطبيق رفيق على جوالك.\n" +
                "بعد الربط يصير هذا جهاز طفلك، وتتحكّم فيه كامل من جوالك.",
                12.5f, ObdanorTheme.InkSub, ObdanorTheme.Weight.Regular, maxWidth: 620),
            Spacer(6),
            btn));
    }

    // نطلب من الخلفية إصدار الكود ثم نعرض الرمز ونستطلع الحالة.
    private async void StartPairing()
    {
        try
        {
            ShowPairingScreen("…", null);
            await PairingClient.StartAsync(TimeSpan.FromSeconds(6));
            StartPairTimer();
        }
        catch
        {
            ShowLinkScreen();
        }
    }

    // شاشة الربط بالرمز: درع + كود + رمز QR.
    private void ShowPairingScreen(string code, Image? qr)
    {
        // رمز QR داخل إطار أبيض مدوَّر
        var qrFrame = new Card { FillColor = ObdanorTheme.White, ShowBorder = false, CornerRadius = 20,
            Size = new Size(224, 224), Margin = new Padding(0, 0, 0, 14) };
        // The QR box and code label are kept in fields so PollPairAsync can update them without
        // rebuilding the screen.
        _qrBox = new PictureBox
        {
            Size = new Size(196, 196), Location = new Point(14, 14), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent, Image = qr
        };
        qrFrame.Controls.Add(_qrBox);

        _codeLbl = Lbl(code, 30, ObdanorTheme.Primary, ObdanorTheme.Weight.Bold);
        _codeLbl.Margin = new Padding(0, 0, 0, 6);

        var cancel = new ObdanorButton("إلغاء", ObdanorButtonVariant.Outline) { Height = 46 }.FitWidth(140);
        // Cancel awaits the service call, which returns null on failure and does not throw. The
        // timer is stopped and the link screen is shown either way.
        cancel.Click += async (_, _) =>
        {
            await PairingClient.CancelAsync(TimeSpan.FromSeconds(4));
            StopPairTimer();
            ShowLinkScreen();
        };

        SetBody(CenterColumn(
            Lbl("اربط هذا الكمبيوتر بحساب طفلك", 20, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, maxWidth: 640),
            Lbl("افتح تطبيق رفيق على جوالك → صفحة الطفل → إعدادات الطفل ⚙ → «ربط جهاز الطفل» → امسح الرمز، أو أدخل الكود:",
                12, ObdanorTheme.InkSub, ObdanorTheme.Weight.Regular, maxWidth: 560),
            Spacer(6), qrFrame, _codeLbl,
            Lbl("بانتظار الربط من جوالك…", 12, ObdanorTheme.Ink300, ObdanorTheme.Weight.Medium, maxWidth: 560),
            Spacer(8), cancel));
    }

    // ============ حالة الربط بالرمز ============
    private void StartPairTimer()
    {
        // The previous timer is stopped first, so at most one poll timer exists at a time.
        StopPairTimer();
        _pairTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        // WinForms timer ticks run on the UI thread, so the poll handler can touch controls
        // directly.
        _pairTimer.Tick += async (_, _) => await PollPairAsync();
        _pairTimer.Start();
    }

    private void StopPairTimer()
    {
        _pairTimer?.Stop();
        _pairTimer?.Dispose();
        _pairTimer = null;
    }

    private async Task PollPairAsync()
    {
        // Ticks come every 1.5 s, but one status request may wait up to 3 s. A tick that arrives
        // while the previous request is still awaiting returns here at once instead of stacking
        // requests.
        if (_polling) return;
        _polling = true;
        try
        {
            var status = await PairingClient.StatusAsync(TimeSpan.FromSeconds(3));
            // A null status means the service did not answer. Nothing changes on screen and the
            // next tick tries again.
            if (status is null) return;

            using var doc = JsonDocument.Parse(status);
            var root = doc.RootElement;
            var state = root.TryGetProperty("state", out var s) ? s.GetString() : null;

            // A missing or unrecognised state leaves the screen as it is, and polling continues.
            switch (state)
            {
                case "waiting":
                    // إن تغيّر الكود نعرض الجديد ورمزه.
                    var code = root.TryGetProperty("code", out var c) ? c.GetString() : null;
                    // The QR image is rebuilt only when the code differs from the one on screen,
                    // rather than on every 1.5 s tick.
                    if (!string.IsNullOrEmpty(code) && _codeLbl is not null && !_codeLbl.IsDisposed
                        && _codeLbl.Text != code)
                    {
                        _codeLbl.Text = code;
                        try { if (_qrBox is not null && !_qrBox.IsDisposed) _qrBox.Image = MakeQr("rafeeqsmart://pair?code=" + code); }
                        catch { }
                    }
                    break;
                case "linked":
                    StopPairTimer();
                    // RefreshStateAsync then fetches the new session, which normally leads to the
                    // home screen.
                    await RefreshStateAsync();
                    break;
                case "expired":
                    StopPairTimer();
                    ShowPairError("انتهت صلاحية الرمز قبل إتمام الربط.");
                    break;
                case "error":
                    StopPairTimer();
                    ShowPairError(root.TryGetProperty("error", out var er) ? er.GetString() ?? "تعذّر الربط." : "تعذّر الربط.");
                    break;
            }
        }
        catch { }
        finally { _polling = false; }
    }

    /// <summary>
    /// The retry button restarts pairing from scratch by asking the service for a new code.
    /// </summary>
    private void ShowPairError(string message)
    {
        var btn = new ObdanorButton("حاول مجددًا", ObdanorButtonVariant.Primary) { Height = 50 }.FitWidth(180);
        btn.Click += (_, _) => StartPairing();
        SetBody(CenterColumn(ShieldPic(84), Lbl(message, 14, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, maxWidth: 560), Spacer(6), btn));
    }

    /// <summary>
    /// The retry button reruns the whole session lookup, not just the last failed step.
    /// </summary>
    private void ShowRetry(string message)
    {
        var btn = new ObdanorButton("إعادة المحاولة", ObdanorButtonVariant.Primary) { Height = 50 }.FitWidth(200);
        btn.Click += async (_, _) => await RefreshStateAsync();
        SetBody(CenterColumn(ShieldPic(84), Lbl(message, 13.5f, ObdanorTheme.InkSub, ObdanorTheme.Weight.Medium, maxWidth: 560), Spacer(6), btn));
    }

    // ============ بيت الطفل ============
    private async void ShowChildHome(string sessionJson)
    {
        var web = new WebView2 { Dock = DockStyle.Fill };
        // The WebView2 is attached before the file check. If index.html is missing, ShowRetry
        // replaces it and SetBody disposes it.
        SetBody(web);

        var webHome = Path.Combine(AppContext.BaseDirectory, "webhome");
        if (!File.Exists(Path.Combine(webHome, "index.html")))
        {
            ShowRetry("ملفات «بيت الطفل» غير موجودة. أعِد تثبيت رفيق.");
            return;
        }

        try
        {
            // دليل بيانات ثابت ومستقل لـ WebView2.
            var dataDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Obdanor", "webview2");
            Directory.CreateDirectory(dataDir);
            // A null browser folder makes WebView2 use the installed runtime, with profile data
            // kept in the per-user folder created above.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Marking the request handled suppresses any popup or new window the page tries to
            // open.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // Only absolute URIs with a different host are cancelled, and the host comparison
            // ignores case. A URI that Uri.TryCreate cannot parse as absolute is not cancelled.
            core.NavigationStarting += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    && !uri.Host.Equals(VirtualHost, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                }
            };

            // ملفات بيت الطفل بجانب هذا الملف التنفيذي
            core.SetVirtualHostNameToFolderMapping(VirtualHost, webHome, CoreWebView2HostResourceAccessKind.Allow);

            // نزرع الجلسة وعلامة المنصّة والثيم قبل أي كود صفحة.
            var sessionJsLit = JsonSerializer.Serialize(UiPrefs.Mode);
            var sessionLit = JsonSerializer.Serialize(sessionJson);
            // The script runs at each document creation, before page scripts. Its try/catch keeps
            // a storage failure from stopping the page.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                $"try{{window.localStorage.setItem('obdanor.childSession.v1', {sessionLit});window.localStorage.setItem('obdanor.platform','windows-desktop');window.localStorage.setItem('obdanor.themeMode', {sessionJsLit});}}catch(e){{}}");
            // بيت الطفل يبلّغ بتغيير الثيم وبتسجيل الخروج فنعود لشاشة الربط.
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using var msg = JsonDocument.Parse(e.WebMessageAsJson);
                    if (!msg.RootElement.TryGetProperty("type", out var t)) return;
                    switch (t.GetString())
                    {
                        case "obdanor-theme":
                            if (msg.RootElement.TryGetProperty("mode", out var tm))
                            {
                                var dark = tm.GetString() == "dark";
                                UiPrefs.SetDark(dark);
                                ObdanorTheme.SetDark(dark);    // يبدّل ألوان WinForms
                            }
                            break;
                        case "obdanor-signed-out":
                            // The screen swap is posted with BeginInvoke because SetBody disposes
                            // the WebView2 that is raising this event. Posting lets the handler
                            // return first.
                            BeginInvoke(new MethodInvoker(() => ShowLinkScreen()));
                            break;
                    }
                }
                catch { }
            };
            // The first page is loaded from the mapped virtual host.
            core.Navigate("https://child.obdanor.local/index.html");
        }
        catch
        {
            ShowRetry("تعذّر فتح «بيت الطفل». تأكد أن رفيق مثبَّت كامل، وحاول مرة ثانية.");
        }
    }

    // الخلفية تردّ {"token":"…","child":{…}} أو {"error":"not-paired"}
    private static (string? session, string? error, bool notPaired) ParseSession(string? pipeResponse)
    {
        if (string.IsNullOrWhiteSpace(pipeResponse))
            return (null, "ما قدرنا نتصل بخدمة رفيق. تأكد أن رفيق شغّال على الجهاز.", false);
        try
        {
            using var doc = JsonDocument.Parse(pipeResponse);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err))
            {
                // Any "error" property wins over token. Only the exact value "not-paired" sets
                // notPaired; any other value yields (null, null, false).
                return (null, null, err.GetString() == "not-paired");
            }
            if (!root.TryGetProperty("token", out var tok) || !root.TryGetProperty("child", out var child))
            {
                return (null, "تعذّر فتح رفيق الآن. حاول بعد قليل.", false);
            }
            var tokenLit = JsonSerializer.Serialize(tok.GetString());
            var childRaw = child.GetRawText();
            return ($"{{\"token\":{tokenLit},\"child\":{childRaw}}}", null, false);
        }
        catch
        {
            return (null, "تعذّر فتح رفيق الآن. حاول بعد قليل.", false);
        }
    }

    // ============ أدوات ============
    private static Bitmap MakeQr(string payload)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(10, true);
        // GDI+ reads the stream for as long as the bitmap lives, so it is left open.
        var ms = new MemoryStream(png);
        return new Bitmap(ms);
    }

    /// <summary>
    /// Replaces everything in the body panel with one control docked to fill it. Layout is
    /// suspended so the swap is laid out once.
    /// </summary>
    private void SetBody(Control content)
    {
        _body.SuspendLayout();
        var old = _body.Controls.Cast<Control>().ToArray();
        _body.Controls.Clear();
        // Removed controls are disposed by hand, since Clear alone detaches them without freeing
        // their handles or images; a PictureBox leaves its image to its owner, so that goes first.
        static void FreeImages(Control c)
        {
            if (c is PictureBox p) p.Image?.Dispose();
            foreach (Control k in c.Controls) FreeImages(k);
        }
        foreach (var c in old) { FreeImages(c); c.Dispose(); }
        content.Dock = DockStyle.Fill;
        _body.Controls.Add(content);
        _body.ResumeLayout(true);
    }

    // عمود مركزيّ عامودي داخل الجسم.
    private Panel CenterColumn(params Control[] items)
    {
        var table = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foreach (var it in items)
        {
            // An anchor of None centres each item within its auto-sized cell.
            it.Anchor = AnchorStyles.None;
            table.Controls.Add(it);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        var host = new Panel { Dock = DockStyle.Fill, BackColor = ObdanorTheme.Bg };
        host.Controls.Add(table);
        // For example, a 1080×740 host with a 600×400 table puts the table at Left 240 and Top
        // 170. When the table is larger than the host, the offset is clamped to 0 instead of going
        // negative.
        void fc(object? s, EventArgs e)
        {
            table.Left = Math.Max(0, (host.ClientSize.Width - table.Width) / 2);
            table.Top = Math.Max(0, (host.ClientSize.Height - table.Height) / 2);
        }
        host.Resize += fc;
        table.SizeChanged += fc;
        // Called once right away so the table has a position before the first resize event.
        fc(null, EventArgs.Empty);
        return host;
    }

    /// <summary>
    /// AutoSize makes the PictureBox take the bitmap's own size, which is expected to be size
    /// pixels.
    /// </summary>
    private static PictureBox ShieldPic(int size) => new()
    {
        Image = ObdanorTheme.ShieldBitmap(size),
        SizeMode = PictureBoxSizeMode.AutoSize,
        BackColor = Color.Transparent,
        Margin = new Padding(0, 0, 0, 16)
    };

    // درع حي لشاشة الربط.
    private static LiveShield LiveShieldPic(int size) => new(size, ObdanorTheme.Bg)
    {
        Margin = new Padding(0, 0, 0, 16)
    };

    /// <summary>
    /// A maxWidth above 0 sets MaximumSize with height 0. The label then wraps at that width and
    /// grows in height without limit; 0 leaves it on one line.
    /// </summary>
    private static Label Lbl(string text, float pt, Color color, ObdanorTheme.Weight w, int maxWidth = 0)
    {
        var l = new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = color,
            Font = ObdanorTheme.Font(pt, w),
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.Transparent
        };
        if (maxWidth > 0) l.MaximumSize = new Size(maxWidth, 0);
        return l;
    }

    /// <summary>
    /// The 1-pixel width makes this a pure vertical gap of h pixels inside the column.
    /// </summary>
    private static Panel Spacer(int h) => new()
    {
        Height = h,
        Width = 1,
        BackColor = Color.Transparent,
        Margin = new Padding(0)
    };
}

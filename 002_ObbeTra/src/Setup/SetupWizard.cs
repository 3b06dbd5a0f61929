/*
 * Runs a Windows Forms setup wizard that links this computer to a child profile on a server and
 * then installs the protection agent. The form changes screens by replacing the contents of one
 * body panel through SetBody, and each screen method builds its controls and wires its buttons to
 * the next screen. Pairing requests a code, shows it as text and as a QR image, and polls until
 * the code is claimed. It then approves with the device secret and saves the returned child id and
 * device token to AgentConfig. An optional step removes a chosen local account from
 * Administrators, and installation runs off the UI thread. WindowsAccounts makes its account
 * queries and changes by running PowerShell and parsing the CSV it prints.
 */
using System.Drawing.Drawing2D;
using ObbeTra.Service;

namespace ObbeTra.Setup;

/// <summary>
/// Pairing wizard (Arabic, right-to-left): welcome → the child device shows a code + QR
/// while waiting → confirm → child account → install → done.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SetupWizard : Form
{
    /// <summary>
    /// Used both to build the PairingClient and as the ApiBaseUrl saved into AgentConfig after
    /// approval.
    /// </summary>
    private readonly string _apiBaseUrl;
    /// <summary>
    /// When true, the constructor goes straight to pairing and ShowInstalling jumps to the done
    /// screen without installing anything.
    /// </summary>
    private readonly bool _pairOnly;
    private readonly PairingClient _client;
    private readonly Panel _body;
    /// <summary>
    /// One HttpClient serves every PairingClient call for the form's lifetime and is disposed in
    /// Dispose along with _cts.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// One cancellation source covers every request, poll and delay. It is cancelled when the form
    /// closes and never recreated, so after closing, every pending await ends in
    /// OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Set by each ShowPairing run once a code arrives. ApproveAsync reads its Code and
    /// DeviceSecret, and a later pairing run replaces it.
    /// </summary>
    private PairingRequestResult? _request;
    /// <summary>
    /// Family and child names come from the claimed status. ApproveAsync then overwrites the child
    /// name and fills the child id and token from the approval reply.
    /// </summary>
    private string _familyName = "", _childName = "", _childId = "", _deviceToken = "";
    /// <summary>
    /// Filled from Installer.EnsureInstalled and used to locate the agent and tray executables and
    /// to register the uninstall entry.
    /// </summary>
    private string _installDir = "";

    public SetupWizard(string apiBaseUrl, bool pairOnly = false)
    {
        _apiBaseUrl = apiBaseUrl;
        _pairOnly = pairOnly;
        _client = new PairingClient(_http, _apiBaseUrl);

        Text = "إعداد رفيق";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // With the body's 30-pixel side padding, a 560-wide client area leaves 500 pixels for
        // wrapped labels (see BodyWidth).
        ClientSize = new Size(560, 540);
        BackColor = Branding.Bg;
        ForeColor = Branding.Ink;
        Font = Branding.Font(9.75f);
        Icon = Branding.Load(32);

        _body = new Panel { Dock = DockStyle.Fill, BackColor = Branding.Bg, Padding = new Padding(30, 24, 30, 24) };
        Controls.Add(_body);
        // The header is added after the Fill panel so that it is docked first and takes the top 92
        // pixels; the body then fills the space left below it.
        Controls.Add(BuildHeader());

        // Cancelling here stops polling, retry delays and pending requests when the window closes.
        // Any exception from Cancel is swallowed so closing cannot fail.
        FormClosing += (_, _) => { try { _cts.Cancel(); } catch { } };

        // Re-pair path: skip the welcome and go straight to pairing.
        if (_pairOnly) { ShowPairing(); return; }

        ShowWelcome();
    }

    // ------------------------------------------------------------ chrome ----

    private Control BuildHeader()
    {
        // Two columns: a fixed 64-pixel cell for the 48-pixel logo, and the rest for the stacked
        // title and subtitle.
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 92, BackColor = Branding.Surface,
            ColumnCount = 2, RowCount = 1, Padding = new Padding(26, 0, 26, 0),
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var logo = new PictureBox
        {
            Image = Branding.Load(48).ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage,
            Dock = DockStyle.Fill, BackColor = Color.Transparent,
        };

        var col = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill,
            Padding = new Padding(12, 22, 0, 0), BackColor = Color.Transparent,
        };
        col.Controls.Add(new Label
        {
            Text = "إعداد رفيق", AutoSize = true, ForeColor = Branding.Ink,
            Font = Branding.Font(15f, FontStyle.Bold), Margin = new Padding(0),
        });
        col.Controls.Add(new Label
        {
            Text = "حماية كمبيوتر الطفل", AutoSize = true, ForeColor = Branding.Primary,
            Font = Branding.Font(9.5f), Margin = new Padding(0, 2, 0, 0),
        });

        bar.Controls.Add(logo, 0, 0);
        bar.Controls.Add(col, 1, 0);
        return bar;
    }

    // -------------------------------------------------------- screens --------

    private void ShowWelcome()
    {
        var start = Primary("ابدأ الإعداد");
        start.Click += (_, _) => ShowPairing();
        SetBody(
            Title("مرحبًا بك في إعداد رفيق"),
            Body("سنربط هذا الكمبيوتر بحساب طفلك، ثم نفعّل الحماية عليه. تأكّد أن جوالك فيه تطبيق رفيق قبل أن نبدأ.\n\nالإعداد يستغرق دقيقة تقريبًا، وكل شيء يبقى تحت تحكّمك من جوالك."),
            Spacer(8),
            ButtonRow(start));
    }

    /// <summary>
    /// async void, so callers (constructor, buttons, error retry) fire it and move on. Each call
    /// requests a brand-new code and rebuilds the screen.
    /// </summary>
    private async void ShowPairing()
    {
        // 1) get a code
        var qrHost = new Panel { Height = 200, Dock = DockStyle.Top, BackColor = Color.Transparent };
        var qrBox = new PictureBox { Size = new Size(184, 184), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Top = 8 };
        qrHost.Controls.Add(qrBox);
        // Re-centres the fixed-size QR box whenever the host panel changes width, since the box
        // itself is not docked.
        qrHost.Resize += (_, _) => RepositionQr(qrBox, qrHost);

        var codeLabel = new Label
        {
            Text = "…", AutoSize = false, Height = 50, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Branding.Primary, Font = new Font("Consolas", 26f, FontStyle.Bold),
        };
        var status = Body("بانتظار الربط من جوالك…");

        var instruction = Body("افتح تطبيق رفيق على جوال وليّ الأمر → صفحة الطفل → إعدادات الطفل ⚙ → «ربط جهاز الطفل» → امسح الرمز بالكاميرا، أو أدخل الكود التالي يدويًا:");
        SetBody(
            Title("اربط هذا الكمبيوتر بطفلك"),
            instruction,
            Spacer(6),
            qrHost,
            Spacer(2),
            codeLabel,
            Spacer(4),
            status);

        PairingRequestResult req;
        // Failures other than cancellation show an error whose retry button runs ShowPairing again
        // and so fetches a fresh code.
        try { req = await _client.RequestAsync(_cts.Token); }
        catch (Exception e) when (e is not OperationCanceledException)
        { ShowError("تعذّر بدء الربط. تأكّد من اتصال الإنترنت وحاول مجددًا.", ShowPairing); return; }

        _request = req;
        codeLabel.Text = req.Code;
        // If building or loading the QR image throws, the box stays blank and the typed code in
        // codeLabel is the only way to pair.
        try { qrBox.Image = MakeQr("rafeeqsmart://pair?code=" + req.Code); RepositionQr(qrBox, qrHost); } catch { /* show the code instead */ }

        // 2) poll until claimed, expired (code TTL), or cancelled
        var deadline = DateTime.UtcNow.AddSeconds(req.TtlSeconds);
        // Polls roughly every 3 seconds plus request time until the code's TTL passes; a
        // 300-second TTL allows at most about 100 status checks.
        while (DateTime.UtcNow <= deadline && !_cts.IsCancellationRequested)
        {
            PairingStatusResult? st = null;
            // A failed poll leaves st null, so neither status test below matches and the loop just
            // waits and tries again.
            try { st = await _client.GetStatusAsync(req.Code, _cts.Token); }
            catch (OperationCanceledException) { return; }
            catch { /* transient — keep polling */ }

            // Only "claimed" and "expired" are acted on; any other status string keeps polling.
            if (st?.Status == "claimed")
            {
                _familyName = st.FamilyName ?? ""; _childName = st.ChildName ?? "";
                ShowConfirm();
                return;
            }
            if (st?.Status == "expired") break;

            try { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token); }
            catch (OperationCanceledException) { return; }
        }
        // Reached on timeout or an "expired" status. When the form is closing nothing is shown,
        // because the controls are being torn down.
        if (!_cts.IsCancellationRequested)
            ShowError("انتهت صلاحية الرمز قبل إتمام الربط.", ShowPairing);
    }

    /// <summary>
    /// Centres horizontally: a 500-wide host and 184-wide box give Left = (500 - 184) / 2 = 158.
    /// Math.Max keeps it at 0 when the host is narrower than the box.
    /// </summary>
    private static void RepositionQr(PictureBox qr, Control host)
        => qr.Left = Math.Max(0, (host.ClientSize.Width - qr.Width) / 2);

    private void ShowConfirm()
    {
        var ok = Primary("تأكيد الربط");
        var no = Secondary("إلغاء");
        ok.Click += async (_, _) => await ApproveAsync();
        no.Click += (_, _) => ShowPairing(); // cancel = back to the pairing screen
        SetBody(
            Title("تأكيد الربط"),
            Body($"سيُربط هذا الكمبيوتر بـ:\n\nالعائلة: {_familyName}\nالطفل: {_childName}\n\nهل تريد المتابعة؟"),
            Spacer(8),
            ButtonRow(ok, no));
    }

    /// <summary>
    /// Called from the confirm button after a claimed status. It turns the pairing code into a
    /// saved device identity, then moves on to the account step.
    /// </summary>
    private async Task ApproveAsync()
    {
        // Guards against approving without a code, for example if this runs before any
        // RequestAsync has succeeded.
        if (_request is null) { ShowPairing(); return; }
        SetBody(Title("نُكمل الربط…"), Body("لحظة من فضلك."), Spacer(8), Spinner());
        try
        {
            // The local Windows time-zone id is sent along with the approval.
            var tz = TimeZoneInfo.Local.Id;
            // Retry the approve POST on transient network failure, capped, then one failure message.
            PairingApproveResult? approved = null;
            // Up to three attempts with 2-second pauses. The exception filter only catches on
            // attempts 1 and 2, so a third network failure escapes to the outer catch blocks.
            for (var attempt = 1; attempt <= 3 && approved is null; attempt++)
            {
                try { approved = await _client.ApproveAsync(_request.Code, _request.DeviceSecret, tz, _cts.Token); }
                catch (Exception e) when ((e is HttpRequestException || e is TaskCanceledException) && attempt < 3)
                { await Task.Delay(TimeSpan.FromSeconds(2), _cts.Token); }
            }

            // The server must confirm the link and return both a child and a non-blank token;
            // anything less is treated as a failed pairing.
            if (approved is null || !approved.Linked || approved.Child is null || string.IsNullOrWhiteSpace(approved.DeviceToken))
            { ShowError("لم يكتمل الربط — لم يُصدر الخادم رمز الجهاز.", ShowPairing); return; }

            _childId = approved.Child.Id; _childName = approved.Child.Name; _deviceToken = approved.DeviceToken;

            // Persist the bound identity the moment we have it (BEFORE the account/install steps).
            new AgentConfig
            {
                // The base URL, child id and token are written with a 60-second poll interval.
                // Saving before the account and install steps keeps the binding on disk even if
                // those steps fail.
                ApiBaseUrl = _apiBaseUrl,
                ChildId = _childId,
                DeviceToken = _deviceToken,
                PollSeconds = 60,
            }.Save();

            ShowAccount();
        }
        catch (PairingException e) { ShowError("تعذّر الربط: " + e.Message, ShowPairing); }
        catch (OperationCanceledException) { /* form closing */ }
        catch (Exception e) { ShowError("خطأ غير متوقّع: " + e.Message, ShowPairing); }
    }

    private void ShowAccount()
    {
        // Built-in accounts are left out of the list, so only ordinary local accounts in
        // Administrators can be offered for demotion.
        var users = WindowsAccounts.ListLocalUsers();
        var admins = users.Where(u => u.IsAdministrator && !u.IsBuiltin).Select(u => u.Name).ToList();
        var hasOnlyParent = admins.Count == 0;

        // No admin account to demote: go straight to installing.
        if (hasOnlyParent) { ShowInstalling(); return; }

        var combo = new ComboBox
        {
            Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
            Height = 32, BackColor = Branding.Surface, ForeColor = Branding.Ink,
            Font = Branding.Font(11), FlatStyle = FlatStyle.Flat,
        };
        combo.Items.AddRange(admins.Cast<object>().ToArray());
        // Index 0 is safe here because the early return above guarantees at least one admin entry.
        combo.SelectedIndex = 0;

        var ok = Primary("تحويل وتابع");
        var skip = Secondary("تخطّي");
        ok.Click += (_, _) =>
        {
            // With no selection the demotion check is skipped and installing starts straight away.
            var pick = combo.SelectedItem?.ToString();
            if (!string.IsNullOrWhiteSpace(pick))
            {
                // AccountPlan decides whether this demotion may go ahead. A Block outcome, or a
                // demotion that fails, keeps the user on this screen with the reason shown. Any
                // other outcome that is not Possible moves on without demoting.
                var check = AccountPlan.Evaluate(users, pick!);
                if (check.Outcome == DemotionOutcome.Possible)
                {
                    // DemoteToStandard reports success only on a zero PowerShell exit code; a
                    // false result keeps the user on this screen to act by hand.
                    if (!WindowsAccounts.DemoteToStandard(pick!))
                    {
                        MessageBox.Show($"تعذّر تحويل «{pick}» — نفّذها يدويًّا من إعدادات الحسابات.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                else if (check.Outcome == DemotionOutcome.Block)
                {
                    MessageBox.Show(check.Reason, "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            ShowInstalling();
        };
        skip.Click += (_, _) => ShowInstalling();

        SetBody(
            Title("حساب الطفل على هذا الكمبيوتر"),
            Body("اختر حساب الطفل لنجعله «قياسيًا» (بلا صلاحية مسؤول). هذا أساس الحماية — يمنع الطفل من تعطيل رفيق. حساب وليّ الأمر يبقى مسؤولًا كما هو."),
            Spacer(6),
            combo,
            Spacer(10),
            ButtonRow(ok, skip));
    }

    /// <summary>
    /// Also reused as the retry action of its own error screen, so every step below must tolerate
    /// running a second time.
    /// </summary>
    private async void ShowInstalling()
    {
        // Pair-only (re-link): the child agent is already installed, so just confirm.
        if (_pairOnly) { ShowDone(); return; }

        var log = Body("");
        SetBody(Title("نُفعّل الحماية…"), Spacer(4), Spinner(), Spacer(8), log);
        string? failure = null;
        await Task.Run(() =>
        {
            // The work runs on a pool thread, so progress text is marshalled back to the UI thread
            // with BeginInvoke rather than set directly.
            void Log(string m) => BeginInvoke(new Action(() => log.Text = m));
            try
            {
                // EnsureInstalled returns the target directory and reports its own progress
                // through Log.
                _installDir = Installer.EnsureInstalled(Log);
                Log("نُثبّت خدمة الحماية…");
                var agentExe = Path.Combine(_installDir, "ObbeTra.exe");
                // The service and the tray logon entry are registered only for executables that
                // actually exist in the install directory; a missing file is skipped silently.
                if (File.Exists(agentExe)) ServiceInstaller.Install(agentExe);
                var trayExe = Path.Combine(_installDir, "ObdanorTray.exe");
                if (File.Exists(trayExe)) ServiceInstaller.RegisterTrayAtLogon(trayExe);
                Log("نُسجّل رفيق في «إضافة/إزالة البرامج»…");
                Installer.RegisterUninstall(_installDir);
            }
            catch (Exception e) { Log(failure = "تعذّر إكمال التثبيت: " + e.Message); }
        });
        // A failed step shows its error with a retry, never the done screen.
        if (failure is not null) { ShowError(failure, ShowInstalling); return; }
        ShowDone();
    }

    /// <summary>
    /// The title uses _childName, which by this point holds the name returned by the approval, not
    /// the one from the claimed status.
    /// </summary>
    private void ShowDone()
    {
        var done = Primary("إغلاق");
        done.Click += (_, _) => Close();
        SetBody(
            Title(string.Format("تمّ! رفيق يحمي «{0}» الآن", _childName)),
            Body("رفيق يعمل الآن على هذا الجهاز، وستظهر أيقونته في شريط المهام. تتحكّم بكل شيء من تطبيق رفيق على جوالك.\n\nنصيحة أخيرة: فعّل BitLocker واحفظ مفتاح الاسترجاع لديك — يمنع تعطيل الحماية بإقلاعٍ خارجي."),
            Spacer(10),
            ButtonRow(done));
    }

    /// <summary>
    /// Shared error screen. The retry delegate re-runs whichever step failed, and closing the form
    /// cancels _cts.
    /// </summary>
    private void ShowError(string message, Action retry)
    {
        var again = Primary("حاول مجددًا");
        var quit = Secondary("إغلاق");
        again.Click += (_, _) => retry();
        quit.Click += (_, _) => Close();
        SetBody(
            new Label
            {
                Text = message, AutoSize = true, MaximumSize = new Size(BodyWidth, 0),
                ForeColor = Branding.Danger, Font = Branding.Font(11.5f, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8),
            },
            Spacer(8),
            ButtonRow(again, quit));
    }

    // ------------------------------------------------------- widgets ---------

    private int BodyWidth => _body.ClientSize.Width - _body.Padding.Horizontal;

    /// <summary>
    /// Replaces the whole screen. Layout is suspended so the controls are cleared and added in one
    /// layout pass.
    /// </summary>
    private void SetBody(params Control[] controls)
    {
        _body.SuspendLayout();
        _body.Controls.Clear();
        // With DockStyle.Top, the control added last is docked topmost, so adding in reverse makes
        // the first argument appear at the top.
        for (var i = controls.Length - 1; i >= 0; i--)
        {
            controls[i].Dock = DockStyle.Top;
            _body.Controls.Add(controls[i]);
        }
        _body.ResumeLayout(true);
    }

    /// <summary>
    /// MaximumSize has height 0, meaning unlimited, so AutoSize wraps the text at BodyWidth and
    /// grows the label downward. The width is read when the label is created.
    /// </summary>
    private Label Title(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(BodyWidth, 0),
        ForeColor = Branding.Ink, Font = Branding.Font(15f, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 6),
    };

    private Label Body(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(BodyWidth, 0),
        ForeColor = Branding.InkSub, Font = Branding.Font(10.5f),
        Margin = new Padding(0), Padding = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// Dock is set by SetBody, so only the height matters.
    /// </summary>
    private static Panel Spacer(int h) => new() { Height = h, BackColor = Color.Transparent };

    /// <summary>
    /// Marquee style animates without a value, since install and approval progress are not
    /// measured.
    /// </summary>
    private static Control Spinner() => new ProgressBar
    {
        Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Height = 6, Dock = DockStyle.Top,
    };

    /// <summary>
    /// Filled, borderless 150×40 button for the main action; Secondary gives the outlined 120×40
    /// alternative.
    /// </summary>
    private Button Primary(string text)
    {
        var b = new Button { Text = text };
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Branding.Primary; b.ForeColor = Branding.OnPrimary;
        b.Font = Branding.Font(10.5f, FontStyle.Bold); b.AutoSize = false; b.Size = new Size(150, 40);
        b.Margin = new Padding(8, 0, 0, 0);
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    private Button Secondary(string text)
    {
        var b = new Button { Text = text };
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Branding.Bg; b.ForeColor = Branding.Ink;
        b.Font = Branding.Font(10.5f); b.AutoSize = false; b.Size = new Size(120, 40);
        b.Margin = new Padding(8, 0, 0, 0);
        b.FlatAppearance.BorderColor = Branding.Border; b.FlatAppearance.BorderSize = 1;
        return b;
    }

    private static FlowLayoutPanel ButtonRow(params Button[] buttons)
    {
        // In an RTL form, the row flows right-to-left; order them by priority.
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, Height = 52, Dock = DockStyle.Top, WrapContents = false,
        };
        foreach (var b in buttons) row.Controls.Add(b);
        return row;
    }

    // ------------------------------------------------------ QR (QRCoder) ------

    private static Bitmap MakeQr(string payload)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // Error correction level Q lets the code survive partial damage at the cost of a denser
        // grid.
        using var data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
        using var png = new QRCoder.PngByteQRCode(data);
        // 10 pixels per module, with the quiet-zone border drawn so scanners can find the code's
        // edges.
        var bytes = png.GetGraphic(10, true);
        // GDI+ reads the stream for as long as the bitmap lives, so it is left open.
        var ms = new MemoryStream(bytes);
        return new Bitmap(ms);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the objects this form created are released here; child controls are disposed by the
        // base class.
        if (disposing) { _cts.Dispose(); _http.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>Enumerate / modify local Windows accounts (through PowerShell).</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsAccounts
{
    /// <summary>
    /// Case-insensitive names of accounts Windows creates itself; ListLocalUsers flags them as
    /// built-in so the wizard never offers them.
    /// </summary>
    private static readonly HashSet<string> Builtins = new(StringComparer.OrdinalIgnoreCase)
    { "Administrator", "Guest", "DefaultAccount", "WDAGUtilityAccount" };

    /// <summary>Human local accounts + whether each is a member of Administrators.</summary>
    public static IReadOnlyList<LocalUser> ListLocalUsers()
    {
        // Combines two PowerShell queries: the Administrators group membership and the list of
        // local users with their enabled flag, matched by name ignoring case.
        var admins = AdministratorMembers();
        var result = new List<LocalUser>();
        foreach (var (name, enabled) in LocalUsersWithEnabled())
            result.Add(new LocalUser(name, admins.Contains(name), Builtins.Contains(name), enabled));
        return result;
    }

    /// <summary>Remove from Administrators. Never touches BUILTIN\Administrators itself.</summary>
    public static bool DemoteToStandard(string user)
    {
        // S-1-5-32-544 = Builtin Administrators, regardless of its (possibly Arabic) name.
        var safe = PsLiteral(user);
        // The name goes through PsLiteral so that quotes in it stay inside the single-quoted
        // PowerShell literal; for example user'1 becomes user''1.
        var rc = Run("powershell", "-NoProfile -NonInteractive -Command \"Remove-LocalGroupMember -SID S-1-5-32-544 -Member '" + safe + "' -ErrorAction Stop\"");
        return rc == 0;
    }

    /// <summary>Create an enabled, NON-administrator local account with no password.</summary>
    public static bool CreateStandardUser(string name)
    {
        var safe = PsLiteral(name);
        // -NoPassword and -AccountNeverExpires create a password-less account; this command adds
        // it to no group, so it is not an administrator.
        var rc = Run("powershell", "-NoProfile -NonInteractive -Command \"New-LocalUser -Name '" + safe + "' -NoPassword -AccountNeverExpires -ErrorAction Stop\"");
        return rc == 0;
    }

    /// <summary>Basic SAM account-name validation.</summary>
    public static bool IsValidUserName(string? name)
    {
        var n = (name ?? "").Trim();
        // The length is checked after trimming, so " child " passes as five characters while a
        // 21-character name fails.
        if (n.Length == 0 || n.Length > 20) return false;
        if (n.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']', ';', '=', ',', '+' }) >= 0) return false;
        return n.Trim('.', ' ').Length > 0; // not only dots/spaces
    }

    public static string CurrentUserName => Environment.UserName;

    /// <summary>Escapes a value for a single-quoted PowerShell literal inside a double-quoted -Command argument.</summary>
    private static string PsLiteral(string s)
        => s.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B")
            .Replace("\"", "\\\"");

    /// <summary>Member NAMES of local group “Administrators”, language-independent (SID, not group name).</summary>
    private static HashSet<string> AdministratorMembers()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // ConvertTo-Csv prints a header line and then one quoted Name per line, which the loop
        // below reduces to bare account names.
        var outp = Capture("powershell", "-NoProfile -NonInteractive -Command \"Get-LocalGroupMember -SID S-1-5-32-544 | Select-Object Name | ConvertTo-Csv -NoTypeInformation\"");
        var first = true;
        foreach (var raw in outp.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0) continue;
            if (first) { first = false; continue; } // header
            var n = line.Trim('"');
            var slash = n.LastIndexOf('\\');
            if (slash >= 0) n = n[(slash + 1)..];
            if (n.Length > 0) set.Add(n);
        }
        return set;
    }

    private static IEnumerable<(string Name, bool Enabled)> LocalUsersWithEnabled()
    {
        var outp = Capture("powershell", "-NoProfile -NonInteractive -Command \"Get-LocalUser | Select-Object Name,Enabled | ConvertTo-Csv -NoTypeInformation\"");
        var list = new List<(string, bool)>();
        var first = true;
        foreach (var raw in outp.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0) continue;
            if (first) { first = false; continue; } // header row
            // A plain comma split assumes no account name contains a comma, which IsValidUserName
            // also forbids.
            var parts = line.Split(',');
            if (parts.Length < 2) continue;
            var name = parts[0].Trim().Trim('"');
            // Enabled prints as "True" or "False"; any other text counts as disabled.
            var enabled = parts[1].Trim().Trim('"').Equals("True", StringComparison.OrdinalIgnoreCase);
            if (name.Length > 0) list.Add((name, enabled));
        }
        return list;
    }

    /// <summary>
    /// Any start failure or exception yields an empty string, so callers then see no users and no
    /// administrators instead of an error.
    /// </summary>
    private static string Capture(string file, string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return "";
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child process; WaitForExit then allows up to 15 seconds.
            var outp = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            return outp;
        }
        catch { return ""; }
    }

    private static int Run(string file, string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return -1;
            // If the process is still running after 15 seconds, reading ExitCode throws and the
            // catch returns -1, the same value as a failed start.
            p.WaitForExit(15000);
            return p.ExitCode;
        }
        catch { return -1; }
    }
}

/*
 * A right-to-left WinForms dialog that lets the parent put the child on a standard account. It can
 * either demote an existing local account after an AccountPlan check or create a new standard
 * user. Build lays out a scrolling top-down page of headings, two cards, a status label and
 * buttons, then fills the account list. Both actions report through SetStatus. A success also
 * relabels the done button and reloads the list. The skip link closes the window only after a
 * confirming Yes.
 */
using System.Drawing;
using ObbeTra.Service;
using ObbeTra.UI;

namespace ObbeTra.Setup;

/// <summary>
/// «أمّن جهاز الطفل»: الطفل يستخدم حسابًا «قياسيًّا» (ليس مسؤولًا)، ويبقى
/// المسؤول على حساب الولي الخاص بكلمة سر.
/// يُفتح بـ --secure-accounts.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SecureAccountsWindow : Form
{
    /// <summary>
    /// These fields are assigned in Build, which the constructor calls, hence the null-forgiving
    /// initialisers.
    /// </summary>
    private ComboBox _accounts = null!;
    private TextBox _newName = null!;
    private Label _status = null!;
    /// <summary>
    /// Kept as a field so that Succeed can relabel it.
    /// </summary>
    private ObdanorButton _done = null!;

    public SecureAccountsWindow()
    {
        Text = "رفيق — أمّن جهاز الطفل";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ObdanorTheme.Bg;
        ForeColor = ObdanorTheme.Ink;
        Font = ObdanorTheme.Font(10.5f);
        Icon = ObdanorTheme.Shield(32);
        ClientSize = new Size(600, 640);
        // Title-bar theming needs a window handle, so it is applied once the handle exists rather
        // than directly in the constructor.
        HandleCreated += (_, _) => ObdanorTheme.ApplyTitleBar(this);
        // Build must run after ClientSize is set, because it derives content width from
        // ClientSize.Width.
        Build();
    }

    private void Build()
    {
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(30, 26, 30, 20),
            BackColor = ObdanorTheme.Bg,
        };

        // 60 is the page's left plus right padding (30 + 30). Subtracting the scrollbar width
        // keeps content clear of it when AutoScroll shows it. With a 17-pixel scrollbar: 600 - 60
        // - 17 = 523.
        var contentWidth = ClientSize.Width - 60 - SystemInformation.VerticalScrollBarWidth;

        page.Controls.Add(new PictureBox
        {
            Image = ObdanorTheme.ShieldBitmap(60),
            SizeMode = PictureBoxSizeMode.AutoSize,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 10),
        });
        page.Controls.Add(Head("أمّن جهاز الطفل", 20f, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, contentWidth));
        page.Controls.Add(Head("عشان الطفل ما يقدر يحذف رفيق أو يعطّله", 12f, ObdanorTheme.Primary, ObdanorTheme.Weight.Medium, contentWidth));
        page.Controls.Add(Head(
            "الفكرة بسيطة: الطفل يستخدم حساب «قياسي» (عادي)، وانت تبقى على حسابك «المسؤول» بكلمة سر تعرفها انت بس. كذا الطفل ما يقدر يشيل رفيق، وانت تتحكّم كامل.",
            11.5f, ObdanorTheme.InkSub, ObdanorTheme.Weight.Regular, contentWidth, new Padding(0, 8, 0, 16)));

        // (أ) حساب طفل موجود — تحويله مباشرة.
        _accounts = Combo(contentWidth - 40);
        // Controls inside a card are 40 pixels narrower than the card, matching MakeCard's
        // 20-pixel inset on each side.
        var makeChild = new ObdanorButton("اجعله حساب الطفل (قياسي)", ObdanorButtonVariant.Primary)
            { Height = 48, Margin = new Padding(0, 12, 0, 0) }
            .FitWidth(240, 0);
        makeChild.Click += (_, _) => MakeExistingChild();
        page.Controls.Add(MakeCard(contentWidth, new Control[]
        {
            Head("اختر حساب الطفل على هذا الكمبيوتر:", 12.5f, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, contentWidth - 40, new Padding(0, 0, 0, 8)),
            _accounts,
            makeChild,
        }));

        // (ب) إنشاء حساب جديد للطفل.
        var or = Head("أو", 12f, ObdanorTheme.Ink300, ObdanorTheme.Weight.Bold, contentWidth,
            new Padding(0, 6, 0, 6));
        // TextAlign centres the text inside the label, and Anchor None makes the top-down flow
        // panel centre the label in its column.
        or.TextAlign = ContentAlignment.MiddleCenter;
        or.Anchor = AnchorStyles.None;
        page.Controls.Add(or);

        _newName = Input(contentWidth - 40, "اسم حساب الطفل، مثال: فيصل");
        var createBtn = new ObdanorButton("أنشئ حساب الطفل", ObdanorButtonVariant.Primary)
            { Height = 48, Margin = new Padding(0, 12, 0, 0) }
            .FitWidth(200, 0);
        createBtn.Click += (_, _) => CreateChild();
        page.Controls.Add(MakeCard(contentWidth, new Control[]
        {
            Head("أنشئ حساب جديد للطفل (قياسي):", 12.5f, ObdanorTheme.Ink, ObdanorTheme.Weight.Bold, contentWidth - 40, new Padding(0, 0, 0, 8)),
            _newName,
            createBtn,
        }));

        // Starts empty; SetStatus later sets both its text and its colour.
        _status = Head("", 12f, ObdanorTheme.Primary, ObdanorTheme.Weight.Bold, contentWidth, new Padding(0, 14, 0, 8));
        page.Controls.Add(_status);

        _done = new ObdanorButton("تم", ObdanorButtonVariant.Primary) { Height = 50, Margin = new Padding(0, 6, 0, 0) }
            .FitWidth(160, 0);
        // Done only closes the window; no dialog result is set.
        _done.Click += (_, _) => Close();
        page.Controls.Add(_done);

        var skip = new LinkLabel
        {
            Text = "تخطّي الآن (غير مستحسن — يبقى الطفل قادرًا على حذف رفيق)",
            AutoSize = true,
            LinkColor = ObdanorTheme.Ink300,
            ActiveLinkColor = ObdanorTheme.Risk,
            Font = ObdanorTheme.Font(10f),
            Margin = new Padding(0, 12, 0, 0),
            BackColor = Color.Transparent,
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        // MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter does not skip.
        skip.LinkClicked += (_, _) =>
        {
            if (MessageBox.Show(
                "لو تخطّيت، الطفل ممكن يحذف رفيق ويفكّ الحماية.\nمتأكد تبي تتخطّى؟",
                "تنبيه", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                Close();
        };
        page.Controls.Add(skip);

        Controls.Add(page);
        // Runs after _accounts exists. Succeed calls it again after each change.
        LoadAccounts();
    }

    /// <summary>
    /// Offers enabled, non-built-in local accounts, excluding the current user (compared
    /// case-insensitively), so the parent's own account is never listed. Standard accounts are
    /// included. Any error leaves the list empty.
    /// </summary>
    private void LoadAccounts()
    {
        _accounts.Items.Clear();
        try
        {
            var me = WindowsAccounts.CurrentUserName;
            foreach (var u in WindowsAccounts.ListLocalUsers())
            {
                // تشمل القائمة الحسابات القياسية أيضًا، فحساب الطفل غالبًا قياسي.
                if (!u.IsBuiltin && u.IsEnabled
                    && !string.Equals(u.Name, me, StringComparison.OrdinalIgnoreCase))
                    _accounts.Items.Add(u.Name);
            }
        }
        catch { /* القائمة اختيارية */ }

        // The parenthesised placeholder is added but not selected, and MakeExistingChild refuses
        // any item that starts with "(".
        if (_accounts.Items.Count > 0) _accounts.SelectedIndex = 0;
        else _accounts.Items.Add("(لا يوجد حساب آخر — أنشئ حساب الطفل من تحت)");
    }

    private void MakeExistingChild()
    {
        // A null selection or the placeholder is refused before any account call is made.
        var name = _accounts.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("(")) { SetStatus("اختر حساب الطفل أول، أو أنشئ حسابًا جديدًا من تحت.", false); return; }

        // فحص AccountPlan قبل التحويل.
        var check = AccountPlan.Evaluate(WindowsAccounts.ListLocalUsers(), name);
        // Users are re-read here instead of reusing what LoadAccounts saw. Every outcome other
        // than Possible and AlreadyStandard shows one fixed message rather than check.Reason.
        switch (check.Outcome)
        {
            case DemotionOutcome.Possible:
                // Only a true result counts as success; false leaves the account unchanged and
                // shows an error.
                if (WindowsAccounts.DemoteToStandard(name))
                    Succeed($"صار «{name}» حساب طفل محميًّا ✅");
                else
                    SetStatus($"تعذّر تحويل «{name}». جرّب من إعدادات ويندوز، أو أنشئ حساب طفل جديد.", false);
                break;
            case DemotionOutcome.AlreadyStandard:
                Succeed($"«{name}» أصلًا حساب قياسي محميّ ✅");
                break;
            default:
                SetStatus("هذا آخر حساب مسؤول، ما نقدر نخليه قياسي (بيقفل الجهاز). أنشئ حساب طفل جديد من تحت 👇", false);
                break;
        }
    }

    /// <summary>
    /// The name is trimmed, then checked with IsValidUserName before any creation is attempted. A
    /// creation failure only shows a hint.
    /// </summary>
    private void CreateChild()
    {
        var name = _newName.Text.Trim();
        if (!WindowsAccounts.IsValidUserName(name))
        {
            SetStatus("اكتب اسمًا صحيحًا لحساب الطفل (بدون رموز، وأقل من ٢٠ حرفًا).", false);
            return;
        }
        if (WindowsAccounts.CreateStandardUser(name))
            Succeed($"أنشأنا حساب «{name}» للطفل (قياسي) ✅\nخلّي طفلك يدخل بهذا الحساب، وحسابك يبقى لك بكلمة سر.");
        else
            SetStatus($"تعذّر إنشاء «{name}». يمكن الاسم مستخدم — جرّب اسمًا ثانيًا.", false);
    }

    /// <summary>
    /// Appends fixed advice and shows it in the success colour, relabels the done button, and
    /// reloads the list so the combo reflects the changed accounts.
    /// </summary>
    private void Succeed(string message)
    {
        SetStatus(message + "\n\nآخر نصيحة: خلّي على حسابك المسؤول كلمة سر — هي اللي تمنع الطفل يفكّ رفيق.", true);
        _done.Text = "تم — إغلاق";
        LoadAccounts();
    }

    /// <summary>
    /// ok selects Primary for success and Risk for errors; the same label serves both.
    /// </summary>
    private void SetStatus(string text, bool ok)
    {
        _status.ForeColor = ok ? ObdanorTheme.Primary : ObdanorTheme.Risk;
        _status.Text = text;
    }

    /// <summary>
    /// Builds an auto-sizing, right-aligned label that wraps at maxWidth (height 0 means no height
    /// limit). The bottom margin defaults to 4 when no margin is given.
    /// </summary>
    private static Label Head(string text, float pt, Color color, ObdanorTheme.Weight w, int maxWidth, Padding? margin = null) =>
        new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(maxWidth, 0),
            ForeColor = color,
            Font = ObdanorTheme.Font(pt, w),
            Margin = margin ?? new Padding(0, 0, 0, 4),
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
        };

    /// <summary>
    /// The inner panel sits at (20, 20) and is capped at width - 40, giving a 20-pixel inset. Card
    /// height is fixed once, at build time, as the content's preferred height plus 40. For example,
    /// content 150 pixels high gives a 190-pixel card, and the card does not resize later.
    /// </summary>
    private static Card MakeCard(int width, params Control[] contents)
    {
        var inner = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
            Location = new Point(20, 20),
            MaximumSize = new Size(width - 40, 0),
        };
        foreach (var c in contents) inner.Controls.Add(c);
        var card = new Card { Width = width, Height = inner.PreferredSize.Height + 40, Margin = new Padding(0, 0, 0, 8) };
        card.Controls.Add(inner);
        return card;
    }

    /// <summary>
    /// DropDownList prevents typing, so SelectedItem is always one of the listed entries or null.
    /// </summary>
    private ComboBox Combo(int width) => new()
    {
        Width = width,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Height = 40,
        FlatStyle = FlatStyle.Flat,
        BackColor = ObdanorTheme.Surface,
        ForeColor = ObdanorTheme.Ink,
        Font = ObdanorTheme.Font(12f),
        RightToLeft = RightToLeft.Yes,
    };

    /// <summary>
    /// PlaceholderText shows the example name only while the box is empty; Trim in CreateChild
    /// handles stray spaces.
    /// </summary>
    private TextBox Input(int width, string placeholder)
    {
        var tb = new TextBox
        {
            Width = width,
            Height = 40,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ObdanorTheme.Surface,
            ForeColor = ObdanorTheme.Ink,
            Font = ObdanorTheme.Font(13f),
            RightToLeft = RightToLeft.Yes,
            PlaceholderText = placeholder,
        };
        return tb;
    }
}

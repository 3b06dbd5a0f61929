/*
 * Base class for fixed-width, top-most dialog windows built from a centred column of controls. A
 * subclass builds labels and shields with the helper methods, then passes them to Compose. The
 * window height then follows the column: each time the column resizes, FitToContent resets the
 * client size, which resizes the host and re-centres the column horizontally.
 */
using System.Runtime.Versioning;
using ObbeTra.UI;

namespace ObbeTra.Tray;

// نافذة معلومات: درع + عنوان + وصف + زر، بألوان وخطوط ثيم رفيق.
[SupportedOSPlatform("windows")]
internal class NoticeWindow : Form
{
    /// <summary>
    /// Fixed client width in pixels; only the height changes with the content.
    /// </summary>
    private readonly int _width;
    private const int Pad = 28;

    /// <summary>
    /// The constructor is protected, so the window is only created through a subclass.
    /// </summary>
    protected NoticeWindow(int width = 460)
    {
        _width = width;
        Text = "رفيق";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = ObdanorTheme.Bg;
        ForeColor = ObdanorTheme.Ink;
        Font = ObdanorTheme.Font(10.5f, ObdanorTheme.Weight.Regular);
        Icon = ObdanorTheme.Shield(32);
        HandleCreated += (_, _) => ObdanorTheme.ApplyTitleBar(this);
    }

    /// <summary>
    /// Width left after Pad on both sides. For example, the default width of 460 gives 460 − 56 =
    /// 404 for wrapping labels.
    /// </summary>
    protected int ContentWidth => _width - 56;

    // العمود بالوسط; الحجم يُحسب من جديد بعد العرض (OnShown).
    private TableLayoutPanel? _table;
    private Panel? _host;

    /// <summary>
    /// Subclasses call this once, after building their controls, to place them top to bottom.
    /// </summary>
    protected void Compose(params Control[] column)
    {
        var table = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foreach (var c in column)
        {
            c.Anchor = AnchorStyles.None;
            table.Controls.Add(c);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _table = table;

        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        host.Controls.Add(table);
        Controls.Add(host);
        _host = host;

        host.Resize += (_, _) => PositionTable();
        // Column size changes lead to FitToContent, which resizes the window, which resizes the
        // host, which runs PositionTable.
        table.SizeChanged += (_, _) => FitToContent();
        FitToContent();
    }

    // حجم النافذة بحسب العمود الفعلي + هوامش، ثم توسيطه أفقيًّا ووضعه قرب الأعلى.
    private void FitToContent()
    {
        if (_table is null || _table.IsDisposed) return;
        _table.PerformLayout();        // يحسب مواضع عناصر العمود وحجمه
        // The larger of the actual and preferred height is used, so a column that has not finished
        // laying out is not cut short.
        var innerH = Math.Max(_table.Height, _table.PreferredSize.Height);
        // For example, a 300-pixel column gives a client height of 300 + 56 = 356, which leaves
        // Pad above and below.
        ClientSize = new Size(_width, innerH + Pad * 2);
        PositionTable();
    }

    private void PositionTable()
    {
        if (_table is null || _table.IsDisposed || _host is null) return;
        _table.Left = Math.Max(0, (_host.ClientSize.Width - _table.Width) / 2);
        // Only the horizontal position is centred; the top stays fixed at Pad.
        _table.Top = Pad;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        FitToContent();
    }

    // درع رفيق الحي.
    protected LiveShield Shield(int size = 96) => new(size, ObdanorTheme.Bg)
    {
        Margin = new Padding(0, 0, 0, 14)
    };

    protected Label Title(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = ObdanorTheme.Ink,
        Font = ObdanorTheme.Font(17, ObdanorTheme.Weight.Bold),
        Margin = new Padding(0, 0, 0, 8)
    };

    protected Label Body(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = ObdanorTheme.InkSub,
        Font = ObdanorTheme.Font(11.5f, ObdanorTheme.Weight.Regular),
        Margin = new Padding(0, 0, 0, 18)
    };

    /// <summary>
    /// Starts empty and shares the same wrapping width as Title and Body.
    /// </summary>
    protected Label StatusLine() => new()
    {
        Text = "",
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = ObdanorTheme.Primary,
        Font = ObdanorTheme.Font(11, ObdanorTheme.Weight.Bold),
        Margin = new Padding(0, 0, 0, 12)
    };
}

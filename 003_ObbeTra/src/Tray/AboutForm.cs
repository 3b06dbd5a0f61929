using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows.Forms;
using ObbeTra.UI;

namespace ObbeTra.Tray;

/// <summary>The fuller "about Obdanor" card — brand, tagline, and the truth about
/// what the app is and isn't.</summary>
[SupportedOSPlatform("windows")]
internal sealed class AboutForm : NoticeWindow
{
    public AboutForm() : base(500)
    {
        Text = "عن رفيق";
        ShowInTaskbar = true;                           // an about card behaves like one — own taskbar entry
        TopMost = false;
        var logo = Shield(104);
        var title = Title("رفيق");
        var tagline = Tagline("مساعدك الذكي لحماية كمبيوتر الطفل");
        var body = Body("رفيق يحمي هذا الجهاز ويساعد على استخدامٍ صحّي.");
        var bullets = Bullets(
            "كل الإعدادات والتحكّم بيد وليّ الأمر من تطبيق رفيق على جواله.",
            "رفيق يعمل بشفافية — لا شيء مخفيّ عنك.",
            "يقدر وليّ الأمر يشيل رفيق في أي وقت.");
        var version = new Label
        {
            Text = "الإصدار " + AppVersion(),
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = ObdanorTheme.Ink300,
            Font = ObdanorTheme.Font(10f, ObdanorTheme.Weight.Medium),
            Margin = new Padding(0, 4, 0, 14),
            BackColor = Color.Transparent,
        };

        // Fixed width. FitWidth isn't applied, so a longer caption would be ellipsized.
        var ok = new ObdanorButton("تمام", ObdanorButtonVariant.Primary) { Width = 150 };
        ok.Click += (_, _) => Close();

        Compose(logo, title, tagline, body, bullets, version, ok);
    }

    private Label Tagline(string text) => new()
    {
        Text = text,
        AutoSize = true,
        // Keep this inside the content column — otherwise the label spans the full
        // window width and its internal text sits at the container edge instead of
        // near the logo above it.
        MaximumSize = new Size(ContentWidth, 0),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = ObdanorTheme.Primary,
        Font = ObdanorTheme.Font(12f, ObdanorTheme.Weight.Medium),
        Margin = new Padding(0, 0, 0, 14),
        BackColor = Color.Transparent,
    };

    /// <summary>Bullet rows are right-aligned RTL text — the bullet sits at the line's
    /// start (right edge for RTL), so it naturally lands at the right.</summary>
    private Control Bullets(params string[] lines) => new Label
    {
        Text = string.Join("\n\n", System.Linq.Enumerable.Select(lines, l => "•  " + l)),
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        TextAlign = ContentAlignment.TopRight,
        RightToLeft = RightToLeft.Yes,
        ForeColor = ObdanorTheme.InkSub,
        Font = ObdanorTheme.Font(11.5f, ObdanorTheme.Weight.Regular),
        Margin = new Padding(0, 0, 0, 16),
        BackColor = Color.Transparent,
    };

    private static string AppVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}

using System.Windows.Forms;
using ObbeTra.UI;

namespace ObbeTra.Tray;

/// <summary>
/// إقرار حظر الوقت: «الحين وقت النوم، ورفيق وقّف الألعاب والبرامج.» / «خلص
/// وقت الترفيه.» / «أنجز مهامك أول.»
/// «تمام» يُخفيها لهذا السبب حتى يتغيّر.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class TimeBlockWindow : NoticeWindow
{
    public string Kind { get; }

    public TimeBlockWindow(string kind) : base(width: 480)
    {
        Kind = kind;
        var (title, body) = Copy(kind);

        var ok = new ObdanorButton("تمام", ObdanorButtonVariant.Primary) { Width = 160 };
        // «تمام» يُخفي هذا الحظر حتى يتغيّر السبب؛ Enter وEscape يغلقانها كذلك
        ok.Click += (_, _) => Close();
        // No AcceptButton is set; Enter and Escape are handled in KeyDown instead, which needs
        // KeyPreview so the form sees keys before the button.
        AcceptButton = null;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Escape) Close(); };

        Compose(Shield(100), Title(title), Body(body), ok);
    }

    /// <summary>
    /// Unknown kinds, including values this window does not name, fall through to the screen-time
    /// message.
    /// </summary>
    private static (string Title, string Body) Copy(string kind) => kind switch
    {
        "sleep" => ($"وقت النوم 🌙",
            "الحين وقت النوم، ورفيق وقّف الألعاب والبرامج لين الصباح.\nنشوفك بكرة إن شاء الله 💙"),
        "entertainment" => ($"خلص وقت الترفيه 🎮",
            "خلص وقت اللعب لهذا الوقت.\nترجع للألعاب في وقت الترفيه الجاي 💙"),
        "after-tasks" => ($"أنجز مهامك أول ✅",
            "الترفيه يفتح بعد ما تخلّص مهام اليوم.\nيلا نخلّصها وينفتح لك 💪"),
        // أي سبب آخر: انتهى وقت الشاشة
        _ => ($"خلص وقت الشاشة ⏰",
            "خلص وقتك على الشاشة لهذا الوقت.\nنلتقي قريب 💙"),
    };
}

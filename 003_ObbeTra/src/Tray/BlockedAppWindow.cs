using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObbeTra.UI;

namespace ObbeTra.Tray;

/// <summary>Shown in the child's language when they open an app obdanor has blocked.
/// Explains the block warmly and offers one button: ask a parent to open the app.
/// The button result is interpreted from the service's reply so the child gets an
/// honest status line (sent / already asked today / couldn't reach the parent).</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class BlockedAppWindow : NoticeWindow
{
    private readonly Label _status;
    private readonly ObdanorButton _action;
    /// <summary>
    /// Once a request has gone out, the same button closes the window instead of asking again.
    /// </summary>
    private bool _sent;

    public string AppRef { get; }

    public BlockedAppWindow(string appRef) : base(480)
    {
        AppRef = appRef;
        string appName = Prettify(appRef);

        _status = StatusLine();
        _action = new ObdanorButton("اطلب فتحه", ObdanorButtonVariant.Primary) { Width = 180 };
        _action.Click += async (_, _) => await OnActionAsync();

        Compose(
            Shield(98),
            Title("هذا البرنامج محجوب 🔒"),
            Body("«" + appName + "» مقفول على هذا الجهاز حاليًا.\nتقدر تطلب من والدك يفتحه لك."),
            _status,
            _action);
    }

    /// <summary>Button press: send the request once, otherwise close the window.</summary>
    private async Task OnActionAsync()
    {
        if (_sent)
        {
            Close();
            return;
        }

        // Disabled during the round-trip so a second click can't send a duplicate request while
        // the first is still pending.
        _action.Enabled = false;
        _status.ForeColor = ObdanorTheme.InkSub;
        _status.Text = "جاري الإرسال…";

        // The 22s limit covers connecting, writing and reading together. A timeout comes back as
        // null.
        var reply = await BlockStatusClient.RequestAppOpenAsync(AppRef, TimeSpan.FromSeconds(22));
        var (sent, message) = Interpret(reply);

        _status.ForeColor = sent ? ObdanorTheme.Primary : ObdanorTheme.Ink;
        _status.Text = message;
        // Re-enabled on failure as well, so the child can retry. On success the press that follows
        // only closes the window.
        _action.Enabled = true;
        if (sent)
        {
            _sent = true;
            _action.Text = "تمام";
        }
    }

    /// <summary>Reads the service's pipe reply into a friendly child-Arabic line.
    /// Shapes: {decided,priorDecision} allow | {throttled:true} | {item:{...}} | {error} | null.</summary>
    private static (bool sent, string message) Interpret(string? reply)
    {
        // Null or blank means the pipe failed or timed out, not that the service refused.
        if (string.IsNullOrWhiteSpace(reply))
            return (false, "ما قدرنا نرسل الطلب الحين. تأكد من الإنترنت وحاول مرة ثانية.");
        try
        {
            using var doc = JsonDocument.Parse(reply);
            var root = doc.RootElement;
            // Checks run in order, so an allow decision wins over any other field. A decided value
            // that isn't a string makes GetString throw, which ends in the generic failure line.
            if (root.TryGetProperty("decided", out var decided) && decided.GetString() == "allow")
                return (true, "صار مسموح ✅ جرّب تفتحه الحين.");
            // A throttled reply counts as sent because a request for today already exists. The
            // button then turns into "close".
            if (root.TryGetProperty("throttled", out var t) && t.ValueKind == JsonValueKind.True)
                return (true, "طلبته اليوم 🙂 جرّب بكرة.");
            if (root.TryGetProperty("item", out _))
                return (true, "أرسلنا طلبك لوالدك ✅ بيوصله على جواله.");
            if (root.TryGetProperty("error", out _))
                return (false, "ما قدرنا نرسل الطلب الحين. حاول بعد شوي.");
        }
        catch { }
        // Malformed JSON and unrecognised shapes both end here as a not-sent result.
        return (false, "ما قدرنا نرسل الطلب الحين. حاول بعد شوي.");
    }

    private static string Prettify(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "هذا البرنامج";
        // Only the first character is upper-cased, so "discord" becomes "Discord". Non-Latin first
        // letters pass through unchanged.
        return char.ToUpperInvariant(name[0]) + name[1..];
    }
}

using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ObbeTra.UI;

namespace ObbeTra.Tray;

/// <summary>
/// «بيت الطفل» as a native window: a WebView2 hosting the bundled page. The
/// page authenticates as a lite device; the device token (obtained over the
/// service pipe) is seeded into its localStorage via WebView2 init-scripts
/// before any page script runs — no browser, no tabs, no download surface.
///
/// The web page lives under <c>exe-dir/webhome/</c>. It is served from the
/// virtual host <c>child.obdanor.local</c> (never file:// — the page uses fetch,
/// which breaks on file origins).
/// </summary>
internal sealed class ChildHomeWindow : Form
{
    private const string VirtualHost = "child.obdanor.local";
    private const string EntryUrl = "https://" + VirtualHost + "/index.html";

    private readonly string _sessionJson;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Private: only Open builds the window, and only after a session has been parsed, so the page
    /// never loads without one.
    /// </summary>
    private ChildHomeWindow(string sessionJson)
    {
        _sessionJson = sessionJson;
        Text = "بيت الطفل — رفيق";
        Icon = Branding.Load(32);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new System.Drawing.Size(900, 640);
        Controls.Add(_web);
        // Async void handler. Initialisation runs once the form is loading, so Close below can end
        // it early.
        Load += async (_, _) => await InitAsync();
    }

    private static string WebHomeDir =>
        Path.Combine(AppContext.BaseDirectory, "webhome");

    private async Task InitAsync()
    {
        // The web root may not be next to the exe (moved install). Probe the
        // known entry file; bail to a friendly message rather than a blank 404.
        var webHome = WebHomeDir;
        // Only the entry file is probed. Other missing assets would still surface inside the page.
        if (!File.Exists(Path.Combine(webHome, "index.html")))
        {
            MessageBox.Show("ملفات «بيت الطفل» غير موجودة على هذا الجهاز. أعد تثبيت رفيق.",
                "بيت الطفل", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }

        // WebView2 user data under the user profile (a service account could
        // otherwise start in a read-only system32 directory).
        var udf = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdanor", "webview2");
        // No-op when the folder already exists.
        Directory.CreateDirectory(udf);

        // A null browser folder means the installed WebView2 runtime is used.
        var env = await CoreWebView2Environment.CreateAsync(null, udf);
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;

        // Parent-grade surface: no dev tools, no context menus, no popups, and
        // navigation pinned to the bundled page's virtual host.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Marking the event handled without supplying a window drops the popup entirely.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.NavigationStarting += (_, e) =>
        {
            // Only navigations to a different host are cancelled. The host comparison ignores
            // case.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
                && !u.Host.Equals(VirtualHost, StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };

        // The mapping must exist before Navigate, or the first request to the virtual host has
        // nothing to serve.
        core.SetVirtualHostNameToFolderMapping(VirtualHost, webHome,
            CoreWebView2HostResourceAccessKind.Allow);

        // Seed the paired-device session before any page script runs. The JSON
        // is serialized as a JSON string literal so it is a valid JS string-literal argument.
        var sessionLit = JsonSerializer.Serialize(_sessionJson);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "try{window.localStorage.setItem('obdanor.childSession.v1', " + sessionLit + ");}catch(e){}");

        // Navigate comes after the init-script is registered, so the first document already sees
        // the seeded session.
        core.Navigate(EntryUrl);
    }

    /// <summary>
    /// Parses the service pipe reply ({token,child} or {error}) and hands the
    /// pair to the page verbatim — the page reads exactly this shape from
    /// localStorage.
    /// </summary>
    private static (string? sessionJson, string? message) ParseSession(string? pipeResponse)
    {
        if (string.IsNullOrWhiteSpace(pipeResponse))
            return (null, "ما قدرنا نتصل بخدمة رفيق. تأكد أن رفيق شغّال على الجهاز.");

        try
        {
            using var doc = JsonDocument.Parse(pipeResponse);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var err))
            {
                // An error value that isn't a string throws here and falls to the generic message.
                var code = err.GetString();
                return (null, code == "not-paired"
                    ? "الجهاز غير مربوط بعد. اربط جهاز الطفل من تطبيق رفيق على جوال وليّ الأمر."
                    : "تعذّر فتح بيت الطفل الآن. حاول بعد قليل.");
            }

            if (!root.TryGetProperty("token", out var tokenEl) || !root.TryGetProperty("child", out var childEl))
                return (null, "تعذّر فتح بيت الطفل الآن. حاول بعد قليل.");

            // A non-string token throws and yields the generic message. A JSON null token is
            // written as null.
            var tokenLit = JsonSerializer.Serialize(tokenEl.GetString());
            var childRaw = childEl.GetRawText();   // already valid JSON
            // Only token and child are forwarded. Any other field in the reply is dropped.
            var json = $"{{\"token\":{tokenLit},\"child\":{childRaw}}}";
            return (json, null);
        }
        catch
        {
            return (null, "تعذّر فتح بيت الطفل الآن. حاول بعد قليل.");
        }
    }

    /// <summary>Opens the window for the child's paired device.</summary>
    public static async void Open()
    {
        // 25s total budget for the session pipe, a little longer than the block request's 22s.
        var (session, message) = ParseSession(await WebSessionClient.RequestAsync(TimeSpan.FromSeconds(25)));
        if (session is null)
        {
            MessageBox.Show(message ?? "تعذّر فتح بيت الطفل.", "بيت الطفل",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        new ChildHomeWindow(session).Show();
    }
}

/*
 * Checks the tray program's windows against FakeService pipes named ObbeTra.Status,
 * ObbeTra.WebSession and ObbeTra.Pairing. Each test opens the pipes it needs before Ui.Run and
 * changes the reply through a captured variable. The code under test therefore reads the new state
 * on its next poll or request. Windows are found through Application.OpenForms and private fields,
 * and timing is handled by pumping events until a condition holds or a deadline passes.
 */
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;

namespace ObdanorTray.Tests;

public class TrayTests
{
    private const string NotPaired = "{\"error\":\"not-paired\"}";

    [Fact]
    public void ScreenshotModeWritesSevenRenderedScreens()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obdanor-shots-" + Guid.NewGuid().ToString("N"));
        Ui.Run(() => Assert.Equal(0, Screenshots.Capture(dir)));
        Assert.Empty(Directory.GetFiles(dir, "*.error.txt"));
        var shots = Directory.GetFiles(dir, "*.png");
        Assert.Equal(7, shots.Length);
        foreach (var shot in shots)
        {
            using var bmp = new Bitmap(shot);
            var colours = new HashSet<int>();
            // Samples every fourth pixel in both directions. It needs more than 20 distinct
            // colours and the theme background among them.
            for (int x = 0; x < bmp.Width; x += 4)
                for (int y = 0; y < bmp.Height; y += 4)
                    colours.Add(bmp.GetPixel(x, y).ToArgb());
            // Text, buttons and the shield, not one blank background.
            Assert.True(colours.Count > 20, shot + " has " + colours.Count + " colours");
            Assert.Contains(ObdanorTheme.Bg.ToArgb(), colours);
        }
    }

    [Fact]
    public void TrayOpensTimeAndAppNoticesFromTheStatusPoll()
    {
        // The reply lambda reads this captured variable on each request, so reassigning it changes
        // what the next poll sees.
        var status = "{\"time\":\"sleep\",\"app\":null,\"appAt\":0}";
        using var web = new FakeService("ObbeTra.WebSession", _ => NotPaired);
        using var svc = new FakeService("ObbeTra.Status", _ => status);
        Ui.Run(() =>
        {
            using var tray = new TrayContext(new EventWaitHandle(false, EventResetMode.AutoReset));
            // Waits until at least n more "status" requests have arrived than had arrived when
            // Polls was called.
            void Polls(int n) { var seen = svc.Count("status"); Assert.True(Ui.Pump(() => svc.Count("status") >= seen + n)); }

            Assert.True(Ui.Pump(() => Ui.Open<TimeBlockWindow>()?.Kind == "sleep"));
            Ui.Open<TimeBlockWindow>()!.Close();          // «تمام»
            Polls(2);
            Assert.Null(Ui.Open<TimeBlockWindow>());      // stays hidden for this reason
            // A "none" reading in between lets the next time block show its window again.
            status = "{\"time\":\"none\",\"app\":null,\"appAt\":0}";
            Polls(2);
            status = "{\"time\":\"entertainment\",\"app\":null,\"appAt\":0}";
            Assert.True(Ui.Pump(() => Ui.Open<TimeBlockWindow>()?.Kind == "entertainment"));
            status = "{\"time\":\"none\",\"app\":null,\"appAt\":0}";
            Assert.True(Ui.Pump(() => Ui.Open<TimeBlockWindow>() is null));

            // After readings without an app, the first block is shown, and so is a newer one.
            long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // appAt is the current Unix time in milliseconds, so each block counts as newer than
            // what came before.
            status = "{\"time\":\"none\",\"app\":\"discord\",\"appAt\":" + Now() + "}";
            Assert.True(Ui.Pump(() => Ui.Open<BlockedAppWindow>()?.AppRef == "discord"));
            status = "{\"time\":\"none\",\"app\":\"chrome\",\"appAt\":" + Now() + "}";
            Assert.True(Ui.Pump(() => Ui.Open<BlockedAppWindow>()?.AppRef == "chrome"));

            // A block already there at a new start's first reading happened before it: not shown.
            Ui.Open<BlockedAppWindow>()!.Close();
            // The second tray's first reading already contains chrome with an earlier appAt. After
            // three more polls, no blocked-app window may have opened.
            using var again = new TrayContext(new EventWaitHandle(false, EventResetMode.AutoReset));
            Polls(3);
            Assert.Null(Ui.Open<BlockedAppWindow>());
        });
    }

    [Fact]
    public void BlockedAppButtonSendsTheRequestAndShowsTheReply()
    {
        var reply = "";
        using var svc = new FakeService("ObbeTra.Status", _ => reply);
        Ui.Run(() =>
        {
            // Shows a new window for each answer, clicks the private _action control, and waits
            // until the status is neither empty nor the sending text. It returns "status|action
            // text".
            string Press(string answer)
            {
                reply = answer;
                var win = new BlockedAppWindow("chrome");
                win.Show();
                var status = Ui.Field<Label>(win, "_status");
                Ui.Click(Ui.Field<Control>(win, "_action"));
                Assert.True(Ui.Pump(() => status.Text.Length > 0 && status.Text != "جاري الإرسال…"));
                var line = status.Text + "|" + Ui.Field<Control>(win, "_action").Text;
                win.Close();
                return line;
            }

            Assert.Equal("أرسلنا طلبك لوالدك ✅ بيوصله على جواله.|تمام", Press("{\"item\":{\"id\":\"1\",\"app\":\"chrome\"}}"));
            Assert.StartsWith("طلبته اليوم", Press("{\"throttled\":true}"));
            Assert.StartsWith("صار مسموح", Press("{\"decided\":\"allow\",\"priorDecision\":\"allow\"}"));
            // A not-paired reply gives the failure text, and the action button goes back to its
            // request label.
            Assert.Equal("ما قدرنا نرسل الطلب الحين. حاول بعد شوي.|اطلب فتحه", Press(NotPaired));
            // Every press sent the same request line for chrome.
            Assert.All(svc.Received, line => Assert.Equal("request-app-open:chrome", line));
        });
    }

    [Fact]
    public void MainWindowRetriesThenPairsThroughTheServiceAndShowsChildHome()
    {
        var session = "";
        var pairing = "{\"state\":\"waiting\",\"code\":\"K7Q-29\"}";
        using var web = new FakeService("ObbeTra.WebSession", _ => session);
        // Lines other than "pair-status", such as "pair-start", always get the waiting state with
        // the code. Only "pair-status" follows the pairing variable.
        using var pair = new FakeService("ObbeTra.Pairing", line => line == "pair-status" ? pairing : "{\"state\":\"waiting\",\"code\":\"K7Q-29\"}");
        Ui.Run(() =>
        {
            var main = new MainWindow();
            main.Show();
            ObdanorButton Button(string text) => Ui.All<ObdanorButton>(main).FirstOrDefault(b => b.Text == text)!;

            // The empty session reply produces the retry button. The wait allows up to 30 s.
            Assert.True(Ui.Pump(() => Button("إعادة المحاولة") is not null, 30));   // service unreachable
            session = NotPaired;
            Ui.Click(Button("إعادة المحاولة"));
            Assert.True(Ui.Pump(() => Button("ربط الجهاز") is not null));
            Ui.Click(Button("ربط الجهاز"));
            Assert.True(Ui.Pump(() => Ui.All<Label>(main).Any(l => l.Text == "K7Q-29")));
            Assert.NotNull(Ui.All<PictureBox>(main).Single(p => p.Width == 196).Image);
            // pair-start was sent exactly once, however many status polls followed.
            Assert.Equal(1, pair.Count("pair-start"));

            // A session with a token and a linked pairing state must switch the window to the
            // WebView2 page. The page text must contain the token and the session key.
            session = "{\"token\":\"tok-1\",\"child\":{\"id\":\"c-1\"}}";
            pairing = "{\"state\":\"linked\"}";
            Assert.True(Ui.Pump(() => Ui.All<WebView2>(main).Any()));
            var page = Ui.All<TextBox>(main).Single();
            Assert.True(Ui.Pump(() => page.Text.Contains("obdanor-signed-out")));
            Assert.Contains("tok-1", page.Text);
            Assert.Contains("obdanor.childSession.v1", page.Text);
        });
    }

    [Fact]
    public void AboutFromTheTrayMenuOpensOneWindow()
    {
        using var web = new FakeService("ObbeTra.WebSession", _ => NotPaired);
        Ui.Run(() =>
        {
            using var tray = new TrayContext(new EventWaitHandle(false, EventResetMode.AutoReset));
            // Reaches the tray's private NotifyIcon and finds the menu item by its text, then
            // clicks it twice.
            var about = Ui.Field<NotifyIcon>(tray, "_icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "عن رفيق");
            about.PerformClick();
            about.PerformClick();
            // A condition that is never true simply processes events for one second before the
            // count is taken.
            Ui.Pump(() => false, 1);
            Assert.Single(Application.OpenForms.OfType<AboutForm>());
        });
    }

    [Fact]
    public void PipeClientGivesUpWhenTheServiceNeverAnswers()
    {
        using var svc = new FakeService("ObbeTra.Status", _ => null);
        var started = DateTime.UtcNow;
        // The service never answers, so the one-second timeout must end the call with null in 0.5
        // to 4 seconds, after exactly one request.
        Assert.Null(BlockStatusClient.GetStatusAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult());
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 0.5, 4);
        Assert.Equal(["status"], svc.Received);
    }
}

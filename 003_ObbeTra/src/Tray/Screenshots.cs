using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace ObbeTra.Tray;

/// <summary>
/// وضع توليد اللقطات: كل صورة تُرسم من الواجهة مباشرة بـ DrawToBitmap.
/// إن فشلت لقطة يُكتب سببها في ملف باسمها بدل الصورة.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Screenshots
{
    public static int Capture(string outDir)
    {
        // A failure here shows up later as an .error.txt or a failed write for each shot.
        try { Directory.CreateDirectory(outDir); } catch { /* يظهر الفشل عند الكتابة */ }

        Shot(outDir, "01-link", () =>
        {
            var w = new MainWindow(preview: true);
            w.PreviewLink();
            return w;
        });
        Shot(outDir, "02-pairing", () =>
        {
            var w = new MainWindow(preview: true);
            w.PreviewPairing();
            return w;
        });
        Shot(outDir, "03-about", () => new AboutForm());
        Shot(outDir, "04-blocked-app", () => new BlockedAppWindow("chrome"));
        Shot(outDir, "05-time-sleep", () => new TimeBlockWindow("sleep"));
        Shot(outDir, "06-time-aftertasks", () => new TimeBlockWindow("after-tasks"));
        Shot(outDir, "07-time-entertainment", () => new TimeBlockWindow("entertainment"));
        return 0;
    }

    private static void Shot(string dir, string name, System.Func<Form> make)
    {
        Form? form = null;
        try
        {
            form = make();
            // خارج الشاشة والشريط
            form.StartPosition = FormStartPosition.Manual;
            // The form is placed far off screen so rendering it never flashes on the user's
            // desktop.
            form.Location = new Point(-6000, -6000);
            form.ShowInTaskbar = false;
            form.TopMost = false;
            form.Show();
            // أحداث الدورة الأولى مطلوبة قبل استقرار الأبعاد والخطوط
            for (int i = 0; i < 12; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(40);
            }

            // Width and height are at least 1 because a Bitmap cannot have a zero size.
            int w = System.Math.Max(1, form.Width), h = System.Math.Max(1, form.Height);
            using var bmp = new Bitmap(w, h);
            form.DrawToBitmapWithChildren(bmp, new Rectangle(0, 0, w, h));
            bmp.Save(System.IO.Path.Combine(dir, name + ".png"), ImageFormat.Png);
        }
        catch (System.Exception ex)
        {
            // ملف باسم اللقطة بدل صورتها يقول السبب
            try { File.WriteAllText(System.IO.Path.Combine(dir, name + ".error.txt"), ex.ToString()); }
            catch { /* مجلد لا يُكتب فيه */ }
        }
        finally
        {
            // Close and Dispose run even after a failed shot, so one broken window does not stay
            // open for the next.
            try
            {
                form?.Close();
                form?.Dispose();
            }
            catch { }
        }
    }
}

/*
 * Command-line entry point for setting up the child's computer. Main checks flags in a fixed
 * order, and the first match wins. Depending on the flag it runs uninstall, service install or
 * teardown, the account-securing window, a self-test, the pairing-repair wizard, a console flow,
 * or, with no recognised flag, the full wizard. The console flow requires administrator rights and
 * pairs with the server through PairingClient: it shows a code, polls until the code is claimed or
 * expires, asks for a local Enter, then approves with retries. On success it saves an AgentConfig
 * holding the child id and device token, offers to demote an administrator account, installs the
 * service, registers the tray and uninstall entries, and prints advice.
 */
using System.Runtime.InteropServices;
using ObbeTra.Service;
using ObbeTra.UI;

namespace ObbeTra.Setup;

/// <summary>
/// إعداد رفيق — مُعالِج عربي بسيط لوليّ الأمر.
/// يعرض رمز ربط يُدخله الولي في تطبيق الجوال → ينتظر تأكيده عبر الخادم → يحفظ الإعداد
/// + رمز الجهاز، ويثبّت الخدمة ويطبع الخطوات المتبقية بلغة غير تقنية.
///
/// اختبار ذاتي (لا يعرض نافذة ولا يربط):
///   ObdanorSetup.exe --selftest
/// وضع وحدة التحكم (بدون نافذة):
///   ObdanorSetup.exe --console
/// </summary>
internal static class Program
{
    /// <summary>
    /// Server base used whenever no --api value is given, and always by the self-test.
    /// </summary>
    private const string DefaultApi = "https://pairing-api.example";

    /// <summary>
    /// With -1, AttachConsole targets the parent process's console, so output appears in the
    /// terminal that launched the setup.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Fallback that creates a new console window when there is no parent console, for example when
    /// the setup is started by double-click.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    /// <summary>
    /// STAThread is needed because WinForms windows and message boxes run on this thread. The
    /// returned int becomes the process exit code.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // إزالة الحماية.
        if (args.Contains("--uninstall"))
            return Installer.RunUninstall(silent: args.Contains("--silent"));

        // تثبيت خدمة «رفيق».
        if (args.Contains("--install-service"))
            return Installer.RunInstallService();

        // Like the other maintenance flags, this is checked before any UI, console or --api
        // handling.
        if (args.Contains("--service-teardown"))
            return Installer.RunServiceTeardown();

        // تأمين حساب الطفل: الطفل على حساب قياسي والمسؤول بكلمة سر.
        if (args.Contains("--secure-accounts"))
        {
            // Initialize must run before any form is created. Application.Run blocks until the
            // window closes, and the exit code is 0 whatever the user did in it.
            ApplicationConfiguration.Initialize();
            Application.Run(new SecureAccountsWindow());
            return 0;
        }

        // اختبار ذاتي: يتحقق من تضمين الأيقونة وإنشاء نافذة المعالج دون عرضها
        // أو تنفيذ ربط، ويطبع النتيجة.
        if (args.Contains("--selftest"))
            return SelfTest();

        // --api only affects the branches below. ArgValue returns null when the flag is absent or
        // last, so args [--api] alone falls back to DefaultApi.
        var api = ArgValue(args, "--api") ?? DefaultApi;

        if (args.Contains("--pair-only"))
        {
            // إصلاح الربط فقط.
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupWizard(api, pairOnly: true));
            return 0;
        }

        if (args.Contains("--console"))
        {
            // AttachConsole fails when the process has no parent console, and a fresh console is
            // then allocated so that Console output is visible.
            if (!AttachConsole(-1))
                AllocConsole();
            // Main is synchronous, so the async flow is awaited by blocking. Its result becomes
            // the exit code: 0 success, 1 pairing or other failure, 2 not administrator.
            return RunConsoleAsync(api).GetAwaiter().GetResult();
        }

        // Default path with no recognised flag: the full wizard, not just pairing repair.
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupWizard(api, pairOnly: false));
        return 0;
    }

    /// <summary>
    /// Exit codes: 0 when the icon resource is embedded and the wizard constructs, 3 when the icon
    /// is missing, and 1 when anything throws.
    /// </summary>
    private static int SelfTest()
    {
        try
        {
            ApplicationConfiguration.Initialize();

            // فحص تضمين الأيقونة في الثنائي.
            bool iconEmbedded;
            // GetManifestResourceStream returns null when no resource has exactly this name, so
            // null means the icon was not embedded.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("obdanor.ico"))
                iconEmbedded = s is not null;

            // فحص إنشاء نافذة المعالج دون إظهارها.
            using (var wizard = new SetupWizard(DefaultApi, pairOnly: false))
            {
                // Reaching this point means the SetupWizard constructor did not throw. The form is
                // disposed without ever being shown.
                Console.WriteLine($"selftest: iconEmbedded={iconEmbedded} wizardConstructed=true");
                return iconEmbedded ? 0 : 3;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"selftest FAILED: {e}");
            return 1;
        }
    }

    private static async Task<int> RunConsoleAsync(string apiBaseUrl)
    {
        // UTF-8 is set before the banner so the Arabic text and symbols print correctly.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Banner();

        // This check comes before any network call because creating the service and writing under
        // HKLM need elevation. The distinct exit code 2 marks this case.
        if (!IsAdministrator())
        {
            Console.WriteLine("⚠️  شغّل هذا الإعداد كمسؤول (Administrator). أغلقه وافتحه بزرّ يمين → «تشغيل كمسؤول».");
            return 2;
        }

        try
        {
            // One HttpClient serves the whole pairing and is disposed when the try block ends.
            using var http = new System.Net.Http.HttpClient();
            var client = new PairingClient(http, apiBaseUrl);

            // RunPairingAsync has already printed the reason when it returns null.
            var paired = await RunPairingAsync(client);
            if (paired is null)
                return 1;
            var (childId, childName, deviceToken) = paired.Value;

            // PollSeconds is fixed at 60. The config is saved before account hardening and service
            // install, so an exception in those later steps leaves the saved pairing in place.
            var config = new AgentConfig
            {
                ApiBaseUrl = apiBaseUrl,
                ChildId = childId,
                DeviceToken = deviceToken,
                PollSeconds = 60,
            };
            config.Save();

            Console.WriteLine();
            Console.WriteLine("✅ تم ربط هذا الكمبيوتر بحساب «" + childName + "».");

            // جعل حساب الطفل قياسيًّا، ثم تثبيت الخدمة.
            HardenChildAccount();
            InstallAgentService();
            PrintRemainingSteps();
            return 0;
        }
        catch (PairingException ex)
        {
            Console.WriteLine();
            Console.WriteLine("❌ تعذّر الربط: " + ex.Message);
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("❌ خطأ غير متوقّع: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// الطلب → إظهار الرمز → انتظار التأكيد من جوال الولي → تأكيد هوية الطفل هنا
    /// → التأكيد. يرجع null عند الفشل (تمت طباعة السبب).
    /// </summary>
    private static async Task<(string ChildId, string ChildName, string DeviceToken)?> RunPairingAsync(PairingClient client)
    {
        // No cancellation is used, so the loop below ends only on a claimed or expired status or
        // when the local deadline passes.
        var ct = CancellationToken.None;
        // RequestAsync supplies the code shown to the parent, its lifetime in seconds, and a
        // device secret that is used later for approval.
        var request = await client.RequestAsync(ct);

        Console.WriteLine("افتح تطبيق رفيق على جوالك → «إضافة جهاز» → أدخل هذا الرمز:");
        Console.WriteLine();
        Console.WriteLine("        ►  " + request.Code + "  ◄");
        Console.WriteLine();
        Console.WriteLine("(بانتظار إدخالك الرمز في التطبيق…)");

        // انتظار إدخال الرمز على الجوال حتى انتهاء مهلته.
        var deadline = DateTime.UtcNow.AddSeconds(request.TtlSeconds);
        PairingStatusResult? claimed = null;
        // Polls every 3 seconds until the deadline. For example, TtlSeconds 300 allows at most
        // about 100 polls, and fewer because each request also takes time.
        while (DateTime.UtcNow <= deadline)
        {
            PairingStatusResult? status = null;
            // Network errors and timeouts leave status null, which falls through to the delay and
            // the next poll instead of ending pairing. Any other exception propagates.
            try { status = await client.GetStatusAsync(request.Code, ct); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                /* شبكة مؤقتة — نُعيد المحاولة */
            }

            // Only the exact strings "claimed" and "expired" end the loop early; any other status
            // keeps polling.
            if (status?.Status == "claimed")
            {
                claimed = status;
                break;
            }
            if (status?.Status == "expired")
                break;

            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }

        // A null here covers both an "expired" status and running past the deadline.
        if (claimed is null)
        {
            Console.WriteLine("انتهت صلاحية الرمز قبل إتمام الربط. أعد تشغيل الإعداد للمحاولة من جديد.");
            return null;
        }

        // هوية الطفل من الخادم.
        Console.WriteLine();
        Console.WriteLine($"سيُربط هذا الكمبيوتر بـ: العائلة «{claimed.FamilyName}» — الطفل «{claimed.ChildName}».");
        Console.Write("اضغط Enter للتأكيد، أو أغلق النافذة للإلغاء… ");
        // ReadLine only waits for Enter; the typed text is ignored.
        Console.ReadLine();

        // The local Windows time zone id is sent to the server with the approval.
        var tz = TimeZoneInfo.Local.Id;
        var approved = await ApproveWithRetryAsync(client, request, tz, ct);
        // Pairing counts as done only if the server linked the device, returned child info, and
        // issued a non-blank token.
        if (approved is null || !approved.Linked || approved.Child is null || string.IsNullOrWhiteSpace(approved.DeviceToken))
        {
            Console.WriteLine("لم يكتمل الربط — لم يُصدر الخادم رمز الجهاز.");
            return null;
        }

        return (approved.Child.Id, approved.Child.Name, approved.DeviceToken);
    }

    /// <summary>تأكيد الربط مع إعادة المحاولة (حتى ثلاث مرات) على انقطاع الشبكة.</summary>
    private static async Task<PairingApproveResult?> ApproveWithRetryAsync(
        PairingClient client, PairingRequestResult request, string tz, CancellationToken ct)
    {
        // Up to three attempts, with 2-second pauses between them. Network errors on attempts 1
        // and 2 are retried. On attempt 3 the filter is false, so the exception reaches
        // RunConsoleAsync's catch. Other exceptions propagate at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                return await client.ApproveAsync(request.Code, request.DeviceSecret, tz, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
        return null;
    }

    /// <summary>
    /// تحويل حساب مسؤول قائم إلى قياسي بعد فحص AccountPlan. التخطّي مسموح.
    /// </summary>
    private static void HardenChildAccount()
    {
        Console.WriteLine();
        Console.WriteLine("── جعل حساب الطفل «قياسيًّا» (بلا صلاحية مسؤول) ──");

        var users = WindowsAccounts.ListLocalUsers();
        // Built-in accounts and accounts without administrator rights are never offered.
        var adminCandidates = users
            .Where(u => u.IsAdministrator && !u.IsBuiltin)
            .Select(u => u.Name)
            .ToList();

        if (adminCandidates.Count == 0)
        {
            Console.WriteLine("لم يُعثر على حسابات مسؤول قابلة للتحويل — تخطّينا هذه الخطوة.");
            return;
        }

        Console.WriteLine("حسابات المسؤول الحالية: " + string.Join("، ", adminCandidates));
        Console.Write("اكتب اسم حساب الطفل لتحويله إلى قياسي (أو Enter للتخطّي): ");
        // A null from ReadLine (closed input) or a blank entry is treated as skipping this step.
        var name = Console.ReadLine()?.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            Console.WriteLine("تُخطّي — يمكنك تحويله لاحقًا.");
            return;
        }

        // فحص AccountPlan قبل التحويل.
        var check = AccountPlan.Evaluate(users, name);
        // Evaluate receives the full user list, and the typed name need not be one of the listed
        // candidates. Outcomes other than Possible and AlreadyStandard print check.Reason and
        // change nothing.
        switch (check.Outcome)
        {
            case DemotionOutcome.Possible:
                // DemoteToStandard reports success as a bool; on failure the only action is to
                // print a manual hint.
                Console.WriteLine(WindowsAccounts.DemoteToStandard(name)
                    ? $"✅ صار «{name}» حسابًا قياسيًّا."
                    : $"⚠️ تعذّر تحويل «{name}» — نفّذها يدويًّا من إعدادات الحسابات.");
                break;
            case DemotionOutcome.AlreadyStandard:
                Console.WriteLine($"«{name}» قياسي أصلًا — لا حاجة لتغيير.");
                break;
            default:
                Console.WriteLine("⛔ " + check.Reason);
                break;
        }
    }

    /// <summary>
    /// تثبيت خدمة «رفيق» (ObbeTra.exe) كخدمة تبدأ تلقائيًّا مع إعادة تشغيلها
    /// عند التوقف، وتسجيل أيقونة شريط المهام وإدخال الإزالة.
    /// </summary>
    private static void InstallAgentService()
    {
        Console.WriteLine();
        Console.WriteLine("── تثبيت خدمة رفيق (تشغيل تلقائي + تعافٍ عند الإيقاف) ──");

        // When the service exe is missing, the early return also skips tray registration and the
        // uninstall entry.
        var exe = ServiceInstaller.DefaultServiceExePath;
        if (!File.Exists(exe))
        {
            Console.WriteLine("لم يُعثر على ملف الخدمة بجوار الإعداد (" + exe + ") — سيُثبَّت مع حزمة التوزيع النهائية.");
            return;
        }

        // Install returns true only when "sc start" exits with 0. The earlier sc steps are not
        // checked, so false reflects the start step.
        Console.WriteLine(ServiceInstaller.Install(exe)
            ? "✅ الخدمة مثبّتة وتعمل الآن، وستبدأ تلقائيًّا مع الجهاز."
            : "⚠️ ثُبّتت الخدمة لكن تعذّر تشغيلها الآن — ستبدأ عند إعادة التشغيل.");

        // أيقونة شريط المهام تظهر في جلسة المستخدم عند تسجيل الدخول (HKLM Run).
        var tray = ServiceInstaller.DefaultTrayExePath;
        // Tray registration is skipped silently when ObdanorTray.exe is not beside the setup.
        if (File.Exists(tray))
        {
            ServiceInstaller.RegisterTrayAtLogon(tray);
            Console.WriteLine("✅ أيقونة رفيق ستظهر في شريط المهام عند تشغيل الجهاز.");
        }

        // تسجيل الإزالة في إضافة/إزالة البرامج.
        Installer.RegisterUninstall(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Only prints advice; it changes nothing on the machine.
    /// </summary>
    private static void PrintRemainingSteps()
    {
        Console.WriteLine();
        Console.WriteLine("خطوة يدوية أخيرة يُنصح بها لوليّ الأمر:");
        Console.WriteLine("  • تفعيل BitLocker مع حفظ مفتاح الاسترجاع لديك (يمنع تعطيل الحماية بإقلاع خارجي).");
        Console.WriteLine();
        Console.WriteLine("رفيق يعمل الآن بشفافية على هذا الجهاز، ويمكنك دائمًا إزالته من جوالك.");
    }

    /// <summary>
    /// IsInRole reads the current process token, so an administrator running without elevation gets
    /// false. Any exception also counts as false.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the first occurrence exactly and case-sensitively, then returns the next argument.
    /// For example, [--api, X] gives X, while a flag in the last position gives null.
    /// </summary>
    private static string? ArgValue(string[] args, string name)
    {
        var idx = Array.IndexOf(args, name);
        return idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
    }

    private static void Banner()
    {
        Console.WriteLine("════════════════════════════════════════");
        Console.WriteLine("   رفيق — إعداد حماية كمبيوتر الطفل");
        Console.WriteLine("════════════════════════════════════════");
        Console.WriteLine();
    }
}

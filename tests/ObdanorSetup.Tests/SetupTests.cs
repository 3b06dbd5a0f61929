/*
 * Drives the setup program end to end against a SetupHost. Each test that needs the API builds its
 * own host on its own port, 5191 to 5195, and disposes it at the end. Wizard and account-window
 * tests run on the UI thread through Ui.Run, wait for screen changes with Ui.Pump, and find
 * controls by their text. The selftest and console tests start the built exe under mono and read
 * its output. Install tests call the setup's entry point in this process through Main. Results are
 * checked in the accounts CSV, the service JSON, the registry and AgentConfig.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObdanorSetup.Tests;

public class SetupTests
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obdanor";
    /// <summary>
    /// Header Name,Enabled,Administrator. Administrator is disabled, so Parent is the only enabled
    /// administrator, and the console test's attempt to demote Parent must be refused.
    /// </summary>
    private const string OneAdministrator = "Name,Enabled,Administrator\nAdministrator,False,True\nParent,True,True\nSara,True,False\n";

    /// <summary>
    /// Invokes the setup assembly's entry point by reflection, passing the arguments as its single
    /// string[] parameter, and returns the exit code.
    /// </summary>
    private static int Main(params string[] args) =>
        (int)typeof(SetupWizard).Assembly.EntryPoint!.Invoke(null, [args])!;

    /// <summary>
    /// Returns null when no button has that text. Callers use it both to click a button and to
    /// check whether a screen has appeared.
    /// </summary>
    private static Button Button(Control root, string text) => Ui.All<Button>(root).FirstOrDefault(b => b.Text == text)!;

    /// <summary>Runs the wizard from its first screen until the code shows, then lets the parent claim it.</summary>
    private static string PairThroughWizard(SetupHost host, SetupWizard wizard)
    {
        var code = "";
        // The predicate stores the first label matching three word characters, a dash and two
        // digits (for example "K7Q-29"). It stays "" until such a label appears, so Pump keeps
        // waiting.
        Assert.True(Ui.Pump(() => (code = Ui.All<Label>(wizard).Select(l => l.Text).FirstOrDefault(t => Regex.IsMatch(t, @"^\w{3}-\d{2}$")) ?? "") != ""));
        var childId = host.Claim(code);
        // The confirm button only appears once the wizard has seen the claim, and its screen must
        // show the family name sent by Claim.
        Assert.True(Ui.Pump(() => Button(wizard, "تأكيد الربط") is not null));
        Assert.Contains("العائلة: آل سالم", string.Join("\n", Ui.All<Label>(wizard).Select(l => l.Text)));
        Button(wizard, "تأكيد الربط").PerformClick();
        // A ComboBox marks the account-choice screen. By then the saved config must already hold
        // the claimed child's id.
        Assert.True(Ui.Pump(() => Ui.All<ComboBox>(wizard).Any()));
        Assert.Equal(childId, AgentConfig.Load()!.ChildId);
        return childId;
    }

    [Fact]
    public void SelfTestFindsTheEmbeddedIcon()
    {
        // Runs the built exe under mono and compares its whole standard output, trimmed, with one
        // exact line.
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{SetupHost.SetupExe}\" --selftest") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal("selftest: iconEmbedded=True wizardConstructed=true", output.Trim());
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void WizardPairsMakesTheChildStandardAndInstalls()
    {
        using var host = new SetupHost(5191);
        Ui.Run(() =>
        {
            var wizard = new SetupWizard(host.Api);
            wizard.Show();
            Button(wizard, "ابدأ الإعداد").PerformClick();
            PairThroughWizard(host, wizard);
            var combo = Ui.All<ComboBox>(wizard).Single();
            Assert.Equal(["Parent", "Faisal"], combo.Items.Cast<string>());
            combo.SelectedItem = "Faisal";

            // A demotion that fails (Faisal has left the group meanwhile) warns and stays here.
            var accounts = File.ReadAllText(host.Accounts);
            // Changes Faisal's Administrator column to False on disk after he was listed, so the
            // demotion the next click starts finds him no longer an administrator.
            File.WriteAllText(host.Accounts, accounts.Replace("Faisal,True,True", "Faisal,True,False"));
            var warned = "";
            // The click opens a modal message box and PerformClick does not return until it
            // closes. This timer ticks on the same UI thread inside that modal loop, records the
            // box's title and closes it, letting the test continue.
            using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                closer.Tick += (_, _) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "تنبيه").ToArray()) { warned = box.Text; box.Close(); }
                };
                closer.Start();
                Button(wizard, "تحويل وتابع").PerformClick();
            }
            Assert.Equal("تنبيه", warned);
            // The demote button is still there, so the wizard stayed on the same screen after the
            // warning.
            Assert.NotNull(Button(wizard, "تحويل وتابع"));

            // An install step that throws shows its error and a retry, not the done screen.
            File.WriteAllText(host.Accounts, accounts);
            // A plain file at Scratch/Obdanor, the path where the install folder is expected,
            // makes the install step fail. Deleting it before the retry lets the same step
            // complete.
            var blocker = Path.Combine(host.Scratch, "Obdanor");
            File.WriteAllText(blocker, "");
            Button(wizard, "تحويل وتابع").PerformClick();
            Assert.True(Ui.Pump(() => Button(wizard, "حاول مجددًا") is not null, 60));
            Assert.Contains(Ui.All<Label>(wizard), l => l.Text.StartsWith("تعذّر إكمال التثبيت"));
            File.Delete(blocker);
            Button(wizard, "حاول مجددًا").PerformClick();
            Assert.True(Ui.Pump(() => Ui.All<Label>(wizard).Any(l => l.Text.StartsWith("تمّ!")), 60));
        });
        // These checks run after Ui.Run, when the host is still alive. They show that the demotion
        // and the install took effect on disk and in the registry: the service state is RUNNING
        // with the installed ObbeTra.exe path, and the Run and uninstall values are quoted paths.
        Assert.Contains("Faisal,True,False", File.ReadAllText(host.Accounts));
        var installed = Path.Combine(host.Scratch, "Obdanor");
        Assert.True(File.Exists(Path.Combine(installed, "ObdanorSetup.exe")));
        Assert.Contains("\"state\": \"RUNNING\"", host.Service);
        Assert.Contains(Path.Combine(installed, "ObbeTra.exe"), host.Service);
        Assert.Equal($"\"{Path.Combine(installed, "ObdanorTray.exe")}\"", Registry.LocalMachine.OpenSubKey(RunKey)!.GetValue("ObdanorTray"));
        Assert.Equal($"\"{Path.Combine(installed, "ObdanorSetup.exe")}\" --uninstall --silent",
            Registry.LocalMachine.OpenSubKey(UninstallKey)!.GetValue("QuietUninstallString"));
    }

    [Fact]
    public void PairOnlyPairsAndSkipsInstalling()
    {
        using var host = new SetupHost(5192);
        Ui.Run(() =>
        {
            // In pairOnly mode there is no start button to press: the first screen already shows
            // the code.
            var wizard = new SetupWizard(host.Api, pairOnly: true);
            wizard.Show();
            PairThroughWizard(host, wizard);
            Button(wizard, "تخطّي").PerformClick();
            Assert.True(Ui.Pump(() => Button(wizard, "إغلاق") is not null));
        });
        Assert.False(Directory.Exists(Path.Combine(host.Scratch, "Obdanor")));
        // Neither the install folder nor the sc state folder exists, so nothing was installed and
        // no service was created.
        Assert.False(Directory.Exists(Path.Combine(host.Scratch, "sc")));
    }

    [Fact]
    public void ConsoleModePairsAndRefusesTheLastAdministrator()
    {
        using var host = new SetupHost(5193, OneAdministrator);
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{SetupHost.SetupExe}\" --console --api {host.Api}")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // OutputDataReceived fires on another thread, so appends and reads share a lock, and
        // Output() returns a snapshot.
        var output = new System.Text.StringBuilder();
        run.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        run.BeginOutputReadLine();
        string Output() { lock (output) return output.ToString(); }

        Assert.True(Ui.Pump(() => Regex.IsMatch(Output(), @"►  \w{3}-\d{2}  ◄")), Output());
        host.Claim(Regex.Match(Output(), @"►  (\w{3}-\d{2})  ◄").Groups[1].Value);
        Assert.True(Ui.Pump(() => Output().Contains("سيُربط هذا الكمبيوتر بـ: العائلة «آل سالم»")));
        // The empty line answers the confirmation prompt. "Parent" then picks the account to
        // demote, which is the last enabled administrator, so the CSV row must stay unchanged even
        // though the process exits with 0.
        run.StandardInput.WriteLine();
        run.StandardInput.WriteLine("Parent");
        Assert.True(run.WaitForExit(30_000));
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("✅ تم ربط هذا الكمبيوتر بحساب «فيصل».", Output());
        Assert.Contains("⛔ هذا آخر حساب مسؤول مفعّل", Output());
        Assert.Contains("Parent,True,True", File.ReadAllText(host.Accounts));
        Assert.Contains("رفيق يعمل الآن بشفافية على هذا الجهاز", Output());
        Assert.NotNull(AgentConfig.Load());
    }

    [Fact]
    public void SecureAccountsConvertsCreatesAndValidates()
    {
        using var host = new SetupHost(5194);
        Ui.Run(() =>
        {
            var window = new SecureAccountsWindow();
            window.Show();
            // The window's combo and status label are private fields, reached by reflection.
            var accounts = Ui.Field<ComboBox>(window, "_accounts");
            var status = Ui.Field<Label>(window, "_status");
            ObbeTra.UI.ObdanorButton Press(string text) => Ui.All<ObbeTra.UI.ObdanorButton>(window).Single(b => b.Text == text);

            Assert.Equal(["Parent", "Faisal", "Sara"], accounts.Items.Cast<string>());
            accounts.SelectedItem = "Faisal";
            Ui.Click(Press("اجعله حساب الطفل (قياسي)"));
            Assert.StartsWith("صار «Faisal» حساب طفل محميًّا", status.Text);
            accounts.SelectedItem = "Parent";
            // With Faisal already made standard, Parent is refused as the last administrator.
            Ui.Click(Press("اجعله حساب الطفل (قياسي)"));
            Assert.StartsWith("هذا آخر حساب مسؤول", status.Text);

            var name = Ui.Field<TextBox>(window, "_newName");
            // A name containing a slash is rejected. "Reem" is then created, added to the list,
            // and written to the CSV as enabled and not an administrator.
            name.Text = "bad/name";
            Ui.Click(Press("أنشئ حساب الطفل"));
            Assert.StartsWith("اكتب اسمًا صحيحًا", status.Text);
            name.Text = "Reem";
            Ui.Click(Press("أنشئ حساب الطفل"));
            Assert.StartsWith("أنشأنا حساب «Reem»", status.Text);
            Assert.Contains("Reem", accounts.Items.Cast<string>());
        });
        Assert.Contains("Faisal,True,False", File.ReadAllText(host.Accounts));
        Assert.Contains("Reem,True,False", File.ReadAllText(host.Accounts));
    }

    [Fact]
    public void InstallServiceTeardownAndSilentUninstall()
    {
        using var host = new SetupHost(5195);
        Assert.Equal(0, Main("--install-service"));
        Assert.Contains("\"state\": \"RUNNING\"", host.Service);
        // Registers the tray under the Run key so the teardown below can be seen removing it.
        ServiceInstaller.RegisterTrayAtLogon(Path.Combine(SetupHost.Bin, "ObdanorTray.exe"));

        // Teardown must delete the service JSON and the ObdanorTray Run value.
        Assert.Equal(0, Main("--service-teardown"));
        Assert.False(File.Exists(Path.Combine(host.Scratch, "sc", "ObbeTra.json")));
        Assert.Null(Registry.LocalMachine.OpenSubKey(RunKey)!.GetValue("ObdanorTray"));

        Assert.Equal(0, Main("--install-service"));
        // Creates the install folder, the uninstall entry and a saved config, so the silent
        // uninstall can be seen removing each of them.
        Directory.CreateDirectory(Installer.InstallDir);
        Installer.RegisterUninstall(Installer.InstallDir);
        new AgentConfig { ApiBaseUrl = host.Api, ChildId = "c", DeviceToken = "t" }.Save();
        Assert.Equal(0, Main("--uninstall", "--silent"));
        Assert.False(File.Exists(Path.Combine(host.Scratch, "sc", "ObbeTra.json")));
        Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        Assert.False(File.Exists(AgentConfig.FilePath));
        Assert.False(Directory.Exists(Installer.InstallDir));
    }

    [Fact]
    public void AccountPlanBlocksUnknownBuiltinAndLastAdministrator()
    {
        // Faisal is stored as "faisal" while the plan is asked about "Faisal". The Possible result
        // shows that the name lookup ignores case. "Nobody" is not in the list and is blocked, and
        // so is "Administrator".
        LocalUser[] users =
        [
            new("Administrator", true, true, false), new("Parent", true, false, true),
            new("faisal", true, false, true), new("Sara", false, false, true), new("Old", true, false, false),
        ];
        Assert.Equal(DemotionOutcome.Possible, AccountPlan.Evaluate(users, "Faisal").Outcome);
        Assert.Equal(DemotionOutcome.AlreadyStandard, AccountPlan.Evaluate(users, "Sara").Outcome);
        Assert.Equal(DemotionOutcome.Block, AccountPlan.Evaluate(users, "Nobody").Outcome);
        Assert.Equal(DemotionOutcome.Block, AccountPlan.Evaluate(users, "Administrator").Outcome);
        // Disabled administrators don't count: with Faisal gone Parent is the last one.
        var check = AccountPlan.Evaluate(users.Where(u => u.Name != "faisal"), "Parent");
        Assert.Equal(DemotionOutcome.Block, check.Outcome);
        Assert.Contains("آخر حساب مسؤول", check.Reason);
    }
}

/*
 * Runs every tray test body on one long-lived STA thread that has a Windows Forms synchronization
 * context and takes work from a blocking queue. It also gives tests helpers to pump events, find
 * controls and reach private members by reflection. The assembly attribute turns off parallel test
 * runs, so one test at a time uses that thread and the fixed pipe names.
 */
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdanorTray.Tests;

internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static Ui()
    {
        // One UI thread for every test, as the tray has one: Mono's Windows Forms keeps to it.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { failure = e; }
            finally
            {
                // Closes every open form after each body, pass or fail, so the next test starts
                // with no windows.
                foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
                done.Set();
            }
        });
        done.Wait();
        // Rethrows on the calling thread, wrapping the original failure as its inner exception.
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    public static bool Pump(Func<bool> until, double seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // Checks once more after the deadline, so a condition met during the last pump still
        // counts.
        return until();
    }

    /// <summary>
    /// Depth-first search of the control tree. A matching control is returned before its own
    /// children.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));

    public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Raises Click through the protected OnClick method, which works for any control type.
    /// </summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}

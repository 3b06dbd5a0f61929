using System.IO.Pipes;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdanorTray.Tests;

/// <summary>The service's side of one pipe, answering each line with <c>reply</c> (null: never answers).</summary>
internal sealed class FakeService : IDisposable
{
    private readonly string _name;
    private volatile bool _stop;
    private readonly Thread _accept;
    private int _serving;
    public List<string> Received { get; } = new();
    public Func<string, string?> Reply { get; set; }

    public FakeService(string name, Func<string, string?> reply)
    {
        _name = name;
        Reply = reply;
        _accept = new Thread(Accept) { IsBackground = true };
        _accept.Start();
        Thread.Sleep(200);
    }

    private void Accept()
    {
        while (!_stop)
        {
            var server = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            server.WaitForConnection();
            Interlocked.Increment(ref _serving);
            ThreadPool.QueueUserWorkItem(_ => Serve(server));
        }
    }

    private void Serve(NamedPipeServerStream server)
    {
        try
        {
            var line = new StreamReader(server, Encoding.UTF8).ReadLine() ?? "";
            lock (Received) Received.Add(line);
            var answer = Reply(line);
            for (var i = 0; answer is null && !_stop && i < 200; i++) Thread.Sleep(50);
            if (answer is not null) new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(answer);
        }
        catch (IOException) { }
        finally
        {
            server.Dispose();
            Interlocked.Decrement(ref _serving);
        }
    }

    public int Count(string line) { lock (Received) return Received.Count(l => l == line); }

    public void Dispose()
    {
        _stop = true;
        try { using var c = new NamedPipeClientStream(".", _name); c.Connect(1000); } catch { }
        // The last server stream removes the pipe's socket file, so the next test's pipe must not
        // be created before it is gone.
        _accept.Join(2000);
        while (Volatile.Read(ref _serving) > 0) Thread.Sleep(20);
    }
}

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
                foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
                done.Set();
            }
        });
        done.Wait();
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
        return until();
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));

    public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}

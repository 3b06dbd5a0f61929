/*
 * Answers one named pipe for the tray tests. A background thread accepts connections one after
 * another and hands each to a pool thread. That thread reads one UTF-8 line, records it in
 * Received, and writes back what Reply returns. Reply can be swapped while the pipe is running,
 * and Count lets a test wait for a given number of requests. Dispose stops accepting and waits
 * until every served connection has finished.
 */
using System.IO.Pipes;
using System.Text;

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
        // Gives the accept thread time to create the first server instance before the test's
        // client connects.
        Thread.Sleep(200);
    }

    private void Accept()
    {
        while (!_stop)
        {
            // A new server instance for each connection, allowed up to the maximum count, so
            // several clients can be served at once.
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
            // A null answer is not asked for again. The thread waits up to 200 × 50 ms = 10 s, or
            // until Dispose, and then closes without writing, which lets client timeouts be
            // tested.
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
        // One connection wakes the pending WaitForConnection, so the loop sees _stop and ends.
        try { using var c = new NamedPipeClientStream(".", _name); c.Connect(1000); } catch { }
        // The last server stream removes the pipe's socket file, so the next test's pipe must not
        // be created before it is gone.
        _accept.Join(2000);
        while (Volatile.Read(ref _serving) > 0) Thread.Sleep(20);
    }
}

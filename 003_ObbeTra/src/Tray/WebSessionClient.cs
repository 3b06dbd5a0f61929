using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeTra.Tray;

/// <summary>
/// One-shot client for the service's web-session pipe. One request, one reply —
/// the service returns the paired device token + a minimal child profile so the
/// embedded "بيت الطفل" page can call the API without the child signing in.
/// The token is live credentials: ChildHomeWindow seeds it into the page's
/// localStorage.
/// Returns null on any failure; callers show a friendly state.
/// </summary>
internal static class WebSessionClient
{
    private const string PipeName = "ObbeTra.WebSession";

    public static async Task<string?> RequestAsync(TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cts = new CancellationTokenSource(timeout);
            // One timeout bounds the whole exchange: connect, write and read.
            await client.ConnectAsync(cts.Token);

            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            // The command takes no argument. The service decides which paired session to return.
            await writer.WriteLineAsync("web-session".AsMemory(), cts.Token);
            // Single-line reply. The JSON must contain no raw newlines or it arrives cut short.
            return await reader.ReadLineAsync(cts.Token);
        }
        catch
        {
            // Null covers timeout, no listening service and broken pipe. The reply's shape is
            // checked in ChildHomeWindow.ParseSession.
            return null;
        }
    }
}

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeTra.Tray;

/// <summary>One-shot client for the service's block pipe. Every command is a single
/// line round-trip — "status" returns the status JSON, "request-app-open:&lt;app&gt;" asks
/// a parent. Null on any timeout or error; callers degrade gracefully.</summary>
internal static class BlockStatusClient
{
    private const string PipeName = "ObbeTra.Status";

    public static Task<string?> GetStatusAsync(TimeSpan timeout) => SendAsync("status", timeout);

    /// <summary>Asks a parent to open an app on a blocked page. The reply is JSON:
    /// {decided,priorDecision} when a standing rule resolved it, {throttled:true}
    /// when already asked today, {item:{...}} when the request went out, or {error}.
    /// Null on pipe timeout — callers should show a generic "try again".</summary>
    public static Task<string?> RequestAppOpenAsync(string appRef, TimeSpan timeout)
        => SendAsync("request-app-open:" + appRef, timeout);

    private static async Task<string?> SendAsync(string command, TimeSpan timeout)
    {
        try
        {
            // "." is the local machine. The pipe is only reached on this computer.
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // One token covers connect, write and read, so the timeout is a total budget and not a
            // per-step one.
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token);

            // No BOM, so the service's first line starts with the command itself rather than with
            // preamble bytes.
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            // leaveOpen lets the writer's disposal close the pipe without both readers closing it.
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            await writer.WriteLineAsync(command.AsMemory(), cts.Token);
            // Only the first line of the reply is read. Anything after a newline is ignored.
            return await reader.ReadLineAsync(cts.Token);
        }
        catch
        {
            return null;
        }
    }
}

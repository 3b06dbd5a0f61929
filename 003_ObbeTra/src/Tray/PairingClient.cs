using System.IO.Pipes;
using System.Text;

namespace ObbeTra.Tray;

// يتحدّث إلى خدمة Windows عبر الأنبوب المسمّى: الطلب سطر أمر واحد، والردّ سطر واحد.
internal static class PairingClient
{
    private const string PipeName = "ObbeTra.Pairing";

    // يطلب من الخدمة إصدار الكود; تعيد الردّ أو null إن لم تستجب الخدمة.
    public static Task<string?> StartAsync(TimeSpan timeout) => SendAsync("pair-start", timeout);
    public static Task<string?> StatusAsync(TimeSpan timeout) => SendAsync("pair-status", timeout);
    public static Task<string?> CancelAsync(TimeSpan timeout) => SendAsync("pair-cancel", timeout);

    private static async Task<string?> SendAsync(string command, TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cts = new CancellationTokenSource(timeout);
            // The timeout covers connecting, writing and reading together, through one token.
            await client.ConnectAsync(cts.Token);
            // The writer has no BOM, so the service's first line is just the command.
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            // leaveOpen keeps the pipe open when the reader is disposed before the writer, since
            // the writer and the using on the client close it.
            using var reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
            await writer.WriteLineAsync(command.AsMemory(), cts.Token);
            // Only the first reply line is read; a reply spread over several lines would be cut
            // off.
            return await reader.ReadLineAsync(cts.Token);
        }
        catch
        {
            return null; // الخدمة غير شغّالة أو الأنبوب مشغول
        }
    }
}

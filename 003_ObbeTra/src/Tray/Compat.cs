using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObbeTra.Tray;

/// <summary>
/// What the tray's lines call and net48 or Mono lack. The TextWriter/TextReader overloads of .NET
/// Core, for the pipe clients: the token bounds the exchange, ending it with
/// OperationCanceledException when it fires.
/// </summary>
internal static class Compat
{
    /// <summary>Windows' DrawToBitmap paints a control with its children; Mono's paints it alone.</summary>
    public static void DrawToBitmapWithChildren(this Control control, Bitmap bitmap, Rectangle target)
    {
        control.DrawToBitmap(bitmap, target);
        if (Type.GetType("Mono.Runtime") is null) return;
        for (int i = control.Controls.Count - 1; i >= 0; i--)   // back to front
        {
            var child = control.Controls[i];
            if (child.Visible)
                child.DrawToBitmapWithChildren(bitmap, new Rectangle(target.X + child.Left, target.Y + child.Top, child.Width, child.Height));
        }
    }

    public static Task WriteLineAsync(this TextWriter writer, ReadOnlyMemory<char> value, CancellationToken ct) =>
        Bounded(writer.WriteLineAsync(value.ToString()), ct);

    public static async Task<string?> ReadLineAsync(this TextReader reader, CancellationToken ct)
    {
        var read = reader.ReadLineAsync();
        await Bounded(read, ct);
        return await read;
    }

    private static async Task Bounded(Task task, CancellationToken ct)
    {
        if (await Task.WhenAny(task, Task.Delay(Timeout.Infinite, ct)) != task)
            throw new OperationCanceledException(ct);
        await task;
    }
}

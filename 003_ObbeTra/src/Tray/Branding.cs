/*
 * Holds a fixed set of palette colors parsed once from hex strings, a font factory, and an icon
 * loader. Load reads the embedded "obdanor.ico" resource at the requested square size and falls
 * back to the system shield icon when the resource is absent or the Icon constructor throws.
 * Callers therefore always get a usable icon.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.Versioning;

namespace ObbeTra.Tray;

/// <summary>WinForms surface tokens and typography.</summary>
internal static class Branding
{
    // Obdanor mobile/agent dark palette tokens for WinForms.
    public static readonly Color Bg = ColorTranslator.FromHtml("#12181B");
    public static readonly Color Surface = ColorTranslator.FromHtml("#1B2429");
    public static readonly Color Border = ColorTranslator.FromHtml("#2A353B");
    public static readonly Color Ink = ColorTranslator.FromHtml("#F3EFE8");
    public static readonly Color InkSub = ColorTranslator.FromHtml("#B9C2C7");
    public static readonly Color Primary = ColorTranslator.FromHtml("#22C3B0");
    public static readonly Color Teal = ColorTranslator.FromHtml("#16C2AC");
    public static readonly Color OnPrimary = ColorTranslator.FromHtml("#052723");
    public static readonly Color Danger = ColorTranslator.FromHtml("#FF6B5E");
    public const string FontFamily = "Segoe UI";

    /// <summary>
    /// Returns a new Font on every call, so the caller owns it and must dispose it.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular)
        => new(FontFamily, size, style);

    /// <summary>The app icon at the requested pixel size, from the embedded obdanor.ico resource.</summary>
    [SupportedOSPlatform("windows")]
    public static Icon Load(int size)
    {
        // Any exception from the resource stream or the Icon constructor is swallowed and falls
        // through to the fallback.
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("obdanor.ico");
            if (stream is not null)
                return new Icon(stream, new Size(size, size));
        }
        catch { }
        // Reached both when the resource name is not found (null stream) and after an exception.
        return SystemIcons.Shield;
    }
}

/*
 * Stores one dark-or-light theme choice per machine in a small JSON file under local application
 * data, re-reading the file on every query. A missing, unreadable or malformed file reads as
 * light, and write failures are ignored.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ObbeTra.Tray;

/// <summary>
/// تفضيلات الواجهة التي تخص هذا الجهاز فقط: الوضع الليلي، محفوظ بين الجلسات.
/// </summary>
internal static class UiPrefs
{
    private static string Path_ =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdanor", "ui.json");

    public static bool IsDark
    {
        get
        {
            try
            {
                if (!File.Exists(Path_)) return false;
                var dto = JsonSerializer.Deserialize<Stored>(File.ReadAllText(Path_));
                // Only "dark" in any letter case counts; "light", null or any other value reads as
                // light.
                return string.Equals(dto?.Theme, "dark", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    public static string Mode => IsDark ? "dark" : "light";

    public static void SetDark(bool dark)
    {
        try
        {
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path_)!);
            File.WriteAllText(Path_, JsonSerializer.Serialize(new Stored
            {
                Theme = dark ? "dark" : "light"
            }));
        }
        catch { /* لا يضرّ */ }
    }

    private sealed class Stored
    {
        public string? Theme { get; set; }
    }
}

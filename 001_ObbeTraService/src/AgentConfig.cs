using System;
using System.IO;
using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>
/// What pairing leaves on this machine for the service: where the API is, which child, and the
/// device token. JSON at CommonApplicationData\Obdanor\agent.json.
/// </summary>
public sealed class AgentConfig
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string ApiBaseUrl { get; set; } = "";
    public string ChildId { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public int PollSeconds { get; set; } = 60;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obdanor", "agent.json");

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Null when the device is not paired, or the file can't be read.</summary>
    public static AgentConfig? Load()
    {
        try
        {
            var config = File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath), Json) : null;
            return string.IsNullOrWhiteSpace(config?.DeviceToken) ? null : config;
        }
        catch { return null; }
    }
}

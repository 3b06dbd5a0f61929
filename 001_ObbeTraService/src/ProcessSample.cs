/*
 * Describes one process by its name, display name and executable path.
 */
namespace ObbeTra.Service;

public readonly record struct ProcessSample(string ProcessName, string FriendlyName, string ExePath, bool FromStartMenu = false);

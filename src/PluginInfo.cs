/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace Lamplighter;

public static class PluginInfo
{
    public const string Guid = "zenlebex.lethalcompany.lamplighter";
    public const string Name = "Lamplighter";
    public const string Version = "0.1.0";
}

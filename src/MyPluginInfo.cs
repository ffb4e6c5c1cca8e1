/*
 * Compile-time identifier, display name and version strings for the plugin.
 */
namespace NorteTo;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "calmebex.optimizations";
    public const string PLUGIN_NAME = "NorteTo";
    public const string PLUGIN_VERSION = "1.0.0";
}

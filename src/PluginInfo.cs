/*
 * The plugin version, as a compile-time constant for other code to read.
 */
namespace MidaVia
{
    internal static class PluginInfo
    {
        public const string Version = "1.2.0";
    }
}

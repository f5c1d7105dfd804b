// Stand-in for the loader's folder paths (BepInEx.Paths). The host sets them before it creates a plug-in.
namespace BepInEx;

public static class Paths
{
    public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
    public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
}

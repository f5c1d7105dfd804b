// Stand-in for the loader's IL2CPP plug-in base (BepInEx.Unity.IL2CPP.BasePlugin): a log source named after
// the plug-in and its config file <ConfigPath>/<GUID>.cfg; the host calls Load as the loader would.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Log = Logger.CreateLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();
}

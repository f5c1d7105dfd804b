// Stand-in for the loader's plug-in attributes (BepInEx 6): BepInPlugin, BepInDependency, BepInProcess.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    /// <summary>
    /// Both arguments are dropped here, while BepInEx's attribute keeps them as properties.
    /// </summary>
    public BepInDependency(string DependencyGUID, string VersionRange) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName) { }
}

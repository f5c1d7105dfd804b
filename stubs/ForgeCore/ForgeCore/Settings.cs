// Stand-in for ForgeCore's settings (Settings.Adopt/Bind): entries of a mod's BepInEx ConfigFile whose change
// callbacks run on later changes only, whether set in code or edited in the .cfg file while running.
using BepInEx.Configuration;

namespace ForgeCore;

public static class Settings
{
    private static readonly Dictionary<string, Adopted> Files = new();

    private sealed class Adopted
    {
        public ConfigFile File = null!;
        public DateTime Written;
    }

    /// <summary>Takes over <paramref name="file"/> as the settings of <paramref name="owner"/>; the file is
    /// read again when it changes on disk.</summary>
    public static void Adopt(string owner, ConfigFile file)
    {
        lock (Files) Files[owner] = new Adopted { File = file, Written = Stamp(file) };
        Frame.Internal(Watch);
    }

    /// <summary>Binds an entry; <paramref name="onChange"/> runs with the new value on each later change,
    /// never at bind time.</summary>
    public static ConfigEntry<T> Bind<T>(string owner, string section, string key, T defaultValue,
        string description, Action<T>? onChange)
    {
        Adopted adopted;
        lock (Files)
        {
            if (!Files.TryGetValue(owner, out adopted!))
                throw new InvalidOperationException($"settings of {owner} are not adopted; call Settings.Adopt first");
        }
        var entry = adopted.File.Bind(section, key, defaultValue, description);
        if (onChange != null)
        {
            entry.SettingChanged += (_, _) =>
            {
                try { onChange(entry.Value); }
                catch (Exception e) { Log.For(owner).Error("setting-change-failed", $"{section}.{key}: {e}"); }
            };
        }
        return entry;
    }

    private static DateTime Stamp(ConfigFile file) =>
        File.Exists(file.ConfigFilePath) ? File.GetLastWriteTimeUtc(file.ConfigFilePath) : default;

    // A .cfg file edited while running is read again, which raises the changed entries' callbacks.
    private static void Watch()
    {
        Adopted[] all;
        lock (Files) all = Files.Values.ToArray();
        foreach (var adopted in all)
        {
            var now = Stamp(adopted.File);
            if (now == adopted.Written) continue;
            adopted.Written = now;
            if (now == default) continue;
            try { adopted.File.Reload(); }
            catch (IOException) { adopted.Written = default; }
            // The reload's own save (if any) is not a new edit.
            adopted.Written = Stamp(adopted.File);
        }
    }
}

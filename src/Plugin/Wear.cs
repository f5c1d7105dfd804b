using System.Text.Json;
using ForgeCore;
using ForgeSkin.Format;
using ForgeVisual;
using BepInEx;

namespace ForgeSkin.Plugin;

/// <summary>What wears down, and how far.</summary>
internal static class Wear
{
    private static readonly string File =
        Path.Combine(SkinFolders.Root(Paths.BepInExRootPath), "wear.json");

    private static Dictionary<string, int>? _kills;
    private static bool _dirty;
    private static float _savedAt;

    /// <summary>
    /// Read once, on first use. A read that yields no value starts the counts empty.
    /// </summary>
    private static Dictionary<string, int> Kills() =>
        _kills ??= Store.Read<Dictionary<string, int>>("ForgeSkin", File).Value ?? [];

    public static int Count(string key) => Kills().GetValueOrDefault(key);

    public static void Add(string key)
    {
        Kills()[key] = Count(key) + 1;
        _dirty = true;
        Version++;
    }

    /// <summary>Bumped on every kill, so anything that evaluates a skin's rules can tell it has to again.</summary>
    public static int Version { get; private set; }

    /// <summary>The stage a weapon has reached.</summary>
    public static WearStage Stage(List<WearStage> stages, int kills) =>
        stages.LastOrDefault(s => s.Kills <= kills) ?? stages[0];

    /// <summary>Writes the counts out, at most once per ten seconds.</summary>
    public static void Save(float now, bool force = false)
    {
        // force skips only the ten-second wait; with nothing added nothing is written. _kills is
        // set whenever _dirty is, because Add loads it.
        if (!_dirty || !force && now - _savedAt < 10f) return;
        Store.Write("ForgeSkin", File, _kills!);
        _dirty = false;
        _savedAt = now;
    }
}

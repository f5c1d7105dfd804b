using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ForgeSkin.Plugin;

/// <summary>
/// Where ForgeSkin keeps its files under BepInEx, and the skin packs that plug-in folders name in
/// their forgeskin.forge markers.
/// </summary>
static class SkinFolders
{
    /// <summary>BepInEx/ForgeSkin.</summary>
    public static string Root(string bepInEx) => Path.Combine(bepInEx, "ForgeSkin");

    /// <summary>The folder the editor installs skin packs into.</summary>
    public static string Skins(string bepInEx) => Path.Combine(Root(bepInEx), "skins");

    /// <summary>Where the readback files of gear part poses go.</summary>
    public static string Readback(string bepInEx) => Path.Combine(Root(bepInEx), "readback");

    public static string AuthorLog(string bepInEx) => Path.Combine(Root(bepInEx), "forgeskin.log");

    /// <summary>
    /// Every pack that a forgeskin.forge marker under plugins names. A marker lists one pack a line,
    /// as a path relative to the marker's folder; blank lines and lines starting with # are skipped.
    /// Detail is set, and File is null, for an entry that names no pack of that folder.
    /// </summary>
    public static IEnumerable<(string Marker, string File, string Detail)> ModPacks(string plugins)
    {
        foreach (var marker in Markers(plugins))
        {
            var folder = Path.GetDirectoryName(marker);
            foreach (var raw in File.ReadAllLines(marker))
            {
                var entry = raw.Trim();
                if (entry.Length == 0 || entry.StartsWith('#')) continue;
                var file = Path.GetFullPath(Path.Combine(folder, entry));
                string detail = null;
                if (!entry.EndsWith(".forgeskin", StringComparison.OrdinalIgnoreCase))
                    detail = $"{marker}: {entry} is not a .forgeskin pack";
                else if (Path.IsPathRooted(entry) || !file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    detail = $"{marker}: {entry} is outside the marker's folder";
                else if (!File.Exists(file))
                    detail = $"{marker}: {entry} not found";
                yield return (marker, detail == null ? file : null, detail);
            }
        }
    }

    /// <summary>Packs under plugins that no marker names.</summary>
    public static IEnumerable<(string FullPath, string Detail)> Misplaced(string plugins)
    {
        var named = new HashSet<string>(ModPacks(plugins).Where(p => p.File != null).Select(p => p.File),
            StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(plugins)) yield break;
        foreach (var pack in Directory.EnumerateFiles(plugins, "*.forgeskin", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(pack);
            if (!named.Contains(full))
                yield return (full, $"{full} is under plugins but no {SkinPacks.Marker} names it, so it is not loaded");
        }
    }

    static IEnumerable<string> Markers(string plugins) => Directory.Exists(plugins)
        ? Directory.EnumerateFiles(plugins, SkinPacks.Marker, SearchOption.AllDirectories).OrderBy(m => m, StringComparer.Ordinal)
        : Enumerable.Empty<string>();
}

/// <summary>The skins folder of earlier versions, whose packs are no longer loaded.</summary>
static class OldSkinFolder
{
    public static string Of(string bepInEx) => Path.Combine(bepInEx, "skins");

    public static bool HasSkins(string bepInEx) =>
        Directory.Exists(Of(bepInEx)) && Directory.EnumerateFiles(Of(bepInEx), "*.forgeskin").Any();
}

using System.Text.Json;
using ForgeAudio;
using ForgeSkin.Format;

namespace ForgeSkin.Plugin;

/// <summary>The sound pack a skin ships.</summary>
/// <remarks>
/// Every decoded file goes through <see cref="AudioKit.CheckClip"/> first, so a
/// file that would be rejected is named, and a pack that will not load fails
/// as a whole, named.
/// </remarks>
internal static class SkinSounds
{
    /// <summary>
    /// Counts loads for the life of the process, so each pack gets its own prefix: ForgeSkin.pack1,
    /// then ForgeSkin.pack2.
    /// </summary>
    private static int _loads;

    /// <summary>Loads <paramref name="sounds"/> in order, filling <paramref name="cues"/> with sound file to cue id.</summary>
    public static AudioLibrary Load(IEnumerable<SkinSound> sounds, Func<string, byte[]> read, Dictionary<string, string> cues)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var defs = new Dictionary<string, object>();
        foreach (var sound in sounds)
        {
            // A file that already has a cue, from this list or from the dictionary passed in, is
            // not read, checked or given a second cue.
            if (cues.ContainsKey(sound.File)) continue;
            // Ids follow the dictionary's size, so an empty one gives s0, s1, s2 in order.
            var cue = $"s{cues.Count}";
            var bytes = read(sound.File);
            if (AudioKit.CheckClip(bytes, 10d) is { } flaw)
                throw new SkinFormatException("bad-audio",
                    $"sound {(sound.Name.Length > 0 ? sound.Name : Path.GetFileNameWithoutExtension(sound.File))}: {flaw.Detail} Convert it to Ogg Vorbis (adding it in the ForgeSkin editor does) and build the pack again");
            files[cue + ".ogg"] = bytes;
            defs[cue] = new
            {
                bus = "skin",
                place = new { self = "2d", other = "follow" },
            };
            cues[sound.File] = cue;
        }

        var prefix = "ForgeSkin.pack" + ++_loads;
        var json = JsonSerializer.Serialize(new
        {
            buses = new { skin = new { category = "weapon" } },
            cues = defs,
        });
        var pack = AudioKit.Load(prefix, json, files, 10d);
        if (pack.Error is not { } failure) return pack;

        // The failure names cue files, so the log maps each cue back to its skin file.
        pack.Dispose();
        ForgeSkinPlugin.Info($"sound cues: {string.Join(", ", cues.Select(c => $"{c.Value}.ogg = {c.Key}"))}; {failure.Detail}");
        throw new SkinFormatException("bad-audio", "the skin's sounds could not be loaded, so the skin is not worn");
    }
}

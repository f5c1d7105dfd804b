using ForgeAudio;
using ForgeSkin.Format;

namespace ForgeSkin.Plugin;

/// <summary>
/// The sounds of an inspect motion: each cue of the clip sounds the roles the table gives it, each after its delay.
/// A role plays the worn skin's own sounds that fit it (by name, or for a zoom role the skin's aim sound of that
/// direction), else the game's event the role names by default for the gun's kind.
/// </summary>
internal static class InspectSounds
{
    /// <summary>A group to start at a time of the clip.</summary>
    internal readonly record struct Sound(float Time, SoundGroup Group);

    /// <summary>The motion's sounds in time order; heard by the player himself when local, else at the gun.</summary>
    public static Sound[] For(InspectSet set, InspectClip clip, ItemEquippable item, uint gear, string kind, bool local)
    {
        var worn = SkinnedGear.ShownOn(item.Pointer).SelectMany(skin => skin.Doc.Sounds.Select(sound => (skin, sound))).ToList();
        var groups = new Dictionary<string, SoundGroup>(StringComparer.Ordinal);
        var sounds = new List<Sound>();
        foreach (var (time, cue) in clip.Cues)
            foreach (var step in set.CueRoles[cue])
                if (Group(step.Role) is { } group) sounds.Add(new Sound(time + step.After, group));
        // The sort is stable, so sounds at one time keep the cue's order.
        return [.. sounds.OrderBy(s => s.Time)];

        // One group per role, so a role heard twice does not repeat its last pick.
        SoundGroup Group(string name)
        {
            if (groups.TryGetValue(name, out var known)) return known;
            var role = set.Roles[name];
            var aim = role.Zoom > 0 ? Trigger.Aim : role.Zoom < 0 ? Trigger.AimEnd : Trigger.None;
            var own = worn.Where(w => w.sound.Trigger == aim && aim != Trigger.None ||
                                      role.Match.Any(m => Matches(m, w.sound.Name.ToLowerInvariant())))
                .Select(w => (w.skin.Sound(w.sound.File), w.sound.Volume, w.sound.Weight)).ToList();
            if (own.Count == 0 && (role.Default.GetValueOrDefault(kind) ?? role.Default.GetValueOrDefault("*")) is { } fallback)
                own.Add((AudioKit.Event(fallback), 1f, 1f));
            return groups[name] = own.Count == 0 ? null : new SoundGroup(own, local ? null : item.transform);
        }
    }

    /// <summary>A match is a name, or a part of one with * where the rest may be: "spin*", "*spin", "*spin*".</summary>
    internal static bool Matches(string match, string name)
    {
        var core = match.Trim('*');
        return (match.StartsWith('*'), match.EndsWith('*')) switch
        {
            (true, true) => name.Contains(core, StringComparison.Ordinal),
            (true, false) => name.EndsWith(core, StringComparison.Ordinal),
            (false, true) => name.StartsWith(core, StringComparison.Ordinal),
            _ => name == core,
        };
    }
}

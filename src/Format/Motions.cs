using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeSkin.Format;

/// <summary>Which motion a <see cref="Motion"/> row is.</summary>
public enum MotionAction
{
    /// <summary>Turns about <see cref="Motion.Axis"/> at <see cref="Motion.Rate"/>, from <see cref="Motion.StartAngle"/>.</summary>
    Rotate,

    /// <summary>Circles its rest place at <see cref="Motion.Radius"/>, about <see cref="Motion.Axis"/> at <see cref="Motion.Rate"/>.</summary>
    Orbit,

    /// <summary>Moves to and fro along <see cref="Motion.Axis"/> by <see cref="Motion.Amplitude"/> at <see cref="Motion.Frequency"/>.</summary>
    Bob,

    /// <summary>Grows and shrinks by the fraction <see cref="Motion.Amplitude"/> at <see cref="Motion.Frequency"/>.</summary>
    Pulse,

    /// <summary>Goes <see cref="Motion.Distance"/> along <see cref="Motion.Axis"/> in <see cref="Motion.Out"/> seconds and back in <see cref="Motion.In"/>.</summary>
    Push,

    /// <summary>Colours <see cref="Motion.Of"/> <see cref="Motion.Target"/> through its keys over <see cref="Motion.Length"/> seconds.</summary>
    Colour,
}

/// <summary>How many cycles a motion plays.</summary>
public enum MotionPlay
{
    /// <summary>One cycle, then back to rest. Held, it waits at the cycle's end (a push: out) until let go.</summary>
    Once,

    /// <summary>Cycle after cycle: a held motion until let go, any other for good.</summary>
    Loop,
}

/// <summary>How a colour key is reached from the key before it.</summary>
public enum MotionEase
{
    Linear,

    /// <summary>Slow out of the key before and slow into this one.</summary>
    Smooth,

    /// <summary>The colour before stays until this key's time, then jumps.</summary>
    Step,
}

/// <summary>What a Colour motion's <see cref="Motion.Target"/> names.</summary>
public enum MotionColourOf
{
    /// <summary>A material's glow colour.</summary>
    Emissive,

    /// <summary>An attachment's glowing surfaces.</summary>
    Attachment,

    /// <summary>The glow slots of a player colour.</summary>
    Player,
}

public static class Motions
{
    /// <summary>
    /// The trigger whose event ends a held motion of each trigger. LowAmmo has none: the clip
    /// climbing back ends it (<see cref="MotionTable.LowAmmoEnded"/>).
    /// </summary>
    internal static Trigger? EndOf(Trigger trigger) => trigger switch
    {
        Trigger.Equip => Trigger.Unequip,
        Trigger.Aim => Trigger.AimEnd,
        Trigger.ReloadStart => Trigger.ReloadEnd,
        Trigger.Empty => Trigger.ReloadEnd,
        Trigger.Downed => Trigger.Revived,
        _ => null,
    };

    /// <summary>Whether a motion can be held: its trigger has an end.</summary>
    internal static bool CanHold(Trigger trigger) => trigger == Trigger.LowAmmo || EndOf(trigger) is not null;

    /// <summary>
    /// The colour motions grouped by what they colour, in the order each target first appears.
    /// </summary>
    public static IEnumerable<(MotionColourOf Of, string Target, List<Motion> Motions)> ByTarget(List<Motion> motions)
    {
        var groups = new List<(MotionColourOf Of, string Target, List<Motion> Motions)>();
        foreach (var m in motions)
        {
            if (m.Action != MotionAction.Colour) continue;
            var i = groups.FindIndex(g => g.Of == m.Of && g.Target == m.Target);
            if (i < 0) groups.Add((m.Of, m.Target, [m]));
            else groups[i].Motions.Add(m);
        }
        return groups;
    }

    /// <summary>
    /// Refuses a motion the player cannot play: the skin's own motions are colour motions on a
    /// material, attachment or player colour of this skin; an attachment's motions move it. The
    /// first fault throws.
    /// </summary>
    public static void Validate(SkinDocument doc)
    {
        for (var i = 0; i < (doc.Motions?.Count ?? 0); i++) Check(doc, doc.Motions[i], $"skin motion {i}", true);
        foreach (var a in doc.Attachments)
            for (var i = 0; i < (a.Motions?.Count ?? 0); i++)
                Check(doc, a.Motions[i], $"attachment {a.Id} motion {i}", false);
    }

    private static void Check(SkinDocument doc, Motion m, string where, bool colour)
    {
        void Bad(string why) => throw new SkinFormatException("bad-motion", $"{where}: {why}");
        if (!Enum.IsDefined(m.Action) || !Enum.IsDefined(m.Play) || !Enum.IsDefined(m.Trigger))
            Bad($"action {m.Action}, play {m.Play} or trigger {m.Trigger} unknown");
        if ((m.Action == MotionAction.Colour) != colour)
            Bad(colour ? "a skin's own motions are colour motions" : "an attachment's motions move it; colour motions belong to the skin");
        if (m.Hold && !CanHold(m.Trigger)) Bad($"{m.Trigger} has no end to hold it to");
        // The negated tests also refuse NaN.
        if (!(m.Speed > 0) || !float.IsFinite(m.Speed) || !(m.FadeIn >= 0 && m.FadeOut >= 0)
            || !float.IsFinite(m.FadeIn + m.FadeOut) || !(m.LowAmmoFraction is >= 0 and <= 1))
            Bad("speed above 0, fades of 0 or more seconds and lowAmmoFraction 0 to 1");
        if (!colour)
        {
            SkinPack.Vec(m.Axis ?? [], 3, where + " axis");
            if (m.Axis.All(x => x == 0)) Bad("the axis has no direction");
        }
        switch (m.Action)
        {
            case MotionAction.Rotate or MotionAction.Orbit:
                if (m.Rate == 0 || !float.IsFinite(m.Rate) || !float.IsFinite(m.StartAngle))
                    Bad("a rate other than 0 and a finite start angle");
                if (m.Action == MotionAction.Orbit && (!(m.Radius >= 0) || float.IsInfinity(m.Radius)))
                    Bad("a radius of 0 or more");
                break;
            case MotionAction.Bob or MotionAction.Pulse:
                if (!(m.Frequency > 0) || !float.IsFinite(m.Frequency) || !float.IsFinite(m.Amplitude))
                    Bad("a frequency above 0 and a finite amplitude");
                break;
            case MotionAction.Push:
                if (!(m.Out >= 0 && m.In >= 0 && m.Out + m.In > 0) || !float.IsFinite(m.Out + m.In) || !float.IsFinite(m.Distance))
                    Bad("out and in of 0 or more seconds, not both 0, and a finite distance");
                break;
            case MotionAction.Colour:
                if (!(m.Length > 0) || !float.IsFinite(m.Length)) Bad("a length above 0 seconds");
                if (m.Keys is not { Count: > 0 }) Bad("no colour keys");
                var at = 0f;
                foreach (var key in m.Keys)
                {
                    if (!(key.At >= at && key.At <= m.Length)) Bad($"key at {key.At}: keys in order from 0 to the length {m.Length}");
                    at = key.At;
                    SkinPack.Vec(key.Color ?? [], 3, where + " key");
                    if (key.Color.Any(c => c < 0)) Bad($"key at {key.At}: a colour of 0 or more");
                    if (!Enum.IsDefined(key.Ease)) Bad($"key at {key.At}: ease {key.Ease} unknown");
                }
                if (!Enum.IsDefined(m.Of) || string.IsNullOrEmpty(m.Target) || !(m.Of switch
                {
                    MotionColourOf.Emissive => doc.Materials.Exists(x => x.Material == m.Target)
                        || doc.Character?.Materials.Exists(x => x.Name == m.Target) == true,
                    MotionColourOf.Attachment => doc.Attachments.Exists(x => x.Id == m.Target),
                    _ => doc.PlayerColors?.Exists(x => x.Id == m.Target) == true,
                }))
                    Bad($"{m.Of} {m.Target} is not in this skin");
                break;
        }
    }
}

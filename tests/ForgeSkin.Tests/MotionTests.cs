/*
 * Checks MotionTable, which plays a list of Motion rows from a start time and sums their offset,
 * turn and scale, plus a colour as Keep and Add. The tests build a table, feed it triggers through
 * Hear and LowAmmoEnded, call Update with absolute times, then read Active and the summed values.
 * Cues lists the triggers the rows listen for, each paired with its low-ammo fraction. Motions
 * groups colour rows by target and validates a document's motions, throwing SkinFormatException
 * with a code.
 */
using ForgeSkin.Format;
using Xunit;

namespace ForgeSkin.Tests;

public class MotionTests
{
    /// <summary>
    /// Values are compared to four decimal places.
    /// </summary>
    private static void Near(float[] expected, float[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (var i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 4);
    }

    /// <summary>
    /// The sine and cosine of 45°, so [0, S45, 0, S45] in x, y, z, w order is a 90° turn about Y.
    /// </summary>
    private static readonly float S45 = MathF.Sqrt(0.5f);

    // Action, time, expected offset, turn and scale; no fades, so the rows play at full weight.
    public static TheoryData<Motion, float, float[], float[], float[]> Kinds => new()
    {
        // 90 degrees a second about Y from 0: a quarter turn at 1 s, twice that at speed 2.
        { new Motion { Action = MotionAction.Rotate, Rate = 90f }, 1f, [0, 0, 0], [0, S45, 0, S45], [1, 1, 1] },
        { new Motion { Action = MotionAction.Rotate, Rate = 90f, Speed = 2f, StartAngle = -90f }, 0.5f, [0, 0, 0], [0, 0, 0, 1], [1, 1, 1] },
        // Round the rest place from +X, the way a turn about Y goes: an eighth of the way at 0.5 s.
        { new Motion { Action = MotionAction.Orbit, Rate = 90f, Radius = 2f }, 0.5f, [2 * S45, 0, -2 * S45], [0, 0, 0, 1], [1, 1, 1] },
        // A quarter of a 0.25 Hz cycle: the full amplitude along the axis.
        { new Motion { Action = MotionAction.Bob, Axis = [0, 0, 2], Amplitude = 0.5f, Frequency = 0.25f }, 1f, [0, 0, 0.5f], [0, 0, 0, 1], [1, 1, 1] },
        { new Motion { Action = MotionAction.Pulse, Amplitude = 0.5f, Frequency = 0.25f }, 3f, [0, 0, 0], [0, 0, 0, 1], [0.5f, 0.5f, 0.5f] },
        // Out over 1 s, back over 2: half out, then half back, then (looping) half out again.
        { new Motion { Action = MotionAction.Push, Axis = [1, 0, 0], Distance = 1f, Out = 1f, In = 2f }, 0.5f, [0.5f, 0, 0], [0, 0, 0, 1], [1, 1, 1] },
        { new Motion { Action = MotionAction.Push, Axis = [1, 0, 0], Distance = 1f, Out = 1f, In = 2f }, 2f, [0.5f, 0, 0], [0, 0, 0, 1], [1, 1, 1] },
        { new Motion { Action = MotionAction.Push, Axis = [1, 0, 0], Distance = 1f, Out = 1f, In = 2f }, 3.5f, [0.5f, 0, 0], [0, 0, 0, 1], [1, 1, 1] },
    };

    /// <summary>
    /// The rows' numbers are worked out like this. At speed 2, 90°/s for 0.5 s turns 90°, taking
    /// -90 to 0. The orbit covers 45° in 0.5 s, giving radius 2 at (2cos45, 0, -2sin45). At 3 s a
    /// 0.25 Hz pulse is three quarters through its cycle, so the scale is 1 - 0.5. A push cycle
    /// lasts 3 s: at 2 s it is 1 s into its 2 s return, and 3.5 s loops back to 0.5.
    /// </summary>
    [Theory]
    [MemberData(nameof(Kinds))]
    public void EachKindMovesAsItsFieldsSay(Motion m, float time, float[] offset, float[] turn, float[] scale)
    {
        // With FadeIn cleared, the row is at full weight from the start, as the expected values
        // assume.
        m.FadeIn = 0f;
        // The table starts at 10 and is updated at 10 + time, so each row's time counts from the
        // start.
        var table = new MotionTable([m], 10f);
        // A row with no trigger adds no cue.
        Assert.Empty(table.Cues());
        table.Update(10f + time);
        Assert.True(table.Active);
        Near(offset, table.Offset);
        Near(turn, table.Turn);
        Near(scale, table.Scale);
    }

    [Fact]
    public void RowsAddUpAndFadeIn()
    {
        var table = new MotionTable([
            new Motion { Action = MotionAction.Bob, Axis = [0, 1, 0], Amplitude = 1f, Frequency = 0.25f, FadeIn = 2f },
            new Motion { Action = MotionAction.Push, Axis = [1, 0, 0], Distance = 1f, Out = 1f, In = 1f, FadeIn = 0f },
        ], 0f);
        // Half faded in at 1 s, the bob is half its peak; the push is full out.
        table.Update(1f);
        // A quarter of the 0.25 Hz bob is its peak of 1, halved by the fade to 0.5 on Y. The push
        // is fully out at 1 on X.
        Near([1, 0.5f, 0], table.Offset);
    }

    [Fact]
    public void ATriggeredMotionWaitsForItsTriggerAndEnds()
    {
        var kick = new Motion { Trigger = Trigger.Fire, Action = MotionAction.Push, Play = MotionPlay.Once, Distance = 1f, Out = 1f, In = 1f, FadeIn = 0f, FadeOut = 0f };
        var table = new MotionTable([kick], 0f);
        // Each cue pairs a trigger with its low-ammo fraction, which is 0 for other triggers.
        Assert.Equal(new[] { (Trigger.Fire, 0f) }, table.Cues());
        table.Update(5f);
        Assert.False(table.Active);
        // Heard at 6, the push is 0.5 s into its 1 s out at 6.5. With no Axis given it moves along
        // Y, as the offset shows.
        table.Hear(Trigger.Fire, 6f, 0f);
        table.Update(6.5f);
        Assert.True(table.Active);
        Near([0, 0.5f, 0], table.Offset);
        // One cycle, then back at rest and idle.
        table.Update(8.1f);
        // 8.1 is past the 2 s cycle that began at 6.
        Assert.False(table.Active);
        Near([0, 0, 0], table.Offset);
    }

    [Fact]
    public void AHeldMotionLastsUntilItsTriggerEnds()
    {
        // A held push waits out while aiming and goes back in once aiming ends.
        var slide = new Motion { Trigger = Trigger.Aim, Hold = true, Action = MotionAction.Push, Play = MotionPlay.Once, Distance = 1f, Out = 1f, In = 2f, FadeIn = 0f, FadeOut = 0f };
        // A held loop on low ammo spins until the clip climbs back over its own fraction, then fades out.
        var spin = new Motion { Trigger = Trigger.LowAmmo, LowAmmoFraction = 0.3f, Hold = true, Action = MotionAction.Rotate, Rate = 90f, FadeIn = 0f, FadeOut = 1f };
        var table = new MotionTable([slide, spin], 0f);
        // A held aim row listens for both Aim and AimEnd. The low-ammo row's cue carries its own
        // 0.3.
        Assert.Equal(new[] { (Trigger.Aim, 0f), (Trigger.AimEnd, 0f), (Trigger.LowAmmo, 0.3f) }, table.Cues());

        table.Hear(Trigger.Aim, 1f, 0f);
        table.Update(50f);
        // While held, the push stays fully out long after its 1 s out.
        Near([0, 1, 0], table.Offset);
        table.Hear(Trigger.AimEnd, 60f, 0f);
        table.Update(61f);
        // One second into the 2 s return after AimEnd at 60.
        Near([0, 0.5f, 0], table.Offset);
        table.Update(62.5f);
        Assert.False(table.Active);

        // A low-ammo trigger heard with a fraction other than the row's 0.3 starts nothing, and
        // LowAmmoEnded with 0.2 below likewise leaves the spin running.
        table.Hear(Trigger.LowAmmo, 70f, 0.2f);
        table.Update(70f);
        Assert.False(table.Active);
        table.Hear(Trigger.LowAmmo, 70f, 0.3f);
        table.LowAmmoEnded(0.2f);
        table.Update(70.5f);
        Assert.True(table.Active);
        // Let go at the next update, at 90 degrees; 0.5 s on, 135 degrees half faded out.
        table.LowAmmoEnded(0.3f);
        table.Update(71f);
        // Started at 70 at 90°/s, the spin is at 90° at 71.
        Near([0, S45, 0, S45], table.Turn);
        table.Update(71.5f);
        Near([0, MathF.Sin(3f * MathF.PI / 16f), 0, MathF.Cos(3f * MathF.PI / 16f)], table.Turn);
        table.Update(72f);
        Assert.False(table.Active);
    }

    [Fact]
    public void AColourMotionsKeysInterpolate()
    {
        var glow = new Motion
        {
            Action = MotionAction.Colour, Length = 3f, FadeIn = 0f,
            Keys =
            [
                new ColourKey { At = 0f, Color = [0, 0, 0] },
                new ColourKey { At = 1f, Color = [1, 0, 0] },
                new ColourKey { At = 2f, Color = [1, 1, 0], Ease = MotionEase.Step },
                new ColourKey { At = 3f, Color = [1, 1, 1], Ease = MotionEase.Smooth },
            ],
        };
        var table = new MotionTable([glow], 0f);
        table.Update(0.5f);
        // At full weight Keep is 0, so none of the base colour stays.
        Assert.Equal(0f, table.Keep);
        // Halfway between the black key at 0 and the red key at 1.
        Near([0.5f, 0, 0], table.Add);
        table.Update(1.9f);
        // The key at 2 eases by Step, so red holds until time 2.
        Near([1, 0, 0], table.Add);
        table.Update(2.25f);
        // The Smooth key at 3 is eased a quarter of the way: 3·0.25² - 2·0.25³ = 0.15625 toward
        // white on blue. Green is already 1 from the key at 2.
        Near([1, 1, 0.15625f], table.Add);
        // Half faded in, half the base colour stays and half the key's is added.
        glow.FadeIn = 1f;
        table = new MotionTable([glow], 0f);
        table.Update(0.5f);
        // FadeIn of 1 at 0.5 s gives half weight, so half the base stays and half of 0.5 red is
        // added.
        Assert.Equal(0.5f, table.Keep, 4);
        Near([0.25f, 0, 0], table.Add);
    }

    [Fact]
    public void ColourMotionsAreGroupedByTarget()
    {
        Motion On(MotionColourOf of, string target) => new() { Action = MotionAction.Colour, Of = of, Target = target };
        // The rotate row is skipped. The two emissive "glow" rows form one group, and groups
        // follow the order they first appear in.
        var groups = Motions.ByTarget([On(MotionColourOf.Emissive, "glow"), On(MotionColourOf.Player, "glow"),
            new Motion { Action = MotionAction.Rotate }, On(MotionColourOf.Emissive, "glow")]).ToList();
        Assert.Equal(new[] { (MotionColourOf.Emissive, "glow", 2), (MotionColourOf.Player, "glow", 1) },
            groups.Select(g => (g.Of, g.Target, g.Motions.Count)));
    }

    /// <summary>
    /// Gives colour motions each kind of target: the body material, the fan attachment and the
    /// accent player colour.
    /// </summary>
    private static SkinDocument Doc(Motion colour, Motion moving) => new()
    {
        Materials = [new MaterialOverride { Material = "body" }],
        Attachments = [new Attachment { Id = "fan", Mesh = "fan.forgeskinmesh", Motions = [moving] }],
        PlayerColors = [new PlayerColor { Id = "accent" }],
        Motions = [colour],
    };

    /// <summary>
    /// A colour row on the body's emissive with one default key, which validates as it stands.
    /// </summary>
    private static Motion Colour() => new() { Action = MotionAction.Colour, Of = MotionColourOf.Emissive, Target = "body", Keys = [new ColourKey()] };

    /// <summary>
    /// Each entry spoils one field of a valid document. A wrong-length axis is refused as
    /// bad-vector and every other case as bad-motion. The cases include a Fire trigger marked Hold,
    /// keys out of time order, a key at 1.5 s, an attachment colour aimed at the body material, and
    /// an undefined Play value.
    /// </summary>
    public static TheoryData<string, Action<Motion, Motion>> Faults => new()
    {
        { "bad-motion", (c, m) => m.Rate = 0f },
        { "bad-motion", (c, m) => m.Axis = [0, 0, 0] },
        { "bad-vector", (c, m) => m.Axis = [0, 1] },
        { "bad-motion", (c, m) => m.Speed = float.NaN },
        { "bad-motion", (c, m) => { m.Trigger = Trigger.Fire; m.Hold = true; } },
        { "bad-motion", (c, m) => m.Action = MotionAction.Colour },
        { "bad-motion", (c, m) => { m.Action = MotionAction.Push; m.Out = m.In = 0f; } },
        { "bad-motion", (c, m) => c.Action = MotionAction.Bob },
        { "bad-motion", (c, m) => c.Keys = [new ColourKey { At = 0.5f }, new ColourKey { At = 0.2f }] },
        { "bad-motion", (c, m) => c.Keys = [new ColourKey { At = 1.5f }] },
        { "bad-motion", (c, m) => c.Target = "nothing" },
        { "bad-motion", (c, m) => c.Of = MotionColourOf.Attachment },
        { "bad-motion", (c, m) => c.Play = (MotionPlay)7 },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void AnInvalidMotionIsRefused(string code, Action<Motion, Motion> spoil)
    {
        var (colour, moving) = (Colour(), new Motion { Action = MotionAction.Rotate });
        // The unspoiled document is validated first, so the throw below can only come from the
        // spoil.
        Motions.Validate(Doc(colour, moving));
        spoil(colour, moving);
        Assert.Equal(code, Assert.Throws<SkinFormatException>(() => Motions.Validate(Doc(colour, moving))).Code);
    }

    [Theory]
    [InlineData(MotionColourOf.Attachment, "fan")]
    [InlineData(MotionColourOf.Player, "accent")]
    public void AColourMotionsTargetResolves(MotionColourOf of, string target)
    {
        var colour = Colour();
        (colour.Of, colour.Target) = (of, target);
        // Passing means the target resolves: the fan as an attachment and accent as a player
        // colour.
        Motions.Validate(Doc(colour, new Motion { Action = MotionAction.Rotate }));
    }
}

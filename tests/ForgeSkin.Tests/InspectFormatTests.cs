/*
 * Checks the inspect-motion format. InspectSet reads a table that maps gear ids to kinds, kinds to
 * looks, and sound cues to roles, then takes motions eagerly with Add or lazily with AddLazy and
 * hands out a pool per gear. InspectPart snaps a resting key, bad motions are refused with a fixed
 * message whether added eagerly or read lazily, and InspectClip samples gun, hand and finger poses
 * between keys against a bind and the game's live hold.
 */
using System.Numerics;
using ForgeSkin.Format;
using Xunit;

namespace ForgeSkin.Tests;

public class InspectFormatTests
{
    /// <summary>
    /// Rifle covers gears 11 and 12 and pistol covers gear 21. The rifle's look is the motion
    /// "look", and the cue spin resolves to the cloth role.
    /// </summary>
    private const string Table = """
        {"kinds": {"rifle": [11, 12], "pistol": [21]},
         "looks": {"rifle": "look"},
         "sounds": {"roles": {"cloth": {"match": ["spin*"]}}, "cues": {"spin": ["cloth"]}}}
        """;

    /// <summary>
    /// Every motion gets a gun track of two keys holding only "t", which the first malformed case
    /// shows both ends of the track need.
    /// </summary>
    private static string Motion(string head, string rest = "") => "{" + head + ", \"gun\": [{\"t\": 0}, {\"t\": 1}]" + rest + "}";

    private static InspectSet Set()
    {
        var set = new InspectSet();
        set.ReadTable(Table);
        return set;
    }

    [Fact]
    public void SetReadsTableAndMotionsAndPicksForGearAndKind()
    {
        var set = Set();
        set.Add("look", Motion("\"kinds\": [\"rifle\"]"));
        set.Add("look-12", Motion("\"gear\": [12]"));
        set.Add("twirl", Motion("\"kinds\": [\"pistol\"]"));
        var flip = Motion("\"kinds\": [\"rifle\"]", ", \"cues\": [{\"t\": 0.5, \"cue\": \"spin\"}]");
        // AddLazy keeps only the reader function until the motion is needed.
        set.AddLazy("flip", flip, () => flip);

        // No lazy motion has been read yet; building gear 11's pool reads flip, and Reads then
        // counts 1.
        Assert.Equal(0, set.Reads);
        Assert.Equal(new[] { "flip", "look" }, set.For(11, set.Kind(11)).Select(c => c.Id));
        Assert.Equal(1, set.Reads);
        // Gear 12 has a look of its own in place of its kind's.
        var pool = set.For(12, set.Kind(12));
        Assert.Equal(new[] { "flip", "look-12" }, pool.Select(c => c.Id));
        Assert.Equal((0.5f, "spin"), pool[0].Cues.Single());
        Assert.Equal("twirl", set.For(21, "pistol").Single().Id);
        // The motion played last is not picked again while there is another.
        Assert.Equal("look-12", InspectSet.Pick(pool, pool[0].Number, new Random(1)).Id);
        // A motion of the item kind joins every listed kind's pool; a gear of no kind gets only what names it.
        set.Add("wave", Motion("\"kinds\": [\"item\"]"));
        Assert.Equal(new[] { "twirl", "wave" }, set.For(21, "pistol").Select(c => c.Id));
        // Gear 99 has no kind, so not even the item-kind wave reaches it.
        Assert.Empty(set.For(99, null));
    }

    [Fact]
    public void ARestingPartKeySnapsToTheSymmetryOfACopyWithOtherKeysOrSymmetry()
    {
        // The fourth argument is the key's turn in degrees, and the last one marks the key as
        // resting.
        static InspectPartKey Key(float turn, bool rest = false) => new(0, Vector3.Zero, 0, turn, 1, rest);
        // After a 130 turn with no symmetry given, the rest key sits at 0, the nearest whole turn.
        // With symmetry 90 it sits at 90, and after 400 it sits at 360.
        var part = new InspectPart("bolt", -1, Vector3.UnitZ, [Key(0), Key(130), Key(0, true)]);
        Assert.Equal(0f, part.Turns[2]);
        Assert.Equal(90f, (part with { Symmetry = 90 }).Turns[2]);
        Assert.Equal(360f, (part with { Keys = [Key(0), Key(400), Key(0, true)] }).Turns[2]);
    }

    [Theory]
    [InlineData("""{"kinds": ["rifle"], "gun": [{"t": 0}, {"t": 1, "pos": [0, 0, 1], "rot": [0, 0, 0]}]}""",
        "inspect motion bad: the gun track starts and ends on a key of the game's hold (only \"t\")")]
    [InlineData("""{"kinds": ["rifle"], "gun": [{"t": 0}, {"t": 1}], "cues": [{"t": 0.5, "cue": "bang"}]}""",
        "inspect motion bad: cue bang is not in the table's sounds.cues")]
    [InlineData("""
        {"kinds": ["rifle"], "parts": {"mag": {"nodes": ["@mag"]}},
         "gun": [{"t": 0}, {"t": 1}],
         "grip": [{"t": 0}, {"t": 0.5, "in": "mag", "pos": [0, 0, 0], "rot": [0, 0, 0]}, {"t": 1}],
         "move": {"mag": [{"t": 0}, {"t": 0.5, "in": "grip", "pos": [0, 0, 0], "rot": [0, 0, 0]}, {"t": 1}]}}
        """, "inspect motion bad: at 0 s the grip hand is written on a part that is written in that hand")]
    public void MalformedMotionIsRefusedWithItsMessage(string json, string message)
    {
        var set = Set();
        // Add reads the motion at once and throws its message as a FormatException.
        Assert.Equal(message, Assert.Throws<FormatException>(() => set.Add("bad", json)).Message);
        // Read when first asked for, the same motion is reported and not played.
        var said = new List<string>();
        // Failed receives the message of a lazy motion that fails to read, instead of an
        // exception.
        set.Failed = said.Add;
        set.AddLazy("bad", json, () => json);
        // Find reads the lazy motion, reports it through Failed and returns null.
        Assert.Null(set.Find("bad"));
        Assert.Equal(new[] { message + "; that motion is not played" }, said);
    }

    [Fact]
    public void ClipSamplesGunHandsAndFingersBetweenKeys()
    {
        var clip = InspectClip.Parse("spin", """
            {"kinds": ["rifle"],
             "gun": [{"t": 0}, {"t": 1, "in": "view", "pos": [0, 0, 0.5], "rot": [0, 90, 0]}, {"t": 2}],
             "grip": [{"t": 0}, {"t": 1, "in": "gun", "pos": [0, 0.1, 0], "rot": [0, 0, 0], "fingers": {"index": [1, 1, 1]}}, {"t": 2}]}
            """);
        // GripIn is the grip point's offset in the gun's own space.
        var bind = new InspectBind { GripIn = new(0, 0, 0.1f) };
        var live = new InspectLive
        {
            GunAt = new(0.2f, -0.2f, 0.4f), GripAt = new(0.2f, -0.25f, 0.45f), OffAt = new(0.1f, -0.2f, 0.6f),
            Gun = Quaternion.Identity, Grip = Quaternion.Identity, Off = Quaternion.Identity,
        };

        // Keys place the gun's grip point: at the view key, and eased half-way to it from the hold.
        var key = new Vector3(0, 0, 0.5f);
        // The gun is placed so that its grip point, at plus GripIn turned by turn, lands on the
        // key.
        clip.GunAt(1f, bind, live.GunAt, live.Gun, out var at, out var turn);
        Near(key, at + Vector3.Transform(bind.GripIn, turn));
        Assert.Equal(90f, Degrees(turn), 2);
        clip.GunAt(0.5f, bind, live.GunAt, live.Gun, out at, out turn);
        // The live gun has no turn, so the hold's grip point is GunAt plus GripIn. Halfway in time
        // the grip point is at the midpoint and the turn is 45 of the 90 degrees.
        Near((live.GunAt + bind.GripIn + key) / 2f, at + Vector3.Transform(bind.GripIn, turn));
        Assert.Equal(45f, Degrees(turn), 2);

        // The grip hand goes from the game's hold to its key on the gun; the off hand is the game's.
        var frame = new InspectFrame();
        // The grip key is 0.1 up from the gun's grip point, taken with the gun at the hold.
        var onGun = live.GunAt + bind.GripIn + new Vector3(0, 0.1f, 0);
        clip.Pose(1f, bind, live, frame);
        Near(onGun, frame.GripAt);
        clip.Pose(0.5f, bind, live, frame);
        Near((live.GripAt + onGun) / 2f, frame.GripAt);
        Near(live.OffAt, frame.OffAt);

        // The index finger bends at the key, and half its share is written half-way there.
        var turns = new Quaternion[15];
        var shares = new float[5];
        clip.FingerPose(true, 1f, turns, shares);
        Assert.Equal(1f, shares[1]);
        Assert.All(turns[3..6], q => Assert.True(Degrees(q) > 45f));
        Assert.Equal(0f, Degrees(turns[0]), 3);
        clip.FingerPose(true, 0.5f, turns, shares);
        Assert.Equal(0.5f, shares[1], 4);
    }

    /// <summary>
    /// A rotation's angle is 2·acos|w|, clamped so rounding past 1 cannot give NaN.
    /// </summary>
    private static float Degrees(Quaternion q) => 2f * MathF.Acos(Math.Min(1f, MathF.Abs(q.W))) * 180f / MathF.PI;

    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} vs {actual}");
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ForgeCore.Parts;
using ForgeCore.Probe;
using static ForgeSkin.Format.InspectMath;

namespace ForgeSkin.Format;

/// <summary>
/// Playing an inspect clip back, and checking what a pack asked for against what it may.
/// </summary>
public sealed partial class InspectLook
{
    /// <summary>The rules a frame of the look may not break. Null if it keeps them all.</summary>
    /// <param name="at">The time of the frame that broke a rule, or NaN.</param>
    string Rules(out float at)
    {
        at = float.NaN;
        // Both ends are counted: a 2 s look at 1/60 s frames has 121.
        var frames = (int)(Seconds / Frame) + 1;
        var still = new bool[frames];
        // The off hand's place and turn in the gun's frame at rest. While the hand is not off the
        // gun, it is carried along by these.
        var offInGun = Vector3.Transform(_rig.OffAt - _rig.GunAt, Quaternion.Inverse(_rig.Gun));
        var offTurnInGun = Quaternion.Inverse(_rig.Gun) * _rig.Off;

        var moved = new (Quaternion, Vector3)[Motion.Parts.Length];
        GunPose(0, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt0, out var gun0, out _);
        Moved(0, moved);
        var gripSunk = Sunk(_rig.GripArm.Elbow(_rig.GripAt, 0), _rig.GripAt, _rig.Grip,
            gunAt0, gun0, moved, float.PositiveInfinity, true);
        // The first knock of the look, read at every other frame and at every key.
        var (lastGunAt, lastTurn, touchAt, touch) = (Vector3.Zero, Quaternion.Identity, float.NaN, (string)null);
        Vector3 slipFrom = new(); int slipPart = -1;  // where a judged part was last held, and which one
        // The times are the even frames plus every gun and part key, without repeats and in order,
        // so the first knock found is the earliest. A time within half a frame after a
        // quarter-second mark is dropped. With a frame of 1/60 s, 0.5 and 0.504 are skipped but
        // 0.51 is read.
        foreach (var tt in Enumerable.Range(0, frames).Where(f => f % 2 == 0).Select(f => f * Frame)
                .Concat(Motion.Hand.Select(k => k.Time))
                .Concat(Motion.Parts.SelectMany(p => p.Keys).Select(k => k.Time))
                .Where(t => t % 0.25f > Frame / 2).Distinct().OrderBy(t => t))
            if (Knock(tt) is { } msg) { touchAt = tt; touch = msg; break; }

        bool Shown(InspectGunKey key) => !key.Rest && !key.Through;

        // A gun key that asks the grip wrist past its limits holds the gun back.
        for (var k = 0; k < KeyHeldBack.Length; k++)
            if (KeyHeldBack[k] > KeyBack)
            {
                at = Motion.Gun[k].Time * Slow;
                return $"W: gun key {k} asks the grip wrist {KeyHeldBack[k]:0} degrees past its limits (the gun is held back)";
            }

        // The motion's first inertia fault.
        var held = Inertia(true);
        for (var f = 0; f < frames; f++)
        {
            var time = f * Frame;
            // held is sorted and keeps at most the earliest fault. It is returned at the first
            // frame whose time reaches it, so anything the loop finds before that frame wins.
            if (held.Count > 0 && held[0].time <= time) return Fail(held[0].time, held[0].msg, out at);
            var sizeable = f % 2 == 0 && Idle(time);
            GunPose(time, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out var tanHalf);
            var eye = gunAt + Vector3.Transform(_centre, gun);
            if (f > 0)
            {
                var turn = Quaternion.Normalize(Quaternion.Inverse(lastTurn) * gun);
                // 2·acos|w| is the angle turned since the last frame. Abs treats q and -q as one
                // turn, and Min stops rounding above 1 from giving NaN. With w = 0.99996 the turn
                // is about 1.02 degrees, which is 61 degrees a second at a frame of 1/60 s.
                var deg = 2 * MathF.Acos(Math.Min(1, MathF.Abs(turn.W))) * Rad / Frame;
                // lastGunAt holds the previous frame's eye point, not the gun's place. So a still
                // frame needs a turn under StillTurn and eye movement under 0.06 m a second.
                still[f] = deg < StillTurn && Vector3.Distance(eye, lastGunAt) / Frame < StillMove;
                // While held, the gun turns no faster than its kind allows.
                if (!Free && !Beating && !Twirling && _feel.Spin > 0 && deg > _feel.Spin + 1e-3f)
                    return Fail(time, $"speed: the gun turns {deg:0} degrees a second in the hand, past its kind's {_feel.Spin:0}", out at);
            }
            lastGunAt = eye;
            lastTurn = gun;
            if (f % 2 == 0)
            {
                Moved(time, moved);
                GripPose(HeldAt, HeldTurn, out var grip, out var gripTurn);
                var gripElbowNow = GripElbow();
                Vector3 off;
                if (HandOff(time))
                    OffPose(time, gunAt, gun, out off, out _);
                else
                    (off, OffSwivel) = (gunAt + Vector3.Transform(offInGun, gun), SwivelAt(time));
                var offElbow = _off.Elbow(off, OffSwivel);

                var onView = Cover(tanHalf, p => Vector3.Dot(p, Vector3.Transform(_centre - eye, Quaternion.Inverse(gun))) > 0);
                if (still[f] && sizeable && onView > ArmsShown)
                    return Fail(time, $"R7: the arms cover {onView:P0} of the middle of the view, the off hand idle while the gun is shown", out at);

                for (var i = 0; i < Motion.Parts.Length; i++)
                {
                    // Parts the hand carries less than half of are not judged.
                    if (CarriedShare(i, time) < 0.5f) continue;
                    var rig = _rig.Parts[i];
                    PartWorld(i, time, 1, out var dr, out var pt, 0, float.NaN);
                    var heldTurn = gun * dr;
                    var heldAt = gunAt + Vector3.Transform(pt, gun);
                    // Rule 7: a part held up may not come near the eye.
                    var centre = heldAt + Vector3.Transform((rig.Lo + rig.Hi) / 2, heldTurn);
                    // Measured from the origin, with a millimetre of slack under 0.3 m.
                    if (centre.Length() < HeldNear - 0.001f)
                        return Fail(time, $"R7: the {Motion.Parts[i].Node} held up comes {centre.Length():0.00} m from the eye", out at);
                    var over = Cover(tanHalf, p => Vector3.Dot(p, Vector3.Transform(
                        Vector3.Transform(heldAt + Vector3.Transform(_centre, heldTurn) - eye, Quaternion.Inverse(gun)), Quaternion.Inverse(heldTurn))) > 0);
                    if (over > HeldMost) return Fail(time, $"R7: the {Motion.Parts[i].Node} held up covers {over:P0} of the middle of the view", out at);
                }
            }
        }

        // Faults are reported by kind, not by time. A rule broken inside the frame loop returns
        // first, then the knock found before the loop, then an inertia fault, then stillness. So
        // an earlier knock can lose to a later wrist or cover fault.
        if (touch != null) { at = touchAt; return touch; }
        // Reaching here with an inertia fault means its time lay past the last frame, since the
        // loop returns it as soon as a frame's time reaches it.
        if (held.Count > 0) { (at, _) = held[0]; return held[0].msg; }

        var keys = Motion.Gun;
        for (var i = 0; i < keys.Length; i++)
            if (Shown(keys[i]) && (i <= 0 || !Shown(keys[i - 1]) || !Same(keys[i - 1], keys[i])))
            {
                var run = i; while (run + 1 < keys.Length && Shown(keys[run + 1]) && Same(keys[run], keys[run + 1])) run++;
                // A still has to cover the settling after the key, so it is measured
                // from the 0.3 s the look may draw back.
                var (from, to) = (keys[i].Time * Slow - 0.3f, keys[Math.Min(run + 1, keys.Length - 1)].Time * Slow);
                var (alone, longest) = (0f, 0f);
                for (var f = Math.Max(0, (int)(from / Frame)); f < frames && f * Frame <= to; f++)
                {
                    // Any moving frame resets the count, so only an unbroken still stretch counts.
                    // The 0.4 s less 1 ms is 24 frames at 1/60 s.
                    alone = still[f] ? alone + Frame : 0;
                    longest = Math.Max(longest, alone);
                }
                if (longest >= StillFor - 1e-3f) continue;
                // at is in clip time, while the message shows the key in motion time.
                at = keys[i].Time * Slow;
                return $"R5: the pose at {keys[i].Time:0.00} s of the motion holds still for {longest:0.00} s";
            }
        at = float.NaN;
        return null;

        string Fail(float atTime, string message, out float when) { when = atTime; return message; }
    }

    string OffTurnedOff() => $"W: the off hand is turned {OffHeldBack:0} degrees off its hold (its wrist cannot follow the gun)";

    /// <summary>The first wrist limit the hand breaks, as a message, or null if it holds.</summary>
    static string WristBreaks(in InspectArm arm, Vector3 hand, Quaternion turn, float swivel,
        string which, float held)
    {
        var (flex, bend, twist) = arm.Joint(hand, turn, swivel);
        // Each limit has 2 degrees of slack: a flex of 67 passes and 67.1 fails.
        var (flexMax, flexMin, bendMax, bendMin, twistMax) = (65f, 65f, 70f, 58f, 80f);
        if (flex > flexMax + 2) return $"W: the {which} wrist flexes {flex:0} degrees (its limit {flexMax:0})";
        if (-flex > flexMin + 2) return $"W: the {which} wrist extends {-flex:0} degrees (its limit {flexMin:0})";
        if (bend > bendMax + 2) return $"W: the {which} wrist bends {bend:0} degrees toward the thumb (its limit {bendMax:0})";
        if (-bend > bendMin + 2) return $"W: the {which} wrist bends {-bend:0} degrees toward the little finger (its limit {bendMin:0})";
        if (MathF.Abs(twist) > twistMax + 2) return $"W: the {which} forearm turns {MathF.Abs(twist):0} degrees from the game's hold (its limit {twistMax:0})";
        // The hand lies on the forearm's line, by at most WristFold or what the hold itself asks.
        var fold = arm.Fold(hand, turn, swivel);
        // A hold that itself needs more fold than WristFold raises the limit to its own.
        var foldMax = MathF.Max(WristFold, held);
        if (fold > foldMax + 2) return $"W: the {which} hand lies {fold:0} degrees off its forearm's line (at most {foldMax:0})";
        return null;
    }

    List<(float time, string msg)> Inertia(bool first) => Inertia(first, out _);

    /// <summary>
    /// The motion's inertia faults in time order, only the earliest when <paramref name="first"/>,
    /// and the peaks it measured: the gun's turn and move accelerations and jerks, the parts'
    /// acceleration, jerk and turn acceleration, and the least dwell of a turn between keys.
    /// </summary>
    public List<(float time, string msg)> Inertia(bool first,
        out (float turnAccel, float moveAccel, float turnJerk, float moveJerk,
             float partAccel, float partJerk, float partTurnAccel, float dwell) peak)
    {
        var faults = new List<(float, string)>();
        // One reading a frame across the whole clip: every frame's turn, whether the item is
        // free of the hand, and every part's place and turn, so the scans below are lookups.
        var knocks = Knocks().Select(k => k.Item1).ToList();
        peak = default;
        for (var k = 1; k < Motion.Gun.Length; k++)
            if (Motion.Gun[k].Toss > 0)
                knocks.Add(Motion.Gun[k].Time * Slow);
        Vector3 Spin(Quaternion from, Quaternion to) => Log(Quaternion.Normalize(to * Quaternion.Inverse(from))) * (Rad / Frame);
        var frames = (int)(Seconds / Frame) + 1;
        var at = new Vector3[frames];
        var turns = new Quaternion[frames];
        var held = new bool[frames];
        var count = Motion.Parts.Length;
        var parts = new Vector3[frames, count];
        var partTurn = new Quaternion[frames, count];
        for (var f = 0; f < frames; f++)
        {
            var time = f * Frame;
            GunPose(time, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
            (at[f], turns[f]) = (gunAt + Vector3.Transform(_centre, gun), gun);
            // held marks frames where the gun is free, beaten or twirled. The gun's own limits
            // below skip any four-frame span that touches one.
            held[f] = Free || Beating || Twirling;
            for (var i = 0; i < count; i++)
            {
                var rig = _rig.Parts[i];
                PartWorld(i, time, 1, out var r, out var p, 0, float.NaN);
                (parts[f, i], partTurn[f, i]) = (Vector3.Transform((rig.Lo + rig.Hi) / 2, r) + p, r);
            }
        }
        // Finite differences over the frames: the gun's and each part's acceleration and jerk.
        for (var f = 3; f < frames; f++)
        {
            // Starting at frame 3 gives the four frames a jerk needs: three velocities, two
            // changes and one change of change.
            var time = f * Frame;
            // A frame is skipped when it or the frame two back lies near a knock. The knock into a
            // key is the game's motion, not the look's.
            if (NearKnock(time) || NearKnock(time - 2 * Frame)) continue;  // the knock into a key, the game's not the look's
            // The gun's own limits, only while it is neither free, beaten nor twirled.
            if (!held[f] && !held[f - 1] && !held[f - 2] && !held[f - 3])
            {
                var turn = Spin(turns[f - 3], turns[f - 2]);
                var turn1 = Spin(turns[f - 2], turns[f - 1]);
                var turn2 = Spin(turns[f - 1], turns[f]);
                var prevAt = (at[f - 2] - at[f - 3]) / Frame;
                var lastAt = (at[f - 1] - at[f - 2]) / Frame;
                var nowAt = (at[f] - at[f - 1]) / Frame;
                // Acceleration is the change between successive velocities over one frame. Going
                // from 1.0 to 1.2 m a second in a frame of 1/60 s gives 12 m a second per second,
                // past the 10 allowed.
                var (turnAccel, moveAccel) = ((turn2 - turn1).Length() / Frame, (nowAt - lastAt).Length() / Frame);
                var (turnJerk, moveJerk) = ((turn2 - turn1 - (turn1 - turn)).Length() / (Frame * Frame),
                    (nowAt - lastAt - (lastAt - prevAt)).Length() / (Frame * Frame));
                peak.turnAccel = MathF.Max(peak.turnAccel, turnAccel); peak.moveAccel = MathF.Max(peak.moveAccel, moveAccel);
                peak.turnJerk = MathF.Max(peak.turnJerk, turnJerk); peak.moveJerk = MathF.Max(peak.moveJerk, moveJerk);
                // At most one gun fault is raised per frame, the first in this order. A reversal
                // counts only when both speeds are above 30 degrees a second, so a slow turn
                // through zero passes.
                if (Vector3.Dot(turn1, turn2) < 0 && turn1.Length() > ReverseSpeed && turn2.Length() > ReverseSpeed)
                    Fail(time, $"I: the gun turns back at {turn1.Length():0} degrees a second within one frame");
                else if (Vector3.Dot(lastAt, nowAt) < 0 && lastAt.Length() > ReverseMove && nowAt.Length() > ReverseMove)
                    Fail(time, $"I: the gun moves back at {lastAt.Length():0.00} m a second within one frame");
                else if (turnAccel > TurnAccel) Fail(time, $"I: the gun's turn changes by {turnAccel:0} degrees a second per second (at most {TurnAccel:0})");
                else if (moveAccel > MoveAccel) Fail(time, $"I: the gun's speed changes by {moveAccel:0.0} m a second per second (at most {MoveAccel:0.0})");
                else if (turnJerk > TurnJerk) Fail(time, $"I: the gun starts or stops turning at once (jerk {turnJerk:0} degrees a second cubed, at most {TurnJerk:0})");
                else if (moveJerk > MoveJerk) Fail(time, $"I: the gun starts or stops moving at once (jerk {moveJerk:0} m a second cubed, at most {MoveJerk:0})");
            }
            for (var i = 0; i < count; i++)
            {
                var (prevAt, lastAt, nowAt) = ((parts[f - 2, i] - parts[f - 3, i]) / Frame,
                    (parts[f - 1, i] - parts[f - 2, i]) / Frame, (parts[f, i] - parts[f - 1, i]) / Frame);
                var turn1 = Spin(partTurn[f - 2, i], partTurn[f - 1, i]);
                var turn2 = Spin(partTurn[f - 1, i], partTurn[f, i]);
                var (moveAccel, moveJerk, turnAccel) = ((nowAt - lastAt).Length() / Frame,
                    (nowAt - lastAt - (lastAt - prevAt)).Length() / (Frame * Frame), (turn2 - turn1).Length() / Frame);
                peak.partAccel = MathF.Max(peak.partAccel, moveAccel); peak.partJerk = MathF.Max(peak.partJerk, moveJerk);
                peak.partTurnAccel = MathF.Max(peak.partTurnAccel, turnAccel);
                if (moveAccel > PartAccel) Fail(time, $"I: the {Motion.Parts[i].Node} changes speed by {moveAccel:0.0} m a second per second (at most {PartAccel:0.0})");
                else if (moveJerk > PartJerk) Fail(time, $"I: the {Motion.Parts[i].Node} starts or stops at once (jerk {moveJerk:0} m a second cubed, at most {PartJerk:0})");
                else if (turnAccel > PartTurnAccel) Fail(time, $"I: the {Motion.Parts[i].Node}'s turn changes by {turnAccel:0} degrees a second per second (at most {PartTurnAccel:0})");
            }
        }
        // A turn of 45 degrees or more between keys draws back before it or goes past and settles after it.
        var game = Motion.Gun;
        var dwell = float.MaxValue;
        for (var k = 0; k + 1 < game.Length; k++)
            if (!game[k + 1].Through && !(game[k + 1].Toss > 0) && !Motion.IsTwirl(k + 1) && (k <= 0 || !game[k].Through))
            {
                var (from, to) = (Math.Clamp((int)MathF.Round(game[k].Time * Slow / Frame), 0, frames - 1),
                    Math.Clamp((int)MathF.Round(game[k + 1].Time * Slow / Frame), 0, frames - 1));
                Keyed(game[k].Time * Slow, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out _, out _, out var gun1, out _, out _, out _, out _);
                Keyed(game[k + 1].Time * Slow, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out _, out _, out var gun2, out _, out _, out _, out _);
                var moved = Log(Quaternion.Normalize(gun2 * Quaternion.Inverse(gun1)));
                var angle = moved.Length() * Rad;
                if (angle < LargeTurn) continue;  // a slight turn needs neither
                var axis = Vector3.Normalize(moved);
                // gone is the frame of the key after next. When the next key is the last, it is 29
                // frames past the turn's end. Either way it is clamped to the clip.
                var (turned, settled, mid, gone) = (0f, 0f, (from + to) / 2, Math.Min(frames - 1,
                    k + 2 < game.Length ? (int)(game[k + 2].Time * Slow / Frame) : to + 29));
                // Drawing back is how far Across falls below zero, from six frames before the turn
                // up to its midpoint. Going past is how far it rises above one, from the midpoint
                // on.
                for (var f = Math.Max(0, from - 6); f <= mid; f++) turned = MathF.Max(turned, -Across(f));
                for (var f = mid; f <= gone; f++) settled = MathF.Max(settled, Across(f) - 1);
                var has = MathF.Max(turned, settled);
                // dwell keeps the least of these and stays float.MaxValue when no turn reaches 45
                // degrees.
                dwell = MathF.Min(dwell, has);
                if (has < LeastLead) Fail(game[k + 1].Time * Slow,
                    $"I: the {angle:0}-degree turn into {game[k + 1].Time:0.00} s neither draws back ({turned:P1}) nor goes past and settles ({settled:P1}); at least {LeastLead:P1}");
            }
        peak.dwell = dwell;
        // Sorting by time is what lets callers take element 0 as the earliest fault.
        faults.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        // Only the earliest fault, when only the first is wanted.
        return first && faults.Count > 1 ? faults.GetRange(0, 1) : faults;
    }

    /// <summary>
    /// The grip hand's fingers against the game's grip at a moment: a closed shape of their own,
    /// open as a tossed gun lands, or off the grip while the hand holds the gun. Null if they keep to it.
    /// </summary>
    string FingersBreak(float time)
    {
        var theirHold = GripFingersBaked(time, out var read);
        // A closed shape the look made itself is a mean bend above FingersClosed with more than 30
        // % over the game's grip.
        if (theirHold > 0.3f && Mean(read) > FingersClosed)
            return $"F: the look closes the grip hand's fingers in a shape of its own (bend {Mean(read):0.00}, {theirHold:P0} over the game's grip), which no surface of the gun stops";
        var keys = Motion.Gun;
        var puttingDown = false;
        for (var i = 1; i < keys.Length; i++)
        {
            var prev = keys[i - 1].Time * Slow;
            var next = keys[i].Time * Slow;
            if (keys[i].Toss > 0)
            {
                // From the throw to the landing the hand may leave the grip.
                var freedAt = Flight(i).Item1;
                // From 0.05 s before the landing key to TossRide after it, a hold under 0.6 fails.
                if (time > next - 0.05f && time < next + TossRide && theirHold < 0.6f)
                    return $"F: the grip hand's fingers are {theirHold:P0} open as the tossed gun turns into the hand";
                // For a toss, the free window starts at the throw instead of at the key before.
                prev = freedAt;
            }
            else if (!Motion.IsTwirl(i)) continue;  // only tosses and twirls free the fingers
            // |= lets any toss or twirl window that covers the time free the fingers. The window
            // runs from 0.1 s before its start to 0.35 s after its key.
            puttingDown |= time > prev - 0.1f && time < next + 0.35f;
        }
        // The negated test lets NaN pass, the same as a hold of 0.05 or less.
        return puttingDown || !(theirHold > 0.05f) ? null
            : $"F: the look moves the grip hand's fingers {theirHold:P0} of the way off the game's grip while the hand holds the gun";
    }

    /// <summary>
    /// How far the index finger sits past the gun, less 8 mm, at a full bend that is the
    /// index's own. NaN otherwise.
    /// </summary>
    float IndexDeep(float time, Vector3 grip, Quaternion gripTurn, Vector3 gunAt, Quaternion gun,
        (Quaternion turn, Vector3 at)[] moved)
    {
        if (float.IsNaN(IndexBend)) return float.NaN;
        // The negated tests make a NaN reading return NaN. The finger must be over 0.999 of full
        // bend, at a bend within 0.001 of IndexBend.
        if (!(IndexFinger(time, out var bend) > 0.999f) || !(MathF.Abs(bend - IndexBend) < 1e-3f)) return float.NaN;
        return -IndexOff(bend, grip, gripTurn, gunAt, gun, moved, false) - 0.008f;
    }

    /// <summary>
    /// A tossed item may not leave or land through the back of the hand: the palm may face
    /// no more than 30 degrees down at the throw and at the landing.
    /// </summary>
    void ThroughBack(List<(float time, string msg)> list)
    {
        // An up vector of near-zero length falls back to world Y instead of being normalised.
        var up = _rig.Up.LengthSquared() > 1e-6f ? Vector3.Normalize(_rig.Up) : Vector3.UnitY;
        for (var k = 1; k < Motion.Gun.Length; k++)
        {
            if (Motion.Gun[k].Toss <= 0) continue;
            var thrown = Flight(k).Item1;
            foreach (var (at, word) in new[] { (thrown, "leaves"), (Motion.Gun[k].Time * Slow, "lands") })
            {
                GunPose(at, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out _, out var gun, out _);
                GripPose(HeldAt, HeldTurn, out _, out var pose);
                // The hand's local Y is compared with up. A dot of -0.5 gives asin 0.5, or 30
                // degrees down, which still passes because only more than 30 fails.
                var down = MathF.Asin(Math.Clamp(-Vector3.Dot(Vector3.Transform(Vector3.UnitY, pose), up), -1, 1)) * Rad;
                if (down > BackDown) list.Add((at, $"P: the tossed item {word} through the back of the hand (the palm faces {down:0} degrees down)"));
            }
        }
    }

    /// <summary>The fingers never twitch: no joint's speed changes by more than 150 degrees a second from one frame to the next.</summary>
    public void Twitches(List<(float time, string msg)> list)
    {
        if (_offBend.Length < 3) return;  // too few baked frames to read
        var hands = new[] { "off", "grip" };
        for (var h = 0; h < 2; h++)
            for (var j = 0; j < 16; j++)
                if (h != 0 || j != 15)
                {
                    var frames = Jerks(h, j, 0, Seconds, out var first);
                    if (frames > 0)
                        list.Add((first, $"J: the {hands[h]} hand's {(j < 15 ? InspectHand.Names[j / 3] : "index finger's lift")}{(j < 15 ? $" joint {j % 3}" : "")} jerks {frames} times (its speed changes by more than {JerkSpeed:0} degrees a second from one frame to the next)"));
                }
    }

    /// <summary>
    /// How many frames from..to make a knuckle's speed jump by more than 150 degrees a second,
    /// and when the first came, sampled a frame apart from two frames before the look to two after.
    /// </summary>
    public int Jerks(int h, int j, float from, float to, out float first)
    {
        // Sampling starts two frames before from, but no earlier than two frames before the look,
        // and the count below ends it two frames after to, but no later than two after the look.
        // With a frame of 1/60 s, reading 0 to a 1 s look gives 65 samples from -1/30 s to
        // 1 + 1/30 s. The 1e-4 stops rounding from dropping the last one.
        from = MathF.Max(-2 * Frame, from - 2 * Frame);
        var frames = (int)((MathF.Min(to + 2 * Frame, Seconds + 2 * Frame) - from + 1e-4f) / Frame) + 1;
        // Max(0) leaves both arrays empty when to lies before from, and none are counted.
        var track = new float[Math.Max(0, frames)];
        var times = new float[Math.Max(0, frames)];
        // Samples outside the look read 0, so the padding compares the knuckle's start and end
        // against rest.
        for (var f = 0; f < track.Length; f++) track[f] = Shown(h, j, times[f] = from + f * Frame);
        var count = Jerks(track, times, out var hit);
        first = hit < 0 ? float.NaN : times[hit];
        return count;
    }

    /// <summary>How many samples of a track change its speed by more than 150 degrees a second, and the first of them, or -1.</summary>
    public static int Jerks(ReadOnlySpan<float> track, ReadOnlySpan<float> times, out int first)
    {
        var count = 0;
        var was = float.NaN;
        first = -1;
        for (var i = 1; i < track.Length; i++)
        {
            // The 1e-4 floor keeps equal times from dividing by zero.
            var speed = (track[i] - track[i - 1]) / MathF.Max(times[i] - times[i - 1], 1e-4f);
            // The first speed has nothing to compare with. first is the later sample of the pair
            // whose speed jumped.
            if (!float.IsNaN(was) && MathF.Abs(speed - was) > JerkSpeed)
            {
                if (count++ == 0) first = i;
            }
            was = speed;
        }
        return count;
    }

    /// <summary>How many baked frames from..to the off hand's knuckles turn back at speed, a reading jumping.</summary>
    int Twitches(float from, float to)
    {
        var got = 0;
        // f starts at 1 and stops a frame before the end, so every frame has a neighbour on both
        // sides.
        for (var f = Math.Max(1, (int)(from / FingerRate)); f + 1 < _offBend.Length && f * FingerRate <= to; f++)
            for (var j = 0; j < 15; j++)
            {
                var was = (FingerDegrees(0, j, f) - FingerDegrees(0, j, f - 1)) / FingerRate;
                var now = (FingerDegrees(0, j, f + 1) - FingerDegrees(0, j, f)) / FingerRate;
                if (was * now < 0 && MathF.Abs(was) > TwitchSpeed && MathF.Abs(now) > TwitchSpeed) got++;  // a reading jumping
            }
        return got;
    }

    /// <summary>A knuckle's weighted turn in degrees at a moment, read between half-frame samples.</summary>
    float Shown(int h, int j, float time)
    {
        var fingers = (float t) =>
        {
            if (h == 1 && j == 15) return Between(_indexBend, t) * WristFold;
            return ShapeOf(h == 0 ? _offBend : _gripBend, t).Joint(j / 3, j % 3) * ClipRange(j);
        };
        if (time < 0 || time > Seconds) return 0;
        // f and d pick the two half-frame samples around the time and the share of the later one.
        // With a frame of 1/60 s, 0.03 s is 3.6 half frames, so it sits 40 % of the way toward
        // sample 4.
        var (f, d) = (MathF.Floor(time / (Frame / 2)), time / (Frame / 2) % 1);
        // The weight is read at the exact time and scales the blended turn, not each sample.
        var weight = h == 1 && j == 15 ? Between(_indexWeight, time) : Between(h == 0 ? _offWeight : _gripWeight, time);
        return (fingers(f * (Frame / 2)) * (1 - d) + fingers((f + 1) * (Frame / 2)) * d) * weight;
    }

    /// <summary>One hand's knuckles' shape at a moment, read back from their keys.</summary>
    ForgeVisual.FingerBend ShapeOf(ForgeVisual.FingerBend[] bends, float time)
    {
        Baked(bends, _offWeight, time, out var read);
        return read;
    }

    /// <summary>Some joint must turn more than 15 degrees across the look.</summary>
    public void StillFingers(List<(float, string)> list)
    {
        var most = 0f;
        for (var h = 0; h < 2; h++)
            for (var j = 0; j < 15; j++)
            {
                var (lo, hi) = (float.MaxValue, float.MinValue);
                // The off hand's baked frame count bounds both hands, so the grip and index arrays
                // must be at least that long.
                for (var f = 0; f < _offBend.Length; f++)
                {
                    var degrees = FingerDegrees(h, j, f);
                    lo = MathF.Min(lo, degrees);
                    hi = MathF.Max(hi, degrees);
                }
                most = MathF.Max(most, hi - lo);
            }
        // A greatest swing of exactly 15 degrees still fails.
        if (most <= FingersMove)
            list.Add((0, $"S: no finger moves in the look (the most any joint turns is {most:0} degrees, at least {FingersMove:0} wanted)"));
    }

    /// <summary>A knuckle's weighted turn in degrees at a baked frame; joint 15 of the grip hand is the index finger's lift.</summary>
    float FingerDegrees(int h, int j, int i)
    {
        if (h != 0) return j < 15 ? _gripBend[i].Joint(j / 3, j % 3) * ClipRange(j) * _gripWeight[i]
            : _indexBend[i] * WristFold * _indexWeight[i];
        return j < 15 ? _offBend[i].Joint(j / 3, j % 3) * ClipRange(j) * _offWeight[i] : 0;
    }

    /// <summary>A knuckle's range in degrees: the first finger's joints 45, 60 and 80, the others' 90, 110 and 80.</summary>
    static float ClipRange(int joint) => joint / 3 == 0 ? (joint % 3 == 0 ? 45 : joint % 3 == 1 ? 60 : 80)
        : (joint % 3 == 0 ? 90 : joint % 3 == 1 ? 110 : 80);

    /// <summary>
    /// A toss turns the item as far as its keys ask, within TossSlack degrees, and no frame's
    /// turn lies the long way from the frame before.
    /// </summary>
    public void Tosses(List<(float, string)> list)
    {
        for (var k = 1; k < Motion.Gun.Length; k++)
        {
            if (Motion.Gun[k].Toss <= 0) continue;
            var leaves = Flight(k).Item1;
            // From 0.3 s before the throw to 0.5 s after the landing.
            var (begin, total) = (leaves - 0.3f, Motion.Gun[k].Time * Slow + 0.5f);
            // This is 240 samples a second.
            const float Step = 0.25f / 60;
            var (wrong, lost) = (0f, 0);
            var prev = Quaternion.Identity;
            for (var f = 0; begin + f * Step <= total; f++)
            {
                GunPose(begin + f * Step, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out _, out var now, out _);
                if (f > 0)
                {
                    var dot = Quaternion.Dot(prev, now);
                    // Neighbours in opposite hemispheres count as lost. The angle uses Abs, so it
                    // still adds the short way.
                    if (dot < 0) lost++;  // the blend skipping the long way round
                    // wrong sums the frame-to-frame angles, which is the whole distance the item
                    // turned along its path.
                    wrong += 2 * MathF.Acos(MathF.Min(1, MathF.Abs(dot))) * Rad;
                }
                prev = now;
            }
            // Flip and Spin are in degrees, as the division by 360 in the message shows. Flip keys
            // from 0 to 720 ask for two turns.
            var asked = MathF.Abs(Motion.Gun[k].Flip - Motion.Gun[k - 1].Flip)
                      + MathF.Abs(Motion.Gun[k].Spin - Motion.Gun[k - 1].Spin);
            if (MathF.Abs(wrong - asked) > TossSlack)
                list.Add((Motion.Gun[k].Time * Slow,
                    $"T: the toss into {Motion.Gun[k].Time:0.00} s turns the item {wrong:0} degrees ({wrong / 360:0.0} turns, its keys ask {asked / 360:0.#})"));
            if (lost > 0)
                list.Add((Motion.Gun[k].Time * Slow,
                    $"T: the toss into {Motion.Gun[k].Time:0.00} s has {lost} frames whose turns lie the long way from the frame before"));
        }
    }
}

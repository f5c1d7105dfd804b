using System.Numerics;
using ForgeVisual;
using static ForgeVisual.Visual;

namespace ForgeSkin.Format;

/// <summary>
/// The inspect motion's geometry, judged after the fact: would the hands look right, would the
/// arms and the gun stay where the game can draw them under their own budgets, and would the
/// moving parts keep to their boxes, all on the motion as it was authored, at any speed.
/// </summary>
public sealed partial class InspectLook
{
    /// <summary>
    /// Every speed of the hands and the fingers above what a motion may reach, sampled at 240 Hz
    /// from just before the motion to just after it.
    /// </summary>
    public void Jumps(System.Collections.Generic.List<(float, string)> list)
    {
        const float Quarter = .004166667f;
        // Uses the absolute dot because q and -q are the same turn, so the angle stays within 0 to
        // 180 degrees; the Min(1) stops rounding from pushing Acos past its domain into NaN.
        static float Angle(Quaternion a, Quaternion id)
            => 2f * MathF.Acos(MathF.Min(1f, MathF.Abs(Quaternion.Dot(Quaternion.Normalize(a), Quaternion.Normalize(id))))) * 180f / MathF.PI;
        var twist = Quaternion.Inverse(_rig.Gun);
        // The off hand's rest place and turn, taken in the gun's frame, so a hand that is off its
        // waypoints still rides along with the gun.
        var pushBack = Vector3.Transform(_rig.OffAt - _rig.GunAt, twist);
        var pushTurn = twist * _rig.Off;
        int steps = (int)(Seconds / Quarter) + 5;
        var kinds = new[] { "off hand moves", "off hand turns", "grip hand moves", "grip hand turns" };
        // 4 hand channels, then 15 off-hand finger channels and 16 grip-hand finger channels. The
        // grip hand's extra one is the index finger's lift.
        var count = new int[4 + 15 + 16];
        var first = new float[count.Length];
        var most = new float[count.Length];
        void Count(int what, float speed, float limit, float time)
        {
            if (speed <= limit) return;
            if (count[what]++ == 0) first[what] = time;
            most[what] = MathF.Max(most[what], speed);
        }

        var fingers = new float[15 + 16];
        Vector3 prevGrip = default, prevOff = default; Quaternion prevGripTurn = default, prevOffTurn = default;
        bool prevSeen = false, prevFree = false;
        for (int f = 0; f < steps; f++)
        {
            // Starts two 240 Hz ticks before the motion and runs a few ticks past it. Outside the
            // motion the hands sit in the rig's rest pose, so a jump into or out of the motion is
            // counted too.
            float t = (f - 2) * Quarter;
            bool held = t >= 0 && t <= Seconds;
            Vector3 off, grip; Quaternion offTurn, gripTurn; float view;
            bool free = false, seen;
            if (!held)
            {
                off = _rig.OffAt; offTurn = _rig.Off; grip = _rig.GripAt; gripTurn = _rig.Grip; view = _rig.TanHalf;
            }
            else
            {
                Vector3 gunAt; Quaternion gun;
                GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out gunAt, out gun, out view);
                free = Free || Twirling;
                GripPose(HeldAt, HeldTurn, out grip, out gripTurn);
                if (HandOff(t)) OffPose(t, gunAt, gun, out off, out offTurn);
                else { off = gunAt + Vector3.Transform(pushBack, gun); offTurn = gun * pushTurn; }
            }
            seen = HandSeen(off, offTurn, view);
            if (f > 0)
            {
                if (seen || prevSeen)
                {
                    // The off hand counts only while seen at one of the two samples; a jump out of
                    // view goes unseen.
                    Count(0, Vector3.Distance(off, prevOff) / Quarter, JumpMove, t);
                    Count(1, Angle(offTurn, prevOffTurn) / Quarter, JumpTurn, t);
                }
                // A grip hand free of the gun at either sample is not judged, since the gun is
                // meant to leave it then.
                if (!free && !prevFree)
                {
                    Count(2, Vector3.Distance(grip, prevGrip) / Quarter, JumpMove, t);
                    Count(3, Angle(gripTurn, prevGripTurn) / Quarter, JumpTurn, t);
                }
            }

            for (int k = 0; k < fingers.Length; k++)
            {
                float bend = k < 15 ? Shown(0, k, t) : Shown(1, k - 15, t);
                // The first sample only seeds the previous bend.
                if (f > 0) Count(4 + k, MathF.Abs(bend - fingers[k]) / Quarter, JumpFinger, t);
                fingers[k] = bend;
            }

            (prevGrip, prevOff, prevGripTurn, prevOffTurn, prevSeen, prevFree) = (grip, off, gripTurn, offTurn, seen, free);
        }
        for (int k = 0; k < 4; k++)
            if (count[k] > 0)
                list.Add((first[k], $"K: the {kinds[k]} by a jump {count[k]} times (at most {most[k]:0.0} {(k % 2 == 0 ? "m" : "degrees")} a second, at most {(k % 2 == 0 ? JumpMove : JumpTurn):0.#} wanted)"));
        for (int k = 0; k < fingers.Length; k++)
        {
            if (count[4 + k] == 0) continue;
            var hand = k < 15 ? "off" : "grip";
            int j = k < 15 ? k : k - 15;
            // Three joints a finger. For j = 7 that is Names[2], joint 1.
            var part = j < 15 ? $"{InspectHand.Names[j / 3]} joint {j % 3}" : "index finger's lift";
            list.Add((first[4 + k], $"K: the {hand} hand's {part} snaps {count[4 + k]} times (at most {most[4 + k]:0} degrees a second, at most {JumpFinger:0} wanted)"));
        }
    }

    /// <summary>
    /// The off hand's holds on the gun are where its waypoints stop, so no point of the hand should
    /// wander while the gun is being carried: a held run between two hand waypoints whose hand
    /// position is judged on the gun has to keep still, or the hand pulls at the gun.
    /// </summary>
    public void Drifts(System.Collections.Generic.List<(float, string)> list)
    {
        var hand = Motion.Hand;
        for (int i = 0; i < hand.Length; i++)
        {
            if (!Support(in hand[i])) continue;
            // Starts only at the first key of a run of support keys; later keys of the run were
            // covered when its first key was handled.
            if (i > 0 && Support(in hand[i - 1])) continue;
            int end = i;
            while (end + 1 < hand.Length && Support(in hand[end + 1])) end++;
            // A lone support key has no held stretch to drift over.
            if (end == i) continue;
            Vector3? first = null;
            float worst = 0, worstAt = 0;
            // Steps at 60 Hz. The 1e-4 s slack keeps the run's last instant in despite the summed
            // float steps.
            for (float t = hand[i].Time * Slow; t <= hand[end].Time * Slow + 1e-4f; t += .016666668f)
            {
                Vector3 gunAt; Quaternion gun; Vector3 at; Quaternion turn; float view;
                GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out gunAt, out gun, out view);
                OffPose(t, gunAt, gun, out at, out turn);
                // The palm point in the gun's own frame, so the gun's own movement cancels and
                // only the hand sliding on it counts.
                var place = Vector3.Transform(at + Vector3.Transform(Palm, turn) - gunAt, Quaternion.Inverse(gun));
                first ??= place;
                float gap = Vector3.Distance(place, first!.Value);
                if (gap > worst) { worstAt = t; worst = gap; }
            }
            // 2 cm, the same value the message prints.
            if (worst > DriftMost)
                list.Add((worstAt, $"D: the off hand holding the gun from {hand[i].Time:0.00} s to {hand[end].Time:0.00} s moves {worst * 100f:0.0} cm on it (at most {2:0} wanted)"));
        }
    }

    /// <summary>A magazine the off hand holds has to lie in the hand's hold, between the thumb and the fingers in front of the palm, with its length across the fingers rather than along them.</summary>
    public void MagInHand(System.Collections.Generic.List<(float, string)> list)
    {
        var moved = new (Quaternion Twist, Vector3 Point)[Motion.Parts.Length];
        int outside = 0, along = 0;
        float outsideAt = 0, alongAt = 0, nearest = WristFold;
        foreach (float t in AuditTimes())
        {
            if (!HandOff(t)) continue;
            int part = ContactOf(t);
            if (part < 0 || Motion.Parts[part].Node != "@mag") continue;
            Motion.HandSpan(MotionTime(t), out int first, out int last, out _);
            // Skips the stretch heading into a regrip, while the hand moves between holds.
            if (first != last && Motion.Hand[last].Regrip) continue;
            GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
            Moved(t, moved);
            OffPose(t, gunAt, gun, out var off, out var offTurn);
            var rig = _rig.Parts[part];
            // A part with no extent gives no box to grip.
            if (rig.Lo == rig.Hi) continue;
            MagBox(rig.Lo, rig.Hi, rig.Down, out var hold, out var wayY, out var wayZ, out var size);
            var toHand = Quaternion.Inverse(offTurn);
            Vector3 Point(Vector3 x) => Vector3.Transform(gunAt + Vector3.Transform(Vector3.Transform(x, moved[part].Twist) + moved[part].Point, gun) - off, toHand);
            // Turns a direction only, with no offset, into the off hand's frame.
            Vector3 Way(Vector3 x) => Vector3.Transform(Vector3.Transform(Vector3.Transform(x, moved[part].Twist), gun), toHand);

            var at = Point(hold) - PalmSurface;
            if (at.Y > 0 || at.Y < -HoldDepth || at.X > -Palm.X + TossKnee || at.X < Fingertip.X - Palm.X - .02f || MathF.Abs(at.Z) > HoldBreadth)
            {
                if (outside++ == 0) outsideAt = t;
            }

            var sizes = new[] { size.X, size.Y, size.Z };
            var longest = sizes.OrderByDescending(v => v).ToArray();
            // With no axis clearly longest (at least HoldLong times the next), the magazine has no
            // length to lie across the fingers, so only the place is checked.
            if (longest[0] < longest[1] * HoldLong) continue;
            // The angle between the long axis and the hand's X axis. The absolute value makes both
            // ends of the magazine the same, and the clamp keeps Acos defined.
            float angle = MathF.Acos(Math.Clamp(MathF.Abs(Way(sizes[0] == longest[0] ? Vector3.UnitX : sizes[1] == longest[0] ? wayY : wayZ).X), 0f, 1f)) * 180f / MathF.PI;
            if (angle < HoldAcross)
            {
                if (along++ == 0) alongAt = t;
                nearest = MathF.Min(nearest, angle);
            }
        }
        if (outside > 0)
            list.Add((outsideAt, $"G: the magazine lies outside the hand's hold, not between the thumb and the fingers in front of the palm ({outside} samples)"));
        if (along > 0)
            list.Add((alongAt, $"G: the magazine's length runs along the fingers ({nearest:0} degrees off them at the nearest, at least {HoldAcross:0} wanted; {along} samples)"));
    }

    /// <summary>The off hand working a part must keep away from the eye and must not cover much of the middle of the view.</summary>
    public void HandInView(System.Collections.Generic.List<(float, string)> list)
    {
        int near = 0, covers = 0;
        float nearAt = 0, closest = float.MaxValue, coverAt = 0, most = 0;
        // Every other 60 Hz tick, that is 30 Hz, matching the audit times.
        for (int f = 0; f * .016666668f * 2f <= Seconds; f++)
        {
            float t = f * .016666668f * 2f;
            if (!HandOff(t) || ContactOf(t) < 0) continue;
            GunPose(t, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out float view);
            OffPose(t, gunAt, gun, out var at, out var turn);
            if (!HandSeen(at, turn, view)) continue;
            float scale = Motion.ScaleAt(MotionTime(t));
            var palm = at + Vector3.Transform(Palm, turn);
            // The wrist and the fingertip are scaled about the palm by the motion's hand scale.
            var wrist = palm + (at - palm) * scale;
            var tip = palm + Vector3.Transform(Fingertip - Palm, turn) * scale;
            // Distance from the origin of the view space, which the message calls the eye.
            float eye = MathF.Min(palm.Length(), tip.Length());
            if (eye < HandNear)
            {
                if (near++ == 0) nearAt = t;
                closest = MathF.Min(closest, eye);
            }
            var elbow = _off.Elbow(at, OffSwivel);
            // Fingers, palm and forearm are each a capsule. The palm is a ball, a capsule with
            // both ends at one point.
            float cover = Cover(view, r => HitsCapsule(r, wrist, tip, .045f * scale) || HitsCapsule(r, palm, palm, .055f * scale) || HitsCapsule(r, elbow, wrist, ForearmRadius));
            if (cover > HandCovers)
            {
                if (covers++ == 0) coverAt = t;
                most = MathF.Max(most, cover);
            }
        }
        if (near > 0)
            list.Add((nearAt, $"V: the off hand working a part comes {closest:0.00} m from the eye (at least {HandNear:0.00} wanted; {near} samples)"));
        if (covers > 0)
            list.Add((coverAt, $"V: the off hand working a part covers {most:P0} of the middle of the view (at most {HandCovers:P0} wanted; {covers} samples)"));
    }

    /// <summary>The audit's samples: every other 60 Hz tick, and the hand's and the parts' keys (after the stretch), within the motion. Kept shared with the mag hold, so it is audited at the same instants as the rest.</summary>
    private System.Collections.Generic.IEnumerable<float> AuditTimes()
    {
        // Every other 60 Hz tick plus every key, stretched by Slow. Distinct drops a key only when
        // it lands exactly on a tick value.
        var keys = Enumerable.Range(0, (int)(Seconds / .016666668f) + 1).Where(f => f % 2 == 0).Select(f => f * .016666668f)
            .Concat(Motion.Hand.Select(k => k.Time * Slow))
            .Concat(Motion.Parts.SelectMany(p => p.Keys).Select(k => k.Time * Slow));
        // Keys past the motion's end are dropped.
        return keys.Where(t => t <= Seconds).Distinct().OrderBy(t => t);
    }

    /// <summary>Every warning on the motion, sorted by time.</summary>
    public System.Collections.Generic.List<(float, string)> Audit()
    {
        var list = Inertia(false);
        ThroughBack(list);

        // The grip arm's sink in the rig's own hold is the baseline.
        GunPose(0, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt0, out var gun0, out _);
        var moved0 = new (Quaternion, Vector3)[Motion.Parts.Length];
        Moved(0, moved0);
        // The depth the rig's own hold at time 0 already has, with an unlimited view. Each
        // sample's sink counts only beyond this.
        float baseline = Sunk(_rig.GripArm.Elbow(_rig.GripAt, 0), _rig.GripAt, _rig.Grip, gunAt0, gun0, moved0, float.PositiveInfinity, true);

        for (int k = 0; k < KeyHeldBack.Length; k++)
            if (KeyHeldBack[k] > KeyBack)
                list.Add((Motion.Gun[k].Time * Slow, $"W: gun key {k} asks the grip wrist {KeyHeldBack[k]:0} degrees past its limits (the gun is held back)"));

        var moved = new (Quaternion Twist, Vector3 Point)[Motion.Parts.Length];
        // Starts at 4 mm, so only a finger deeper than that is ever kept, and only the deepest
        // instant is reported.
        float deepest = 0.004f, atTime = 0;
        foreach (float t in AuditTimes())
        {
            GunPose(t, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out float view);
            GripPose(HeldAt, HeldTurn, out var gripKey, out var gripTurn);
            string? why;
            if (HandSeen(gripKey, gripTurn, view))
            {
                why = WristBreaks(in _arm, gripKey, gripTurn, HeldSwivel, "grip", _arm.Fold(_rig.GripAt, _rig.Grip, 0));
                if (why != null) list.Add((t, why));
            }
            var free = Free;
            Moved(t, moved);
            // Subtracts the baseline so a grip the game itself draws sunk into the gun raises no
            // warning. Only the extra depth above 1.5 cm is reported.
            float sink = Sunk(GripElbow(), gripKey, gripTurn, gunAt, gun, moved, view, true) - baseline;
            if (sink > SinkSlack)
                list.Add((t, free
                    ? $"P: the gun, free of the hand, passes {sink * 100f:0.0} cm into the grip hand or forearm"
                    : $"R6: the grip arm sinks {sink * 100f:0.0} cm deeper into the gun than in the game's hold"));
            var fingers = FingersBreak(t);
            if (fingers != null) list.Add((t, fingers));
            if (!free)
            {
                float deep = IndexDeep(t, gripKey, gripTurn, gunAt, gun, moved);
                if (deep > deepest) { deepest = deep; atTime = t; }
            }

            if (!HandOff(t)) continue;
            OffPose(t, gunAt, gun, out var offKey, out var offTurn);
            if (HandSeen(offKey, offTurn, view))
            {
                var break2 = WristBreaks(in _off, offKey, offTurn, OffSwivel, "off", _off.Fold(_rig.OffAt, _rig.Off, 0));
                if (break2 != null) list.Add((t, break2));
            }

            if (HandSeen(offKey, offTurn, view) && OffHeldBack > OffBack) list.Add((t, OffTurnedOff()));

            float offSink = OffDeeper(offKey, offTurn, gunAt, gun, moved, view);
            if (offSink > SinkSlack)
                list.Add((t, $"R6: the off arm sinks {offSink * 100f:0.0} cm deeper into the gun than in the game's hold"));
            float apart = ContactGap(t, offKey, offTurn, gunAt, gun); if (apart > .02f) list.Add((t, $"R1: the off hand is {apart * 100f:0.0} cm from what it touches"));
            var (fingerSunk, depth) = OffFingerSunk(t, offKey, offTurn, gunAt, gun, moved);
            if (depth > .004f)
                list.Add((t, $"F: the off hand's {InspectHand.Names[fingerSunk]} lies {depth * 100f:0.0} cm inside the gun"));
        }
        Twitches(list);
        StillFingers(list);
        Tosses(list);
        Jumps(list);
        Drifts(list);
        MagInHand(list);
        HandInView(list);
        if (deepest > .004f) list.Add((atTime, $"F: the grip hand's index finger lies {deepest * 100f:0.0} cm inside the gun along its side"));
        if (!float.IsNaN(IndexBend) && _indexOff > .02f)
            list.Add((IndexTime, $"F: the grip hand's index finger lies {_indexOff * 100f:0.0} cm off the side of the gun"));
        // Sorts by time only. List.Sort is not stable, so warnings at the same instant may come
        // out in any order.
        list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        return list;
    }

    /// <summary>The grip arm's joint angles at this instant, for the editor's charts, and whether the hand is seen.</summary>
    public ((float, float, float) Angles, bool Seen) GripJoint(float time)
    {
        GunPose(time, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out _, out _, out float view);
        GripPose(HeldAt, HeldTurn, out var wrist, out var turn);
        return (_arm.Joint(wrist, turn, HeldSwivel), HandSeen(wrist, turn, view));
    }

    /// <summary>The hand is seen when its wrist or its palm is.</summary>
    private bool HandSeen(Vector3 wrist, Quaternion turn, float view)
        => Seen(wrist, view) || Seen(wrist + Vector3.Transform(Palm, turn), view);

    /// <summary>The off arm's joint angles at this instant, while the hand is on the gun, and whether the hand is seen.</summary>
    public ((float, float, float) Angles, bool Seen)? OffJoint(float time)
    {
        if (!HandOff(time)) return null;
        GunPose(time, 1, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gun, out var gunTurn, out var view);
        OffPose(time, gun, gunTurn, out var wrist, out var turn);
        return (_off.Joint(wrist, turn, OffSwivel), HandSeen(wrist, turn, view));
    }

    /// <summary>Two keys of one hold: neither rests, the second adds no toss, and both spin, flip and sit alike.</summary>
    private static bool Holds(in InspectGunKey a, in InspectGunKey b)
        => !a.Rest && !b.Rest && b.Toss == 0 && a.Spin == b.Spin && a.Flip == b.Flip && Same(in a, in b);

    /// <returns>Whether two keys sit alike: their turns within 10 degrees together, their aim within .1 and their rise within 2 cm.</returns>
    private static bool Same(in InspectGunKey a, in InspectGunKey b)
        => MathF.Abs(a.Turn - b.Turn) + MathF.Abs(a.Tilt - b.Tilt) + MathF.Abs(a.Roll - b.Roll) <= PoseTurn &&
            MathF.Abs(Aim(in a).X - Aim(in b).X) <= PoseAt && MathF.Abs(Aim(in a).Y - Aim(in b).Y) <= PoseAt && MathF.Abs(a.Rise - b.Rise) <= PoseRise;

    /// <returns>Whether the off hand is at rest at this instant: the keys around it are alike but for their time, cue and fingers, and the hand has barely moved over the last tick.</returns>
    public bool Idle(float time)
    {
        Vector3 at(float when)
        {
            GunPose(when, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var gunAt, out var gun, out _);
            OffPose(when, gunAt, gun, out var offAt, out _);
            return offAt;
        }
        Motion.HandSpan(MotionTime(time), out int first, out int last, out _);
        // A hold with both ends marked pc is never idle.
        if (pc(in Motion.Hand[first]) && pc(in Motion.Hand[last])) return false;
        if (first != last)
        {
            var from = Motion.Hand[first];
            from.Time = 0; from.Cue = null; from.Fingers = null;
            var to = Motion.Hand[last];
            to.Time = 0; to.Cue = null; to.Fingers = null;
            if (from != to) return false;
        }
        // Before one tick has passed there is no earlier pose to compare, so the hand counts as
        // idle.
        if (time < .016666668f) return true;
        return Vector3.Distance(at(time), at(time - .016666668f)) * TossSlack < .06f;
    }

    /// <summary>Each moving part's turn and place at this instant.</summary>
    private void Moved(float time, (Quaternion Twist, Vector3 Point)[] moved)
    {
        for (int i = 0; i < moved.Length; i++)
        {
            PartWorld(i, time, 1f, out var twist, out var at, 0, float.NaN);
            moved[i] = (twist, at);
        }
    }

    /// <summary>The least distance between a point and the gun's mesh boxes, or the whole gun's box when the rig carries none; a moving part's boxes are taken in that part's own pose.</summary>
    private float Gap(Vector3 point, Vector3 gunAt, Quaternion gun, (Quaternion Twist, Vector3 Point)[] moved, bool fixedOnly = false, int part = -1, int except = -2)
    {
        var local = Vector3.Transform(point - gunAt, Quaternion.Inverse(gun));
        float best = float.MaxValue;
        var meshes = _rig.Meshes;
        // With no mesh boxes, the whole gun's box stands in for the gun.
        if (meshes == null || meshes.Length == 0) return BoxGap(local, _rig.Centre - _rig.Extents, _rig.Centre + _rig.Extents);

        // Each box's own frame, round face and bounding ball, worked out once.
        _own ??= meshes.Select(Own).ToArray();
        _round ??= meshes.Select(Round).ToArray();
        _ball ??= meshes.Select((box, i) => _own[i] is { } wear ? (wear.Point, wear.Plus.Length()) : ((box.Lo + box.Hi) / 2, (box.Hi - box.Lo).Length() / 2)).ToArray();
        for (int i = 0; i < meshes.Length; i++)
        {
            var box = meshes[i];
            if (fixedOnly && box.Part >= 0) continue;
            if (part >= 0 && box.Part != part) continue;
            // The default of -2 matches no box, since fixed boxes have part -1.
            if (box.Part == except) continue;
            var mine = box.Part >= 0 && box.Part < moved.Length ? Vector3.Transform(local - moved[box.Part].Point, Quaternion.Inverse(moved[box.Part].Twist)) : local;
            // The bounding ball gives a lower bound on the gap, so a box whose ball is already
            // farther than the best gap cannot be nearer and is skipped.
            if (Vector3.Distance(mine, _ball![i].Item1) - _ball[i].Item2 >= best) continue;
            // A box that carries its own frame is tested in that frame, as a centred box of half
            // size Plus.
            float gap = _own![i] is { } wear ? BoxGap(Vector3.Transform(mine - wear.Point, wear.Twist), -wear.Plus, wear.Plus) : BoxGap(mine, box.Lo, box.Hi);
            // A round part is taken as the box cut by a cylinder: the larger of the box gap and
            // the radial gap from the axis wins.
            if (_round![i] is { } round) { var from = mine - round.Point; gap = MathF.Max(gap, (from - round.Axis * Vector3.Dot(from, round.Axis)).Length() - round.Radius); }
            best = MathF.Min(best, gap);
        }
        return best;
    }

    /// <summary>The round face of a box's part (or of the part it follows) where that part turns about an axis: its pivot, axis and radius; or nothing.</summary>
    private (Vector3 Point, Vector3 Axis, float Radius)? Round(InspectBox box)
    {
        if (box.Part < 0 || box.Part >= Motion.Parts.Length || _rig.Parts == null) return null;
        // A part without its own turn symmetry (360 or more) borrows the round face of the part it
        // follows.
        int side = Motion.Parts[box.Part].Symmetry < 360 ? box.Part : Motion.Parts[box.Part].Follow;
        if (side < 0 || Motion.Parts[side].Symmetry >= 360 || Motion.Parts[side].Axis.LengthSquared() <= 1e-6f) return null;
        var axis = Vector3.Normalize(Motion.Parts[side].Axis);
        var down = _rig.Parts[side].Pivot - _rig.Parts[side].Lo;
        var up = _rig.Parts[side].Hi - _rig.Parts[side].Pivot;
        float radius = float.MaxValue;
        // Only the box sides across the axis bound the radius. With the axis along Z and the pivot
        // 1 cm from the nearer X side and 3 cm from the nearer Y side, the radius is 1 cm.
        if (MathF.Abs(axis.X) < .5f) radius = MathF.Min(radius, MathF.Min(down.X, up.X));
        if (MathF.Abs(axis.Y) < .5f) radius = MathF.Min(radius, MathF.Min(down.Y, up.Y));
        if (MathF.Abs(axis.Z) < .5f) radius = MathF.Min(radius, MathF.Min(down.Z, up.Z));
        // Comes out null when no side lies across the axis or the pivot sits on or outside the
        // box.
        return radius > 0 && radius < float.MaxValue ? (_rig.Parts[side].Pivot, axis, radius) : null;
    }
}

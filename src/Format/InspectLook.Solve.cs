using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ForgeVisual;

namespace ForgeSkin.Format;

public sealed partial class InspectLook
{
    private static void Solve(in InspectGunKey key, bool fromHold, bool turning, in InspectRig rig,
        Vector3 gripAt, Quaternion grip, List<Vector3> touches, float move,
        out Vector3 at, out Quaternion turn, out float view, out float swivel, out float back)
    {
        // which way the weapon is pointed: Y turns it, X tilts it, Z rolls it.
        turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, key.Turn * (MathF.PI / 180f))
            * Quaternion.CreateFromAxisAngle(Vector3.UnitX, -key.Tilt * (MathF.PI / 180f))
            * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -key.Roll * (MathF.PI / 180f));

        if (fromHold)
        {
            turn = Quaternion.Normalize(turn * (key.Palm ? PalmUp(rig) : rig.Gun));
        }

        var apply = turn;
        var moved = turn * grip;
        var gunAt = Vector3.Transform(gripAt, turn);

        InspectArm arm = rig.GripArm;
        float bestCost = float.MaxValue;
        Vector3 bestAt = rig.GripAt;
        swivel = 0f;

        // Two attempts, the first over the whole cube the hand could move through and the swivel range,
        // the second finer, near the best of the first.
        for (int pass = 0; pass < 2; pass++)
        {
            float coarse = pass == 0 ? 0.05f : 0.0125f;
            // The cube's half-size is the allowed move rounded up to the 0.05 grid and capped at
            // 0.30. For move 0.12 that gives 0.15.
            float half = pass == 0 ? MathF.Min(0.30f, MathF.Ceiling(move / 0.05f) * 0.05f) : 0.05f;
            float step = pass == 0 ? 10f : JumpMove;
            // Pass 1 keeps the swivel within 5° of pass 0's winner, still inside −20..WristFold.
            // If pass 0 found nothing, this centres on 0 and on rig.GripAt.
            float lowest = pass == 0 ? -20f : MathF.Max(-20f, swivel - 5f);
            float highest = pass == 0 ? WristFold : MathF.Min(WristFold, swivel + 5f);
            Vector3 near = pass == 0 ? rig.GripAt : bestAt;

            // Points per axis, counting both ends. With move 0.12, pass 0 has half = 0.15 and n =
            // 7 (−0.15 to +0.15 in 0.05 steps). Pass 1 has half 0.05 at 0.0125, so n = 9.
            int n = (int)MathF.Round(2f * half / coarse) + 1;
            int o = (int)MathF.Round((highest - lowest) / step) + 1;
            // One flat index over the cube and the swivels. The swivel changes fastest (at_ % o),
            // then hand X, then Y, then Z.
            for (int at_ = 0; at_ < n * n * n * o; at_++)
            {
                int cell = at_ / o;
                Vector3 hand = new(cell % n, cell / n % n, cell / (n * n));
                Vector3 wrist = near + (hand * coarse) - new Vector3(half);
                if (Vector3.Distance(wrist, arm.Shoulder) > arm.Reach) continue;
                if (Vector3.Distance(wrist, rig.GripAt) > move) continue;
                if (!HandKept(rig, wrist, 0f)) continue;

                float tried = lowest + ((at_ % o) * step);
                float error = Cost(key, rig, arm, wrist, tried, wrist - gunAt, apply, moved, gripAt, touches);
                // The framing term is dear, so it is only worked out for wrists whose base cost
                // already beats the best. The sum is compared again because the term can lift it
                // back above.
                if (error < bestCost)
                {
                    error += 10f * Frames(key with { Rise = 0f }, turning && key.Rise == 0f,
                        rig, apply, wrist - gunAt, gripAt, grip, 0.1f, out _);
                    if (error < bestCost) { bestCost = error; bestAt = wrist; swivel = tried; }
                }
            }
        }

        var best = arm.Comfort(bestAt, moved, swivel);
        // Angle between the chosen hand turn and the wanted one, in degrees. Abs treats q and −q
        // as the same turn. Min keeps rounding above 1 from giving NaN in Acos.
        back = 2f * MathF.Acos(MathF.Min(1f, MathF.Abs(Quaternion.Dot(best, moved)))) * 180f / MathF.PI;

        // Picks the weapon turn so that turn * grip equals the chosen hand turn. The next line
        // then puts the grip point exactly on the chosen wrist.
        turn = Quaternion.Normalize(best * Quaternion.Inverse(grip));
        at = bestAt - Vector3.Transform(gripAt, turn);

        Frames(key, turning, rig, turn, at, gripAt, grip, 0f, out view);
    }

    /// <summary>The frame needed: the whole head opening on the gun or one rung more than fills it,
    /// on whichever axis is tighter, up to what a lens gives.</summary>
    private static float ViewFor(in InspectGunKey key, in InspectRig rig, Quaternion turn, Vector3 at,
        Vector3 gripAt)
        => MathF.Min(MathF.Max(rig.TanHalf, Needed(key, rig, turn, at, gripAt)), MathF.Tan(37.5f * (MathF.PI / 180f)));

    /// <summary>
    /// Sums how far each measure falls short of its band. The margin tightens every band: at 0.1,
    /// Inside must reach 0.715 and Cover stay under 0.675.
    /// </summary>
    private static float Short(in InspectShot shot, float margin)
        => MathF.Max(0f, 0.65f * (1f + margin) - shot.Inside)
         + MathF.Max(0f, shot.Cover - 0.75f * (1f - margin))
         + MathF.Max(0f, 0.15f * (1f + margin) - shot.Depth)
         + MathF.Min(10f, MathF.Max(0f, shot.Centre - 1f))
         + MathF.Min(10f, MathF.Max(0f, shot.Shown - 1f));

    /// <summary>One wrist: how far the arm has to turn from its comfortable hold, how much frame the
    /// weapon asks for, how far off the aim it lands, and how far the touches lie past the other
    /// arm's reach.</summary>
    private static float Cost(in InspectGunKey key, in InspectRig rig, in InspectArm arm, Vector3 hand, float swivel,
        Vector3 at, Quaternion want, Quaternion hold, Vector3 gripAt, List<Vector3> touches)
    {
        float strain = 2f * MathF.Acos(Math.Min(1f, MathF.Abs(Quaternion.Dot(arm.Comfort(hand, hold, swivel), hold))))
            * 180f / MathF.PI;
        // Wrists that need more than 2° of strain get 100 plus the strain. This ranks them behind
        // almost any reachable hold.
        if (strain > 2f) return 100f + strain;

        Vector3 centre = at + Vector3.Transform(rig.Centre, want);
        // A centre at or behind the near plane would make the screen divide below blow up or flip.
        if (centre.Z <= rig.Near) return 99f;

        // Screen offset where ±1 is the frame edge. X is divided by the half-width at that depth
        // and Y by the half-height.
        Vector2 miss = new Vector2(centre.X / (centre.Z * rig.TanHalf * rig.Aspect), centre.Y / (centre.Z * rig.TanHalf))
            - Aim(key);
        float needed = Needed(key, rig, want, at, gripAt);
        float cost = needed + 3f * MathF.Max(0f, needed - rig.TanHalf)
            + FingerBack * Vector3.Distance(hand, rig.GripAt)
            + 0.002f * MathF.Abs(swivel)
            + (float.IsNaN(key.At.X) ? 0.05f : 1f) * miss.Length();

        // The reach is at least where the support hand already sits. A pose that starts out of
        // reach is then only charged for going further.
        float reach = MathF.Max(rig.OffArm.Reach, Vector3.Distance(rig.OffAt, rig.OffArm.Shoulder));
        foreach (Vector3 touch in touches)
            cost += OutOfReach * MathF.Max(0f,
                Vector3.Distance(at + Vector3.Transform(touch, want), rig.OffArm.Shoulder) - reach);
        return cost;
    }

    /// <summary>Where the key wants the weapon in the frame; the centre when it says nothing.</summary>
    internal static Vector2 Aim(in InspectGunKey key)
        => float.IsNaN(key.At.X) ? Vector2.Zero : key.At;

    /// <summary>Corner <paramref name="i"/> of the part of the weapon's box that is shown, cut off at
    /// the grip on the near side.</summary>
    private static Vector3 Corner(in InspectRig rig, int i, Vector3 gripAt)
    {
        Vector3 low = rig.Centre - rig.Extents;
        Vector3 high = rig.Centre + rig.Extents;
        // The grip is clamped into the box, so the shown part never extends past the box. Its low
        // Y and Z faces start at the grip.
        float z = Math.Clamp(gripAt.Z, low.Z, high.Z);
        float y = Math.Clamp(gripAt.Y, low.Y, high.Y);
        // Bit 0 of i picks the X side, bit 1 the Y side and bit 2 the Z side, so 0..7 covers all
        // eight corners.
        return new Vector3((i & 1) == 0 ? low.X : high.X, (i & 2) == 0 ? y : high.Y, (i & 4) == 0 ? z : high.Z);
    }

    /// <summary>The half-frame tangent needed to keep every corner in view at the key's fill.</summary>
    private static float Needed(in InspectGunKey key, in InspectRig rig, Quaternion turn, Vector3 at, Vector3 gripAt)
    {
        float most = 0f;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = at + Vector3.Transform(Corner(rig, i, gripAt), turn);
            // A corner at the near plane returns 50, a tangent no lens reaches, so the pose loses.
            if (corner.Z < rig.Near + 0.02f) return 50f;
            most = MathF.Max(most,
                MathF.Max(MathF.Abs(corner.X) / rig.Aspect, MathF.Abs(corner.Y)) / (corner.Z * key.Fill));
        }
        return most;
    }

    private static readonly Vector3 AwayFromShoulder = new(0.02f, -0.42f, 0.22f);
    private static readonly float[] SnugRates = [2.5f, 4f, 6f, 9f, 14f, 20f, 26f, 32f, 40f, float.PositiveInfinity];
    /// <summary>
    /// 72 offsets sorted by length, so walking the array meets the smallest bows first.
    /// </summary>
    private static readonly Vector3[] Bows = new float[] { 0f, -0.1f, 0.1f }.SelectMany(x =>
            new float[] { 0f, -0.05f, -0.1f, -0.15f }.SelectMany(y =>
                new float[] { 0f, 0.05f, 0.1f, 0.15f, 0.2f, 0.25f }.Select(z => new Vector3(x, y, z))))
        .OrderBy(v => v.Length()).ToArray();
    private static readonly FingerBend Opened = new(0.15f, 0.35f, 0.2f, 0.25f, 0.3f, 0f, 0f);

    private static readonly InspectGunKey Whole = new InspectGunKey { Fill = 1f };
    private static readonly Vector3 IndexKnuckle = new(-0.09f, 0f, 0.03f);
    private static readonly Vector3 KnuckleToTrigger = new(0f, -0.01f, 0.065f);
    private static readonly Vector3 MagThumbPad = LastBone(0, 1f);
    private static readonly float MagHandMiddle = (Knuckle(1).Z + Knuckle(4).Z) / 2;
    private static readonly Vector3 Palm = new(-0.06f, 0f, 0f);
    private static readonly Vector3 Fingertip = new(-0.12f, 0f, 0f);
    private static readonly Vector3 Pads = (LastBone(1, 0.1f) + LastBone(2, 0.1f)) / 2;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Vector3, int), Lazy<MagClasp[]>> Clasps = new();
    private static readonly float[] SupportWays = [0.5f, 0.3f, 0.7f, 0f];
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<InspectBox[],
        System.Collections.Concurrent.ConcurrentDictionary<(InspectMotion, int), Lazy<(MagClasp, int)[]>>> ClaspPlaces = new();
    private static readonly Vector3[] ThumbLines = SearchLines(true);
    private static readonly Vector3[] FingerLines = SearchLines(false);
    private static readonly Vector3 PalmSurface = Palm + new Vector3(0f, -0.015f, 0f);

    private readonly record struct MagClasp(float Along, float Palmward, float Lean, FingerBend Shape,
        Vector3 Pad, int Fingers, float Score, bool Hook = false);

    private readonly partial record struct Wind(float From, float Peak, Vector3 Back)
    {
        /// <summary>How much of the wind is applied at <paramref name="time"/>: easing in up to the peak,
        /// easing out over the 0.14 s after it.</summary>
        public float Share(float time)
        {
            // Zero outside the window, which also covers a From at or past Peak.
            if (time <= From || time >= Peak + WindAfter) return 0f;
            return time < Peak
                ? Smooth((time - From) / (Peak - From))
                : 1f - Smooth((time - Peak) / WindAfter);
        }
    }

    /// <summary>
    /// When either key rests, the other key only differs if its spin or flip is not a whole number
    /// of turns.
    /// </summary>
    internal static bool TurnsDiffer(in InspectGunKey a, in InspectGunKey b)
        => !a.Rest && !b.Rest ? a.Spin != b.Spin || a.Flip != b.Flip
            : MathF.Abs(MathF.IEEERemainder(a.Rest ? b.Spin : a.Spin, 360f)) > 0.001f
              || MathF.Abs(MathF.IEEERemainder(a.Rest ? b.Flip : a.Flip, 360f)) > 0.001f;

    /// <summary>
    /// A rest snaps to the nearest whole turn of the other angle, so 725 becomes 720 and no spin is
    /// undone.
    /// </summary>
    internal static float RestAngle(bool rest, float value, float other)
        => rest ? MathF.Round(other / 360f) * 360f : value;

    private float OffSwivelCost(float swivel, ref HandPlace a)
    {
        float sunk = MathF.Max(0f, Sunk
            (_off.Elbow(a.at, swivel), a.at, a.turn, a.gunAt, a.gun, _handMoved, _poseView, false)
            - _offForearmSunk - 0.015f + LiftPast);
        return _off.Past(a.at, a.turn, swivel) + SunkCost * sunk + SwivelCost * MathF.Abs(swivel);
    }

    private void ApplyGap((Vector3, Quaternion) gap, float share, ref Vector3 at, ref Quaternion turn, ref GunPlace a)
    {
        // A zero quaternion marks no rotation gap. Slerping from it would give nonsense.
        if (gap.Item2 == default) return;
        at = _off.Within(at + Vector3.Transform(gap.Item1, a.gun) * share);
        // The gap rotation is given in the weapon's frame, so it is conjugated by the weapon turn
        // before it is applied.
        turn = Quaternion.Normalize(a.gun * Quaternion.Slerp(Quaternion.Identity, gap.Item2, share)
            * Quaternion.Inverse(a.gun) * turn);
    }

    private float DeepestFinger(Vector3 wrist, Quaternion hand, ref GunPlace a, ref FingerMove b)
    {
        FingerBend hinted = b.moving ? InspectMotion.Opened
            : Stopped(b.shape, wrist, hand, a.gunAt, a.gun, _handMoved, 0.002f, null);
        float deepest = float.MinValue;
        for (int f = 0; f < 5; f++)
            deepest = MathF.Max(deepest, FingerIn(f, hinted, wrist, hand, a.gunAt, a.gun, _handMoved) - 0.008f);
        return deepest;
    }

    private (Vector3, Quaternion) OffGap(float ride, float placed)
    {
        // Where the weapon and the support hand sit at the time the passage runs from.
        GunPose(ride, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var from, out var fromTurn, out _);
        OffPose(ride, from, fromTurn, out var fromAt, out var fromOff);
        // The same weapon where it has been placed, with the support hand from the unlifted pose.
        GunPose(placed, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var to, out var toTurn, out _);
        // The flag must only be on for this one call. Both OffPose calls read it.
        _unlifted = true;
        OffPose(placed, to, toTurn, out var toAt, out var toOff);
        _unlifted = false;
        var back = Quaternion.Inverse(toTurn);
        var closed = Quaternion.Normalize(back * fromOff * Quaternion.Inverse(toOff) * toTurn);
        // W is kept non-negative, so slerping this gap from identity takes the short way round.
        return (Vector3.Transform(fromAt - toAt, back), closed.W < 0 ? -closed : closed);
    }

    /// <summary>Where a magazine's end lies in the hand's own frame, measured from where the hand went.</summary>
    private static Vector3 InHandFrame(Vector3 h, ref Zone a, ref fn b)
        => new(Vector3.Dot(h - b.c, a.width), h.Z - b.c.Z, Vector3.Dot(h - b.c, a.depth));

    /// <summary>The target and orientation of the joint ball for a given weapon time, and what turning
    /// the look into the key went round to get there.</summary>
    private Vector3 JointTarget(float time, Vector3 lastTurn, out Vector3 turned, out Quaternion keyed,
        out Vector3 keyedAt, ref WindScope a)
    {
        Keyed(Math.Clamp(time, 0f, Seconds), 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf,
            out _, out keyedAt, out keyed, out _, out _, out _, out _);
        var back = keyed;
        foreach (var wind in a.winds)
        {
            float share = wind.Share(time);
            // Winds are applied over the keyed turn in list order. Order matters because the
            // rotations do not commute.
            if (share > 0f) back = Quaternion.Normalize(Exp(wind.Back * share) * back);
        }
        turned = Unwind(Log(back * a.toGame), lastTurn);
        return keyedAt + Vector3.Transform(_gripAt, keyed);
    }

    /// <summary>How far out of the weighted hand's reach the weapon ends at spread share
    ///   <paramref name="share"/> of its way.</summary>
    private float PastAt(float share, ref SwingScope a)
    {
        var turn = Quaternion.Normalize(Quaternion.Slerp(Quaternion.Identity, a.offset, share) * a.keyed);
        return _arm.Past(a.grip - Vector3.Transform(_gripAt, turn)
            + Vector3.Transform(_heldGripAt, turn), turn * _grip, HeldSwivel);
    }

    /// <summary>Whether spread share <paramref name="share"/> of the way the offset is held leaves
    ///   the weapon within the arms.</summary>
    private bool WithinAt(float share, ref SwingScope a) => PastAt(share, ref a) <= a.most;

    private static bool Knocked(float time, ref FaultScope a)
        => a.knocks.Any(k => time >= k - 1f / 60f && time <= k + KnockFor);

    /// <summary>Records a fault; where only the first is wanted, later ones are dropped.</summary>
    private static void Fault(float time, string rule, ref FaultScope a)
    {
        if (a.first && a.faults.Count != 0) return;
        a.faults.Add((time, rule));
    }

    /// <summary>How much of the indicated turn frame f has travelled.</summary>
    private static float TurnedShare(int f, ref FaultScope a, ref ga b)
        => Vector3.Dot(Unwind(Log(Quaternion.Normalize
            (a.turns[f] * Quaternion.Inverse(b.qa))), b.way), b.axis) * (180f / MathF.PI) / b.angle;

    /// <summary>Whether a hold lets the hand's offset be set by the gap.</summary>
    internal static bool GapSets(in InspectHandKey k) => k.On is not (InspectHold.Away or InspectHold.Open);

    private Vector3 OffGripAt(float when)
    {
        GunPose(when, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out var at0, out var turn, out var tan0);
        OffPose(when, at0, turn, out var gripAt, out var grip);
        return gripAt;
    }

    /// <summary>Whether hand <paramref name="k"/> sits measured from wherever it wrapped the weapon
    ///   that time, rather than from its keyed place.</summary>
    internal static bool FromWrap(in InspectHandKey k) => k.On is not (InspectHold.Right or InspectHold.Left or InspectHold.Open);

    /// <summary>The clearance between what the hand is carrying and the look's things; zero or less
    /// is the intrusion, so the whole hand is taken rather than a point on it.</summary>
    private float Clearance(float time, Vector3 wrist, Quaternion hand, Vector3 at, Quaternion turn, ref Lookahead a)
        => Pinched(time, out var pads)
            ? MathF.Max(0f, Gap(wrist + Vector3.Transform(pads, hand), at, turn, a.moved, false, -1, -2))
            : MathF.Max(0f, MathF.Min(Gap(wrist + Vector3.Transform(Palm, hand), at, turn, a.moved, false, -1, -2),
                Gap(wrist + Vector3.Transform(Fingertip, hand), at, turn, a.moved, false, -1, -2)));

    private bool Arrives(int i, ref Lookahead a)
    {
        var pose = a.posed[i];
        if (!pose.HasValue) return false;
        Motion.HandSpan(MathF.Min(i * FingerRate, Seconds) / Slow, out int from, out int to, out _);
        // A hand arrives only when its span moves from an unheld key to a held one.
        return from != to && !_held[from].HasValue && _held[to].HasValue;
    }

    private float Capped(float h, float s, float k, ref Lookahead a)
        => MathF.Min(h, s + a.ahead + MathF.Max(0f, h - k));

    private float[] Spread(float[] on, int reach, ref Lookahead a)
    {
        float[] mix = new float[a.n];
        for (int k = 0; k < a.n; k++)
            for (int l = Math.Max(0, k - reach); l <= Math.Min(a.n - 1, k + reach) && mix[k] == 0f; l++)
                mix[k] = on[l];
        Smoothed(mix, a.half, false);
        return mix;
    }
}

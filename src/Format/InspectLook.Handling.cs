/*
 * Places the off hand on the gun for a key and builds a small lagging motion that is laid over the
 * whole inspect. Anchor picks a face, a cut or a part box by the key's hold, turns the hand with
 * Facing and pulls it onto the surface with Settle, using Section to find what the gun fills at a
 * given depth. Follow steps a damped spring after the keyed place and turn every FollowStep and
 * kicks it at each time that Knocks lists. It then soft-limits and fades the result, adds sway and
 * stores it in _followAt and _followTurn. Followed reads those arrays, so Follow must run first.
 * Log, Exp and Unwind convert between quaternions and rotation vectors.
 */
namespace ForgeSkin.Format;

using System;
using System.Linq;
using System.Numerics;

public sealed partial class InspectLook {
    /// <summary>
    /// Writes the off hand's wrist place and turn for one key; along, when not NaN, overrides the
    /// depth the key would pick. turn starts as off, so holds that set only at keep the off hand's
    /// turn, and an unknown hold leaves the hand at offAt. Most branches find a point on the gun
    /// and subtract the turned Palm or Pads, so that this point, not the wrist, lands there.
    /// </summary>
    void Anchor(in InspectHandKey key, in InspectRig rig, Vector3 offAt, Quaternion off,
                out Vector3 at, out Quaternion turn, float along = float.NaN) {
        var scan = rig;
        var c = rig.Centre;
        var e = rig.Extents;
        // Maps a 0..1 fraction onto the rig's depth, where 0 is the low Z face and 1 the high one:
        // with c.Z = 0 and e.Z = 0.3, 0.97 gives -0.3 + 0.582 = 0.282.
        float Along(float to) => c.Z - e.Z + to * 2f * e.Z;
        // under the section at tx, the palm kept where the off hand already is across it
        Vector3 Below(float tx) {
            var dir = Vector3.Transform(Palm, off);
            // The x hint is where the palm would fall, so Section prefers boxes under it; the
            // palm's x is then clamped into the cut's width and put 1.5 cm under its bottom, and
            // subtracting dir turns that palm point back into a wrist point.
            Section(scan, tx, true, out var lo, out var hi, offAt.X + dir.X);
            return new Vector3(Math.Clamp(offAt.X + dir.X, lo.X, hi.X), lo.Y - 0.015f, tx) - dir;
        }
        turn = off;
        if (Support(key) && ClaspOf(key) is { } sp) {
            SupportBox(key, along, out var lo, out var hi, out var sc, out var over, out var scLo,
                       out var scHi, -1);
            ClaspAnchor(sp, key, lo, hi, sc, over, out at, out turn);
            // The slot is shifted by PartsLen and bounds-checked, so a key whose slot falls
            // outside _supportZ records nothing; the depth stored is along when given, else the
            // middle of scLo..scHi in Z.
            var supportZ = SlotOf(key) - PartsLen;
            if (supportZ >= 0 && supportZ < _supportZ.Length)
                _supportZ[supportZ] = !float.IsNaN(along) ? along : (scLo.Z + scHi.Z) / 2f;
            return;
        }
        switch (key.On) {
        // off by the shoulder
        case InspectHold.Away:
            at = rig.OffArm.Shoulder + AwayFromShoulder;
            turn = rig.OffArm.Hand(at, Quaternion.Identity, 0f);
            break;
        // under the gun, the off hand's own turn kept
        case InspectHold.Under or InspectHold.Open:
            // The depth is along first, then the key's own fraction, then the off hand's current
            // Z; Settle with -Y moves the hand up toward the gun.
            at = Settle(Below(float.IsNaN(along) ? (float.IsNaN(key.Along) ? offAt.Z : Along(key.Along)) : along), off, -Vector3.UnitY);
            break;
        // on a face of a part's box, turned and put off by the key
        case InspectHold.Mag or InspectHold.Node:
            var part = rig.Parts[key.Part];
            var lo = part.Lo;
            var hi = part.Hi;
            // A clasped key with a clasp target takes its place from ClaspAnchor and skips every
            // face rule below.
            if (key.Clasp && ClaspOf(key) is { } cl
                && ClaspTarget(key, out var l, out var l1, out var l2, out var l3, out _)) {
                ClaspAnchor(cl, key, l, l1, l2, l3, out at, out turn);
                break;
            }
            // the magazine held by its own box where no place along it is keyed
            if (key.On == InspectHold.Mag && key.Face is InspectFace.Left or InspectFace.Bottom
                && float.IsNaN(key.U)) {
                MagBox(lo, hi, part.Down, out var pos, out var up, out var rear, out var sc);
                if (ClaspOf(key) is { } mc && ClaspTarget(key, out var m, out var m1, out var m2,
                        out var m3, out _)) {
                    ClaspAnchor(mc, key, m, m1, m2, m3, out at, out turn);
                    break;
                }
                // sc.X is used as the distance from pos to the side, so this compares the full
                // width 2·sc.X with MagSpan.
                if (key.Face == InspectFace.Left && sc.X * 2 <= MagSpan) {
                    // a narrow magazine: the thumb pad on its side, the hand along its rear
                    turn = Axes(-rear, -Vector3.UnitX, up);
                    // The thumb pad's spot is 8 mm out from the left side, 5 mm in from the rear
                    // extent and raised by MagThumbPad.Z less MagHandMiddle; each Offset component
                    // nudges it along the same axes.
                    var strap = pos - Vector3.UnitX * (sc.X + 0.008f + key.Offset.X) +
                                rear * (sc.Z - 0.005f + key.Offset.Z) +
                                up * (MagThumbPad.Z - MagHandMiddle + key.Offset.Y);
                    // Spin is in degrees and is applied after the base turn, rolling the hand
                    // about -X.
                    if (key.Spin != 0)
                        turn = Quaternion.Normalize(
                            Quaternion.CreateFromAxisAngle(-Vector3.UnitX, key.Spin * MathF.PI / 180f) * turn);
                    at = strap - Vector3.Transform(MagThumbPad, turn);
                    break;
                }
                if (key.Face == InspectFace.Left) {
                    MagCradle(pos, up, rear, sc, key, out at, out turn);
                    break;
                }
                // from below: the hand laid along the magazine's longer flat side
                var along2 = sc.Z > sc.Y && sc.Z >= sc.X ? Vector3.UnitX
                    : (sc.X > sc.Y && sc.X > sc.Z ? rear
                    : Vector3.Normalize(rear * MathF.Cos(MathF.PI / 6) + Vector3.UnitX * MathF.Sin(MathF.PI / 6)));
                turn = Axes(-along2, -up, Vector3.Cross(along2, up));
                if (key.Spin != 0)
                    turn = Quaternion.Normalize(
                        Quaternion.CreateFromAxisAngle(-up, key.Spin * MathF.PI / 180f) * turn);
                // Moves 4 cm in from the positive end along that axis, but never past the far end:
                // with sc.X = 0.03 the shift is max(-0.03, -0.01) = -0.01.
                var off2 = along2 == Vector3.UnitX
                    ? Vector3.UnitX * Math.Max(-sc.X, sc.X - 0.04f)
                    : rear * Math.Max(-sc.Z, sc.Z - 0.04f);
                // Starts from the bottom face; when the hand is not along X, the point also moves
                // toward -X by however much the half-width exceeds 2 cm, e.g. 1 cm for sc.X =
                // 0.03.
                var cl2 = pos - up * sc.Y + off2 +
                          (along2 == Vector3.UnitX ? Vector3.Zero
                           : Vector3.UnitX * Math.Min(0, 0.02f - sc.X));
                // A further 1.5 cm below, with Offset.X pushing toward -X, before the palm is
                // subtracted.
                at = cl2 - up * 0.015f - Vector3.UnitX * key.Offset.X + up * key.Offset.Y +
                     rear * key.Offset.Z - Vector3.Transform(Palm, turn);
                break;
            }
            // With no U keyed, a magazine whose Down has Z below -0.087 is held at 0.125 of its
            // depth and any other part at the middle; over lo.Z = 0.1 and hi.Z = 0.3, u = 0.125
            // gives 0.125.
            var u = float.IsNaN(key.U) ? (key.On == InspectHold.Mag && part.Down.Z < -0.087f
                                          ? 0.125f : 0.5f) : key.U;
            var ub = lo.Z + (hi.Z - lo.Z) * u;
            var v = key.V;
            // For each face this gives its outward normal, the in-face axis Offset.Y moves along,
            // and the point at depth ub and fraction v across; Left and any unmatched face take
            // the low-X side.
            var (face, down, back) = key.Face switch {
                InspectFace.Right => (Vector3.UnitX, Vector3.UnitY,
                                      new Vector3(hi.X, lo.Y + (hi.Y - lo.Y) * v, ub)),
                InspectFace.Top => (Vector3.UnitY, Vector3.UnitX,
                                    new Vector3(lo.X + (hi.X - lo.X) * v, hi.Y, ub)),
                InspectFace.Bottom => (-Vector3.UnitY, Vector3.UnitX,
                                       new Vector3(lo.X + (hi.X - lo.X) * v, lo.Y, ub)),
                _ => (-Vector3.UnitX, Vector3.UnitY, new Vector3(lo.X, lo.Y + (hi.Y - lo.Y) * v, ub)),
            };
            turn = Facing(rig, offAt, off, new Vector2(face.X, face.Y));
            if (key.Spin != 0)
                turn = Quaternion.Normalize(
                    Quaternion.CreateFromAxisAngle(face, key.Spin * MathF.PI / 180f) * turn);
            // Fingertip holds use Pads and stand 8 mm off, palm holds use Palm and 1.5 cm;
            // Offset.X adds to that along the outward normal.
            var round = Vector3.Transform(key.Tips ? Pads : Palm, turn);
            at = back + face * ((key.Tips ? 0.008f : 0.015f) + key.Offset.X) +
                down * key.Offset.Y + Vector3.UnitZ * key.Offset.Z - round;
            break;
        // under the muzzle end
        case InspectHold.Muzzle:
            // Defaults to 0.97 of the rig's depth; the palm goes 1.5 cm under the middle of the
            // body's cut there and is then settled upward.
            var nz = float.IsNaN(along) ? Along(0.97f) : along;
            Section(rig, nz, body: true, out var nlo, out var nhi, offAt.X);
            turn = Facing(rig, offAt, off, -Vector2.UnitY);
            at = Settle(new Vector3((nlo.X + nhi.X) / 2f, nlo.Y - 0.015f, nz) - Vector3.Transform(Palm, turn), turn, -Vector3.UnitY);
            break;
        // on top of the body, or on its left side
        case InspectHold.Side or InspectHold.Top:
            var top = key.On == InspectHold.Top;
            var side = float.IsNaN(along) ? Along(key.Along) : along;
            // Without an x hint, the cut covers the body across its whole width.
            Section(rig, side, body: true, out var slo, out var shi);
            turn = Facing(rig, offAt, off, top ? Vector2.UnitY : -Vector2.UnitX);
            // Top puts the palm 1.5 cm over the cut's middle and side puts it 1.5 cm left of the
            // cut at half height; Settle then moves it down or toward +X respectively.
            var at2 = top ? new Vector3((slo.X + shi.X) / 2f, shi.Y + 0.015f, side)
                : new Vector3(slo.X - 0.015f, (slo.Y + shi.Y) / 2f, side);
            at = Settle(at2 - Vector3.Transform(Palm, turn), turn, top ? Vector3.UnitY : -Vector3.UnitX);
            break;
        default:
            at = offAt;
            break;
        }
    }

    // drawn along n toward the gun while the palm stands off it, at most 5cm in all
    Vector3 Settle(Vector3 at, Quaternion turn, Vector3 n) {
        float Off(Vector3 wrist) =>
            Gap(wrist + Vector3.Transform(Palm, turn), Vector3.Zero, Quaternion.Identity,
                System.Array.Empty<(Quaternion, Vector3)>(), false, -1, -2) - 0.015f;
        var start = at;
        for (var step = 0; step < 4; step++) {
            var o = Off(at);
            if (o <= 0.002f)
                break;
            // Once the 5 cm are used up the step is zero, the next check fails and the loop ends.
            var next = at - n * MathF.Min(o, 0.05f - Vector3.Distance(at, start));
            if (Off(next) >= o)
                break;
            at = next;
        }
        return at;
    }

    static void Section(in InspectRig rig, float z, bool body, out Vector3 lo, out Vector3 hi,
                        float x = float.NaN) {
        // lo above hi marks the result empty until a box is merged.
        lo = new Vector3(float.MaxValue);
        hi = new Vector3(float.MinValue);
        // the boxes the plane at z cuts: the body near x first, then every part near x, then
        // both again without x; if none, the rig's whole box
        for (var pass = 0; pass < 4 && lo.X > hi.X; pass++) {
            foreach (var m in rig.Meshes ?? Array.Empty<InspectBox>()) {
                if (m.Lo.Z > z || z > m.Hi.Z)
                    continue;
                // Boxes with a part index of 0 or more are left out on even passes when body is
                // set; with body false, passes 0 and 1 are the same, as are passes 2 and 3.
                if (body && pass % 2 == 0 && m.Part >= 0)
                    continue;
                // A box still counts as near when x lies up to 2 cm beyond either of its sides.
                if (pass < 2 && !float.IsNaN(x) && (m.Lo.X - 0.02f > x || x > m.Hi.X + 0.02f))
                    continue;
                lo = Vector3.Min(lo, m.Lo);
                hi = Vector3.Max(hi, m.Hi);
            }
        }
        if (lo.X > hi.X) {
            lo = rig.Centre - rig.Extents;
            hi = rig.Centre + rig.Extents;
        }
    }

    // the off hand's turn, spun about the gun's long axis so that its side toward the centre
    // (or, with the hand's down lying across, that down reversed) comes to face `toward`
    static Quaternion Facing(in InspectRig rig, Vector3 offAt, Quaternion off, Vector2 toward) {
        // barrel is the hand's down direction; when its part across the long axis has squared
        // length over IndexTime, it replaces the centre-to-hand direction.
        var barrel = Vector3.Transform(-Vector3.UnitY, off);
        var rx = offAt.X - rig.Centre.X;
        var ry = offAt.Y - rig.Centre.Y;
        var wx = toward.X;
        var wy = toward.Y;
        if (barrel.X * barrel.X + barrel.Y * barrel.Y > IndexTime) {
            rx = -barrel.X;
            ry = -barrel.Y;
        }
        // Signed XY angle from that direction to toward, e.g. π/2 from (1,0) to (0,1); the Z spin
        // is applied after off.
        var angle = MathF.Atan2(rx * wy - ry * wx, rx * wx + ry * wy);
        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle) * off;
    }

    // --- the handling -------------------------------------------------------------------------

    // the kicks the follow takes, by time: each spring key once (keys 20ms apart count as one),
    // each gun hit, each twirl not passed through
    System.Collections.Generic.List<(float Time, float Degrees, float Up)> Knocks() {
        // Spring keys are checked only against knocks already added, which are spring knocks at
        // that point; hits and twirls skip the check and can share a time.
        var knocks = new System.Collections.Generic.List<(float Time, float Degrees, float Up)>();
        foreach (var p in Motion.Parts)
            foreach (var key in p.Keys)
                if (key.Ease == InspectEase.Spring &&
                    !knocks.Any(k => MathF.Abs(k.Time - key.Time * Slow) < SameKnock))
                    knocks.Add((key.Time * Slow, _feel.HitDegrees, _feel.HitMetres));
        for (var i = 0; i < Motion.Gun.Length; i++) {
            if (Motion.Gun[i].Hit)
                knocks.Add((Motion.Gun[i].Time * Slow, _feel.HitDegrees, _feel.HitMetres));
            if (Motion.IsTwirl(i) && !Motion.Gun[i].Through)
                knocks.Add((Motion.Gun[i].Time * Slow, TwirlDip, TwirlDrop));
        }
        // Follow walks this list with a single index, so it must be in time order.
        knocks.Sort((p, q) => p.Time.CompareTo(q.Time));
        return knocks;
    }

    /// <summary>
    /// When _feel.F is not positive or is NaN, the stored arrays are left untouched.
    /// </summary>
    void Follow()
    {
        if (!(_feel.F > 0)) return;
        var freq = _feel.F;
        var zeta = _feel.Zeta;
        // The spring obeys k1·x″ + d·x′ + x = target + d·target′, where w is the angular
        // frequency.
        var w = 2f * MathF.PI * freq;
        var d = 2f * zeta / w;
        var k1 = 1f / (w * w);
        var dt = FollowStep;
        var carry = _feel.Carry;
        // stable raises the inertia term when FollowStep is too coarse for k1, keeping this
        // explicit step from blowing up.
        var stable = Math.Max(k1, Math.Max(dt * dt / 2 + dt * d / 2, dt * d));
        var cz = MathF.Sqrt(Math.Max(0.001f, 1 - MathF.Min(zeta, 0.99f) * MathF.Min(zeta, 0.99f)));
        // With ζ kept under 0.99, a free spring kicked to speed v peaks at v·p/w, so a kick of
        // size·w/p makes each knock peak near its size; ζ = 0.5 gives p ≈ 0.546.
        var p = MathF.Exp(-MathF.Min(zeta, 0.99f) / cz * MathF.Atan2(cz, MathF.Min(zeta, 0.99f)));
        // The two spare frames let Followed read frame f+1 at the end.
        var count = (int)MathF.Ceiling(Seconds / dt) + 2;
        var at = new Vector3[count];
        var turn = new Quaternion[count];
        // a spring after the keyed place and turn, kicked at each knock, scaled by its overshoot
        var knocks = Knocks();
        var winds = Winds();
        var visited = 0;
        var toGame = Quaternion.Inverse(_rig.Gun);
        var ghost = Anchor(0, Vector3.Zero, out var vp, out var vt, out var g0);
        var pr = ghost; var pt = vp; var t = Vector3.Zero; var u = Vector3.Zero;
        for (var f = 0; f < count; f++)
        {
            var time = f * dt;
            var gs = Anchor(time, pt, out var lp, out var lt, out var g);
            var gv = (gs - pr) / dt; var gw = (lp - pt) / dt;
            pr = gs; pt = lp;
            // Every knock whose time has passed is applied once: a downward kick and a turn about
            // the keyed turn's X axis. With f = 2 Hz and ζ = 0.5, Up = 0.01 m gives about 0.23
            // m/s.
            for (; visited < knocks.Count && knocks[visited].Time <= time; visited++)
            {
                t -= Vector3.UnitY * (knocks[visited].Up * w / p);
                u += Vector3.Transform(Vector3.UnitX, lt)
                     * (knocks[visited].Degrees * MathF.PI / 180f * w / p);
            }
            // Positions advance with the old speeds before the spring updates the speeds.
            ghost += dt * t;
            vp += dt * u;
            t += dt * (gs - ghost + d * (gv - t)) / stable;
            u += dt * (lp - vp + d * (gw - u)) / stable;
            var fade = time > Seconds - FollowLast ? Smooth((Seconds - time) / FollowLast) : 1f;
            // carry mixes the keyed rotation vector with the spring's: 0 means no lag and 1 the
            // full spring.
            var keep = Quaternion.Normalize(Exp(lp + (vp - lp) * carry) * _rig.Gun
                                            * Quaternion.Inverse(lt));
            // A non-negative W takes the short way round, so keepAngle stays within 180°.
            if (keep.W < 0) keep = -keep;
            var keepAngle = 2f * MathF.Acos(Math.Min(1f, keep.W)) * 180f / MathF.PI;
            // the lag's angle eased under FollowMost, faded out at the end
            var keepMost = FollowMost * MathF.Tanh(keepAngle / FollowMost) * fade;
            // With FollowMost at 10°, a 10° lag becomes 7.6° and a 30° lag about 9.95°.
            keep = Quaternion.Slerp(Quaternion.Identity, keep,
                keepAngle > 1e-4f ? keepMost / keepAngle : fade);
            var shift = (ghost - gs) * (carry * fade);
            // Sway rises over the first SwayIn seconds and falls over the last, on top of fade.
            var swayFade = fade * Smooth(time / SwayIn) * Smooth((Seconds - time) / SwayIn);
            keep = Quaternion.Normalize(Exp(SwayTurn(time) * swayFade) * keep);
            turn[f] = Quaternion.Slerp(Quaternion.Identity, keep,
                WristKept(g, lt, shift, keep));
            at[f] = shift + SwayAt(time) * swayFade;
        }
        _followAt = at;
        _followTurn = turn;
    }

    // how much of the offset turn the wrist can keep: all of it when it fits, else the most
    // that fits, found by halving and eased onto 0..1
    float WristKept(Vector3 keyedAt, Quaternion keyed, Vector3 shift,
                    Quaternion offset) {
        // Seven halvings narrow 0..3 to within 3/128; a(6-a)/9 maps 3 to 1 and eases below that,
        // e.g. 1.5 gives 0.75.
        var grip = keyedAt + Vector3.Transform(_gripAt, keyed) + shift;
        var most = Tension(0) + WristOver;
        if (Fits(3f))
            return 1;
        var a = 0f;
        var b = 3f;
        for (var i = 0; i < 7; i++)
        {
            var mid = (a + b) / 2;
            if (Fits(mid)) a = mid;
            else b = mid;
        }
        return a * (6f - a) / 9;
    }

    // a wind-up before each stretch between gun keys that turns 45° or more: a small turn
    // against the way the stretch sets off, in the time just before it
    System.Collections.Generic.List<Wind> Winds() {
        // Samples the keyed gun turn at a time clamped into 0..Seconds.
        Quaternion At(float time) {
            Keyed(Math.Clamp(time, 0f, Seconds), 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf,
                  out _, out _, out var q, out _, out _, out _, out _);
            return q;
        }
        var winds = new System.Collections.Generic.List<Wind>();
        var keys = Motion.Gun;
        if (!(_feel.Wind > 0)) return winds;
        for (var i = 0; i + 1 < keys.Length; i++)
        {
            // Stretches ending in a toss or a twirl, or starting from a pass-through key, get no
            // wind.
            if (keys[i + 1].Toss > 0 || Motion.IsTwirl(i + 1) || keys[i].Through) continue;
            var a = keys[i].Time * Slow;
            var b = keys[i + 1].Time * Slow;
            float turn = 0;
            var q0 = At(a);
            var headline = Vector3.Zero;
            // Summing over eight pieces counts a turn that goes out and back in full; headline is
            // the second piece, the way the stretch sets off.
            for (var s = 1; s <= 8; s++)
            {
                var q1 = At(a + (b - a) * s / 8);
                var rel = Log(Quaternion.Normalize(q1 * Quaternion.Inverse(q0)));
                if (s == 2) headline = rel;
                turn += rel.Length() * 180f / MathF.PI;
                q0 = q1;
            }
            if (turn < LargeTurn || headline.LengthSquared() < 1e-10f) continue;
            // Starts WindBefore ahead, but not before 0 or the midpoint from the previous key, and
            // ends at the later of the stretch's start and 0.1 s after its own start.
            var t0 = MathF.Max(0, a - WindBefore);
            if (i > 0) t0 = MathF.Max(t0, (keys[i - 1].Time * Slow + a) / 2);
            // Opposes headline, sized at WindShare of the turn but at most _feel.Wind degrees: a
            // WindShare of 0.05 on a 90° stretch gives 4.5°.
            winds.Add(new Wind(t0,
                MathF.Max(a, t0 + 0.1f), -Vector3.Normalize(headline)
                * (MathF.Min(_feel.Wind, WindShare * turn) * MathF.PI / 180f)));
        }
        return winds;
    }

    /// The follow's shift and turn at a time, between the two stored frames around it.
    void Followed(float time, out Vector3 shift, out Quaternion turn) {
        // Needs Follow to have filled the arrays first. The clamp keeps f+1 in range, so later
        // times hold the last frame; time 0.025 with a FollowStep of 0.01 blends frames 2 and 3
        // equally.
        var k = Math.Clamp(time / FollowStep, 0, _followAt.Length - 1.001f);
        var f = (int)k;
        var w = k - f;
        shift = Vector3.Lerp(_followAt[f], _followAt[f + 1], w);
        turn = Quaternion.Slerp(_followTurn[f], _followTurn[f + 1], w);
    }

    // the rotation vector a unit quaternion is — what a turn is between two orientations
    static Vector3 Log(Quaternion q) {
        // W ≥ 0 picks the shorter turn; angle is half the turn, so (0,0,0.707,0.707) gives
        // (0,0,π/2), and a near-zero sine returns zero.
        if (q.W < 0) q = -q;
        var angle = MathF.Acos(Math.Min(1, q.W));
        var s = MathF.Sin(angle);
        return s < 1e-6f ? Vector3.Zero : new Vector3(q.X, q.Y, q.Z) * (2f * angle / s);
    }

    static Quaternion Exp(Vector3 v) {
        // The vector's length is the angle in radians and its direction the axis; lengths under
        // 1e-6 give no turn.
        var angle = v.Length();
        return angle < 1e-6f ? Quaternion.Identity : Quaternion.CreateFromAxisAngle(v / angle, angle);
    }

    // the same turn one full revolution the other way round, where that lies nearer the last
    static Vector3 Unwind(Vector3 v, Vector3 last) {
        var angle = v.Length();
        if (angle < 1e-6f)
            return v;
        // Subtracting 2π along the axis gives the same orientation, e.g. a 3 rad turn becomes
        // about -3.28 rad.
        var other = v - v / angle * (2f * MathF.PI);
        return Vector3.DistanceSquared(other, last) < Vector3.DistanceSquared(v, last) ? other : v;
    }

    /// <summary>
    /// Three sines at different rates and phases, each at most π/300 rad (0.6°) times its weight.
    /// </summary>
    static Vector3 SwayTurn(float time) => new Vector3(
        MathF.Sin(2.7017698f * time + 0.6f),
        0.7f * MathF.Sin(1.9477875f * time + 2.1f),
        0.8f * MathF.Sin(3.3300881f * time + 4.0f)) * (MathF.PI / 300f);

    /// <summary>
    /// Drift in X and Y only, scaled by SwayMetres, with X at 0.6 of Y's size.
    /// </summary>
    static Vector3 SwayAt(float time) => new Vector3(
        0.6f * MathF.Sin(2.3247786f * time + HoldLong),
        MathF.Sin(2.953097f * time + 0.2f), 0f) * SwayMetres;

    /// <summary>
    /// Smoothstep on x clamped to 0..1, flat at both ends: 0.25 gives 0.156 and 0.5 gives 0.5.
    /// </summary>
    static float Smooth(float x) {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }
}

/*
 * Works out where the inspect hand grips a part or the rig's body, and how. It builds a target box
 * with finger and palm directions, makes scored clasp candidates for that box's half-extents,
 * places them and caches the best placement per slot. Clasped is the entry point: it sizes the
 * per-slot arrays, runs Places once per motion and slot, and stores the chosen way in _ways.
 * SupportBox and the short ClaspTarget overload later read that way back. ClaspAnchor and
 * MagCradle turn a target into a hand position and rotation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ForgeVisual;
namespace ForgeSkin.Format;

public sealed partial class InspectLook
{
    /// <summary>Finds a box's near side, axis, and the point on it — the fit is
    /// up to the swing — and the part's half-extents, all from its spacing.</summary>
    static void MagBox(Vector3 lo, Vector3 hi, Vector3 down,
        out Vector3 centre, out Vector3 up, out Vector3 front, out Vector3 half)
    {
        centre = (lo + hi) / 2;
        var size = hi - lo;
        up = Vector3.UnitY;
        front = Vector3.UnitZ;
        half = size / 2;
        // The X part of the down direction is dropped and Y, Z are negated, so the tilt is read
        // only in the YZ plane.
        down = new Vector3(0, -down.Y, -down.Z);
        if (down.LengthSquared() < 1e-6f) return;
        down = Vector3.Normalize(down);
        float fa = down.Y, fb = MathF.Abs(down.Z), den = fa * fa - fb * fb;
        // den = fa²−fb² shrinks toward zero as the tilt nears 45°, where the two extents can no
        // longer be told apart, so the frame stays axis-aligned.
        if (fa < 0.7f || fb < SupportFace || den < 0.3f)
            return;
        // The Y and Z extents are treated as a box tilted in YZ, with length m along down and
        // thickness k across it: size.Y = m·fa + k·fb and size.Z = m·fb + k·fa, solved by Cramer's
        // rule. With fa=0.9 and fb≈0.436, den≈0.62; a 0.2×0.04 box projects to size.Y≈0.197 and
        // size.Z≈0.123, and these lines give back m≈0.2 and k≈0.04.
        float m = (size.Y * fa - size.Z * fb) / den;
        float k = (size.Z * fa - size.Y * fb) / den;
        // A thickness under TossKnee, or a box thicker than it is long, keeps the axis-aligned
        // defaults.
        if (k < TossKnee || m < k)
            return;
        up = down;
        // front is perpendicular to both X and down, completing the tilted frame.
        front = Vector3.Cross(Vector3.UnitX, down);
        half = new Vector3(size.X / 2, m / 2, k / 2);
    }

    /// <summary>
    /// The longest half-extent runs along the hand, the thinner of the other two is gripped across,
    /// and the last one gives the outward direction.
    /// </summary>
    static void MagCradle(Vector3 mc, Vector3 up, Vector3 front, Vector3 half, in InspectHandKey key,
        out Vector3 at, out Quaternion turn)
    {
        // X is divided by MagLeftFirst only for this comparison, which shifts which axis counts as
        // thin.
        static float Thin(int axis, float[] m) => axis == 0 ? m[axis] / MagLeftFirst : m[axis];
        var axes = new[] { Vector3.UnitX, up, front };
        var halves = new[] { half.X, half.Y, half.Z };
        // Ties favour the lower axis index.
        int longest = halves[0] >= halves[1] && halves[0] >= halves[2] ? 0 : halves[1] >= halves[2] ? 1 : 2;
        int next = (longest + 1) % 3;
        int last = (longest + 2) % 3;
        int side, depth;
        if (Thin(next, halves) <= Thin(last, halves))
        {
            side = next;
            depth = last;
        }
        else
        {
            side = last;
            depth = next;
        }
        // When depth is the up axis, the outward direction is -up rather than up.
        var outward = depth == 1 ? -up : axes[depth];
        turn = Axes(-outward, -axes[side], Vector3.Cross(-outward, -axes[side]));
        if (key.Spin != 0)
            turn = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(-axes[side], key.Spin * MathF.PI / 180) * turn);
        // The grip point sits 1.5 cm past the side face. Along depth it sits 4 cm inside the
        // outward face, or on the far face when the half-depth is under 2 cm: h=0.05 gives 0.01
        // and h=0.01 gives -0.01. Offset.X is applied with its sign reversed.
        var grip = mc - axes[side] * (halves[side] + 0.015f) + outward * MathF.Max(-halves[depth], halves[depth] - 0.04f)
            - Vector3.UnitX * key.Offset.X + up * key.Offset.Y + front * key.Offset.Z;
        // Subtracting the rotated Palm point puts the hand's Palm point exactly on the grip point.
        at = grip - Vector3.Transform(Palm, turn);
    }

    /// <summary>
    /// Returns false when this way has no target, which is how Places ends its loop over ways.
    /// least is 3 for support and magazine-side targets and 1 for node clasps, and it goes on to
    /// Clasp.
    /// </summary>
    bool ClaspTarget(in InspectHandKey key, int way, out Vector3 centre, out Vector3 fingers, out Vector3 palm,
        out Vector3 half, out int least)
    {
        // With the axis-aligned unit directions used below, this picks out one component of the
        // extent.
        static float Along(Vector3 v, Vector3 axis) => MathF.Abs(Vector3.Dot(v, axis));
        centre = default;
        fingers = default;
        palm = default;
        half = default;
        least = 3;
        if (Support(in key))
        {
            if (way >= SupportWays.Length) return false;
            SupportBox(in key, float.NaN, out centre, out fingers, out palm, out half, out _, out _, way);
            return true;
        }
        var parts = _rig.Parts;
        if (key.Part < 0 || parts == null) return false;
        var part = parts[key.Part];
        if (MagSide(in key))
        {
            MagBox(part.Lo, part.Hi, part.Down, out centre, out _, out var front, out half);
            fingers = -Vector3.UnitX;
            palm = front;
            // The magazine side offers only way 0.
            return way == 0;
        }
        if (key.On != InspectHold.Node || !key.Clasp || part.Lo == part.Hi || way >= Ways(in key))
            return false;
        centre = (part.Lo + part.Hi) / 2;
        least = 1;
        // For side faces, way 0 puts the palm on X, flipped for the right face, and way 1 puts it
        // on Z.
        var side = key.Face == InspectFace.Right ? -1f : 1f;
        (palm, fingers) = key.Face switch
        {
            InspectFace.Top => (-Vector3.UnitY, Vector3.UnitX),
            InspectFace.Bottom => (Vector3.UnitY, Vector3.UnitX),
            _ => (way == 0 ? Vector3.UnitX * side : Vector3.UnitZ, Vector3.UnitY),
        };
        var extent = (part.Hi - part.Lo) / 2;
        half = new Vector3(Along(extent, fingers), Along(extent, Vector3.Cross(fingers, palm)), Along(extent, palm));
        return true;
    }

    static bool Support(in InspectHandKey key) =>
        key.On is InspectHold.Side or InspectHold.Top or InspectHold.Under;

    /// <summary>
    /// way &lt; 0 means the way stored for the key's slot is used, or 0 if the slot is out of
    /// range.
    /// </summary>
    void SupportBox(in InspectHandKey key, float along, out Vector3 centre, out Vector3 fingers, out Vector3 palm,
        out Vector3 half, out Vector3 lo, out Vector3 hi, int way = -1)
    {
        static float Span(Vector3 size, Vector3 axis) =>
            size.X * MathF.Abs(axis.X) + size.Y * MathF.Abs(axis.Y) + size.Z * MathF.Abs(axis.Z);
        if (way < 0)
        {
            var slot = SlotOf(in key);
            way = slot >= 0 && slot < _ways.Length ? _ways[slot] : 0;
        }
        var mid = _rig.Centre;
        var extents = _rig.Extents;
        // An explicit along wins. A NaN key.Along uses _offAtGun.Z. Otherwise 0..1 spans the rig
        // in Z: 0 gives mid.Z−extents.Z, 0.5 gives mid.Z and 1 gives mid.Z+extents.Z.
        var at = !float.IsNaN(along) ? along
            : float.IsNaN(key.Along) ? _offAtGun.Z
            : mid.Z - extents.Z + key.Along * 2 * extents.Z;
        Section(in _rig, at, true, out lo, out hi, key.On == InspectHold.Side ? float.NaN : _rig.Centre.X);
        var on = key.On;
        // Lower values lie further out on the held side: low X for Side, high Y for Top, low Y for
        // Under.
        float Face(InspectBox box) => on == InspectHold.Side ? box.Lo.X : on == InspectHold.Top ? -box.Hi.Y : box.Lo.Y;
        var sectionLo = lo;
        var sectionHi = hi;
        var face = on == InspectHold.Side ? lo.X : on == InspectHold.Top ? -hi.Y : lo.Y;
        lo = new Vector3(float.MaxValue);
        hi = new Vector3(float.MinValue);
        foreach (var box in _rig.Meshes ?? Array.Empty<InspectBox>())
        {
            // Keeps only non-part meshes that cross the station, overlap the section in X and Y,
            // and reach within SupportFace of the section's outer face. For Top and Under, the
            // mesh must also straddle the rig's centre X within 2 cm.
            if (box.Part < 0 && box.Lo.Z <= at && at <= box.Hi.Z
                && box.Lo.X <= sectionHi.X && box.Hi.X >= sectionLo.X
                && box.Lo.Y <= sectionHi.Y && box.Hi.Y >= sectionLo.Y
                && Face(box) <= face + SupportFace
                && (on == InspectHold.Side || box.Lo.X - 0.02f <= _rig.Centre.X && _rig.Centre.X <= box.Hi.X + 0.02f))
            {
                lo = Vector3.Min(lo, box.Lo);
                hi = Vector3.Max(hi, box.Hi);
            }
        }
        // lo still at MaxValue means no mesh matched, so the raw section is used.
        if (lo.X > hi.X)
        {
            lo = sectionLo;
            hi = sectionHi;
        }
        // Limits the box to a 9 cm window centred on the station.
        lo.Z = MathF.Max(lo.Z, at - 0.045f);
        hi.Z = MathF.Min(hi.Z, at + 0.045f);
        centre = (lo + hi) / 2;
        (fingers, palm) = key.On switch
        {
            InspectHold.Side => (Vector3.UnitY, Vector3.UnitX),
            InspectHold.Top => (Vector3.UnitX, -Vector3.UnitY),
            _ => (Vector3.UnitX, Vector3.UnitY),
        };
        // The gun's back direction is projected into the palm plane. Only when that projection is
        // at least 0.2 long (length² 0.04) do the fingers turn toward it, by the fraction
        // SupportWays[way] of the angle between them: a fraction of 0.5 at 90° apart turns them
        // 45°.
        var back = Vector3.Transform(-Vector3.UnitX, _offGun);
        var flat = back - palm * Vector3.Dot(back, palm);
        if (flat.LengthSquared() > 0.04f)
        {
            var toward = Vector3.Normalize(flat);
            var angle = MathF.Acos(Math.Clamp(Vector3.Dot(fingers, toward), -1f, 1f)) * SupportWays[way];
            var axis = Vector3.Cross(fingers, toward);
            // Parallel or opposite vectors give no rotation axis, so the fingers stay as they are.
            if (axis.LengthSquared() > 1e-6f)
                fingers = Vector3.Normalize(Vector3.Transform(fingers,
                    Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), angle)));
        }
        var extent = (hi - lo) / 2;
        // Span returns Σ extent·|axis component|, the half-width of the box projected onto a
        // tilted axis.
        half = new Vector3(Span(extent, fingers), Span(extent, Vector3.Cross(fingers, palm)), Span(extent, palm));
    }

    int PartsLen => _rig.Parts?.Length ?? 0;

    /// <summary>
    /// Part keys use their part index. Support keys use PartsLen plus the index of the first hand
    /// key with the same Time and On, or -1 if there is none.
    /// </summary>
    int SlotOf(in InspectHandKey key)
    {
        if (!Support(in key)) return key.Part;
        var time = key.Time;
        var on = key.On;
        var index = Array.FindIndex(Motion.Hand, x => x.Time == time && x.On == on);
        return index >= 0 ? PartsLen + index : -1;
    }

    static int Ways(in InspectHandKey key) =>
        key.Clasp && key.Face is InspectFace.Left or InspectFace.Right ? 2 : 1;

    bool ClaspTarget(in InspectHandKey key, out Vector3 centre, out Vector3 fingers, out Vector3 palm,
        out Vector3 half, out int least) =>
        ClaspTarget(in key, SlotOf(in key) is var slot && slot >= 0 && slot < _ways.Length ? _ways[slot] : 0,
            out centre, out fingers, out palm, out half, out least);

    MagClasp? Clasped(int slot)
    {
        var count = PartsLen + Motion.Hand.Length;
        // The arrays are sized once, on the first call, for every part and hand key.
        if (_clasps.Length == 0)
        {
            _clasps = new MagClasp?[count];
            _clasped = new bool[count];
            _ways = new int[count];
        }
        // The flag is set before computing, so a null result is remembered as well.
        if (_clasped[slot]) return _clasps[slot];
        _clasped[slot] = true;
        var index = slot >= PartsLen ? slot - PartsLen : Array.FindIndex(Motion.Hand, x => x.Part == slot);
        if (index < 0) return null;
        var key0 = Motion.Hand[index];
        // Offset and spin are cleared so cached placements can be shared between keys; ClaspAnchor
        // and MagCradle apply them afterwards.
        key0.Offset = default;
        key0.Spin = 0;
        var meshes = _rig.Meshes;
        // Results are cached per meshes array and per (Motion, slot). The Lazy means concurrent
        // callers run Places only once.
        var places = meshes != null
            ? ClaspPlaces.GetOrCreateValue(meshes)
                .GetOrAdd((Motion, slot), _ => new Lazy<(MagClasp, int)[]>(() => Places(slot, key0))).Value
            : Places(slot, key0);
        // Support slots always take the best placement, and part slots take the _rank-th one.
        var rank = slot >= PartsLen ? 0 : _rank;
        if (places.Length <= rank) return null;
        // The stored way is what later ClaspTarget and SupportBox calls read.
        _ways[slot] = places[rank].Item2;
        return _clasps[slot] = places[rank].Item1;
    }

    (MagClasp, int)[] Places(int slot, InspectHandKey key0)
    {
        var support = Support(in key0);
        // Support targets use part -2 in TryPlace instead of a part index.
        var part = support ? -2 : slot;
        Vector3 boxLo, boxHi;
        if (support)
        {
            SupportBox(in key0, float.NaN, out _, out _, out _, out _, out boxLo, out boxHi, -1);
        }
        else
        {
            boxLo = _rig.Parts[part].Lo;
            boxHi = _rig.Parts[part].Hi;
        }
        var tries = new List<(MagClasp, int, Vector3, Vector3, Vector3, Vector3, int)>();
        var way = 0;
        while (ClaspTarget(in key0, way, out var centre, out var fingers, out var palm, out var half, out var least))
        {
            foreach (var clasp in Clasps.GetOrAdd((half, least),
                         k => new Lazy<MagClasp[]>(() => Clasp(k.Item1, k.Item2))).Value)
                tries.Add((clasp, way, centre, fingers, palm, half, least));
            way++;
        }
        var kept = new (MagClasp, int, float, float)?[tries.Count];
        // Each index is written by one task only, so no lock is needed. Rejected tries stay null
        // and OfType drops them.
        Parallel.For(0, tries.Count, n => kept[n] = TryPlace(tries[n], key0, support, part, boxLo, boxHi));
        var placed = kept.OfType<(MagClasp, int, float, float)>();
        // Part placements are ranked by PlaceMissed, then PlaceFingers (highest first), PlaceGap
        // and PlaceTurn. Support placements use SupportGap and then SupportTurn.
        if (!support)
            return placed
                .OrderBy(PlaceMissed)
                .ThenByDescending(PlaceFingers)
                .ThenBy(PlaceGap)
                .ThenBy(PlaceTurn)
                .Select(p => (p.Item1, p.Item2))
                .ToArray();
        return placed
            .OrderBy(SupportGap)
            .ThenBy(SupportTurn)
            .Select(p => (p.Item1, p.Item2))
            .ToArray();
    }

    static void ClaspAnchor(in MagClasp clasp, in InspectHandKey key, Vector3 mc, Vector3 fingers, Vector3 palm,
        Vector3 half, out Vector3 at, out Quaternion turn)
    {
        // At Lean 0 the hand's x axis is -fingers and its y axis is -palm. Lean tilts both within
        // the fingers-palm plane, in degrees.
        var cos = MathF.Cos(clasp.Lean * MathF.PI / 180);
        var sin = MathF.Sin(clasp.Lean * MathF.PI / 180);
        var across = Vector3.Cross(fingers, palm);
        turn = Axes(-fingers * cos + palm * sin, -fingers * sin - palm * cos, across);
        // Maps the hand-local point (−Along−half.X, −Palmward−half.Z, MagHandMiddle) onto the box
        // centre plus the key offset.
        at = mc + fingers * key.Offset.X + across * key.Offset.Y + palm * key.Offset.Z
            - Vector3.Transform(new Vector3(-clasp.Along - half.X, -clasp.Palmward - half.Z, MagHandMiddle), turn);
        if (key.Spin == 0) return;
        var spin = Quaternion.CreateFromAxisAngle(fingers, key.Spin * MathF.PI / 180);
        turn = Quaternion.Normalize(spin * turn);
        // The spin turns about the fingers axis through the box centre, moving the position as
        // well as the rotation.
        at = mc + Vector3.Transform(at - mc, spin);
    }

    static Vector3[] SearchLines(bool thumb)
    {
        var joints = new float[15];
        var line = new Vector3[4];
        var lines = new List<Vector3>();
        if (thumb)
        {
            // The thumb gets 5⁴ = 625 poses, and each adds 4 points.
            for (var spread = 0; spread <= 4; spread++)
            for (var first = 0; first <= 4; first++)
            for (var second = 0; second <= 4; second++)
            for (var third = 0; third <= 4; third++)
            {
                joints[0] = first / 4f;
                joints[1] = second / 4f;
                joints[2] = third / 4f;
                var bend = FingerBend.ByJoints(joints, spread / 4f, 0f);
                InspectHand.Line(0, in bend, line, false);
                lines.AddRange(line);
            }
        }
        else
        {
            // Each of the other four fingers gets 11×11 poses, 484 in all, each adding 4 points.
            for (var finger = 1; finger < 5; finger++)
            for (var root = 0; root <= 10; root++)
            for (var tip = 0; tip <= 10; tip++)
            {
                // Clearing the array leaves only the current finger bent.
                Array.Clear(joints);
                joints[finger * 3] = root / 10f;
                joints[finger * 3 + 1] = tip / 10f;
                // Both tip joints take the same bend.
                joints[finger * 3 + 2] = tip / 10f;
                var bend = FingerBend.ByJoints(joints, 0f, 0f);
                InspectHand.Line(finger, in bend, line, false);
                lines.AddRange(line);
            }
        }
        return lines.ToArray();
    }

    static MagClasp[] Clasp(Vector3 half, int least)
    {
        // The skin point is 1.5 cm below Palm along Y.
        var skin = Palm - Vector3.UnitY * 0.015f;
        var found = new List<MagClasp>[119];
        // Each of the 119 indices writes only its own list, so the parallel loop needs no lock.
        Parallel.For(0, found.Length, way => found[way] = ClaspWay(way, half, least, skin));
        return found.SelectMany(f => f).OrderByDescending(c => c.Score).ToArray();
    }

    /// <summary>
    /// CreateFromRotationMatrix expects orthonormal rows; normalizing removes rounding drift in the
    /// quaternion.
    /// </summary>
    static Quaternion Axes(Vector3 x, Vector3 y, Vector3 z) =>
        Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(
            // Rows, not columns: the axes are written as the matrix's rows.
            new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
}

/*
 * Poses the hand keys and the gun's parts over time. A part's transform comes from its own keyed
 * turn and offset, from its parent chain, and, for carried keys, from a placement in the camera
 * view. A hand key is placed according to its hold. Several passes precompute per-key and
 * per-frame tables: segment crossings, ride holds, ride ends, carry corrections and cached carry
 * rolls. PartWorld reads the carry correction table through CarryFixed, so CarryFix has to fill it
 * before those corrections appear; while the table is empty, poses come out uncorrected.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ForgeSkin.Format;

public sealed partial class InspectLook
{
    /// <summary>
    /// For each adjacent pair of hand keys that has a hold on at least one side and doesn't ride a
    /// part, it samples the pair's midpoint and places both keys. It moves the two points into gun
    /// space and flags the pair when the straight segment between them passes through the rig box.
    /// The last entry is never written and stays false.
    /// </summary>
    void Around()
    {
        InspectHandKey[] hand = Motion.Hand;
        _around = new bool[hand.Length];
        Vector3 centre = _rig.Centre;
        Vector3 extents = _rig.Extents;
        // The off-hand rest position and rotation are expressed relative to the gun, so they can
        // be re-attached to the animated gun pose at any time.
        Vector3 offInGun = Vector3.Transform(_rig.OffAt - _rig.GunAt, Quaternion.Inverse(_rig.Gun));
        Quaternion offTurn = Quaternion.Inverse(_rig.Gun) * _rig.Off;
        for (int key = 0; key + 1 < hand.Length; key++)
        {
            if ((hand[key].On == default && hand[key + 1].On == default) || Rides(key))
                continue;
            // This is the midpoint in scaled time. For example, keys at 1 and 2 with Slow 2 give
            // 3.
            float time = (hand[key].Time + hand[key + 1].Time) / 2f * Slow;
            GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 gunAt, out Quaternion gun, out _);
            // The off hand's rest offset follows the gun. Grip keys are placed here.
            Vector3 liveAt = gunAt + Vector3.Transform(offInGun, gun);
            Place(key, time, 1f, gunAt, gun, liveAt, gun * offTurn, out Vector3 from, out _);
            Place(key + 1, time, 1f, gunAt, gun, liveAt, gun * offTurn, out Vector3 to, out _);
            Quaternion inverse = Quaternion.Inverse(gun);
            // Both box faces are pulled in by 0.005, so a segment that only grazes the surface
            // isn't flagged.
            _around[key] = Crosses(Vector3.Transform(from - gunAt, inverse), Vector3.Transform(to - gunAt, inverse),
                centre - extents + new Vector3(0.005f), centre + extents - new Vector3(0.005f));
        }
    }

    /// <summary>
    /// True when this key and the next sit on the same part (index 0 or more) and the next key
    /// isn't a regrip. The last key never rides.
    /// </summary>
    bool Rides(int key) => key + 1 < Motion.Hand.Length && Motion.Hand[key].Part >= 0
        && Motion.Hand[key].Part == Motion.Hand[key + 1].Part && !Motion.Hand[key + 1].Regrip;

    /// <summary>
    /// Moves the hand between two keys on one part by s while keeping the palm outside the part's
    /// box. Surface gives the distance from the box centre to its face along a unit direction. Off
    /// gives how far a palm sits beyond that face, at least 0.015. The palm direction is a lerp of
    /// the two normalized end directions.
    /// </summary>
    void Regrip(int from, int to, float s, float time, float weight, Vector3 gunAt, Quaternion gun, out Vector3 at, out Quaternion turn)
    {
        int part = Motion.Hand[from].Part;
        InspectPartRig rig = _rig.Parts[part];
        Vector3 centre = (rig.Lo + rig.Hi) / 2f;
        Vector3 half = Vector3.Max((rig.Hi - rig.Lo) / 2f, new Vector3(0.0001f));
        float Surface(Vector3 p) => MathF.Min(half.X / MathF.Max(MathF.Abs(p.X), 0.0001f),
            MathF.Min(half.Y / MathF.Max(MathF.Abs(p.Y), 0.0001f), half.Z / MathF.Max(MathF.Abs(p.Z), 0.0001f)));
        float Off(Vector3 held) => MathF.Max(0.015f, held.Length() - Surface(Vector3.Normalize(held)));
        Quaternion grip = Quaternion.Slerp(_hand[from], _hand[to], s);
        Vector3 start = _handAt[from] + Vector3.Transform(Palm, _hand[from]) - centre;
        Vector3 end = _handAt[to] + Vector3.Transform(Palm, _hand[to]) - centre;
        Vector3 direction = Vector3.Normalize(Vector3.Lerp(Vector3.Normalize(start), Vector3.Normalize(end), s));
        float startOff = Off(start);
        float endOff = Off(end);
        // The gap eases from the smaller end by s·√s. For example, startOff 0.02, endOff 0.1 and s
        // 0.25 give 0.02 + 0.08·0.125 = 0.03.
        Vector3 palm = centre + direction * (Surface(direction) + (startOff <= endOff
            ? startOff + (endOff - startOff) * s * MathF.Sqrt(s)
            : endOff + (startOff - endOff) * (1f - s) * MathF.Sqrt(1f - s)));
        PartWorld(part, time, weight, out Quaternion partTurn, out Vector3 partAt);
        // Subtracting the grip-rotated Palm offset gives the hand origin in part space. The part
        // pose and then the gun pose carry that origin into world space.
        at = gunAt + Vector3.Transform(Vector3.Transform(palm - Vector3.Transform(Palm, grip), partTurn) + partAt, gun);
        turn = gun * partTurn * grip;
    }

    /// <summary>
    /// The result is 1 when both bracketing part keys are carried and 0 when neither is. Otherwise
    /// it is a linear share; for example, only the `to` key carried with s 0.3 gives 0.3.
    /// </summary>
    float CarriedShare(int part, float time)
    {
        Motion.PartSpan(part, time / Slow, out int from, out int to, out float s);
        InspectPartKey[] keys = Motion.Parts[part].Keys;
        return (keys[from].Carry.HasValue ? 1f - s : 0f) + (keys[to].Carry.HasValue ? s : 0f);
    }

    /// <summary>
    /// Runs a slab test of segment p→q against the open box lo..hi. It returns false when either
    /// endpoint is strictly inside, so only segments that pass fully through the box count. The hit
    /// interval starts as [0,1] and is narrowed on each axis.
    /// </summary>
    static bool Crosses(Vector3 p, Vector3 q, Vector3 lo, Vector3 hi)
    {
        static bool Inside(Vector3 v, Vector3 min, Vector3 max) =>
            v.X > min.X && v.Y > min.Y && v.Z > min.Z && v.X < max.X && v.Y < max.Y && v.Z < max.Z;
        static float Axis(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

        if (Inside(p, lo, hi) || Inside(q, lo, hi))
            return false;
        float enter = 0f;
        float leave = 1f;
        for (int axis = 0; axis < 3; axis++)
        {
            float start = Axis(p, axis);
            float delta = Axis(q, axis) - start;
            float min = Axis(lo, axis);
            float max = Axis(hi, axis);
            // On an axis the segment is parallel to, a start point outside that slab means the
            // segment can never enter the box.
            if (MathF.Abs(delta) < 1e-9f)
            {
                if (start < min || start > max)
                    return false;
            }
            else
            {
                float near = (min - start) / delta;
                float far = (max - start) / delta;
                if (near > far)
                    (near, far) = (far, near);
                enter = MathF.Max(enter, near);
                leave = MathF.Min(leave, far);
                // An empty interval means the segment misses the box.
                if (enter > leave)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A Grip key follows the live off-hand pose. An Away key uses its stored pose unchanged. An
    /// Open key is taken relative to HeldAt and HeldTurn. Any other hold is gun-relative, and a key
    /// on a part is first carried along with that part.
    /// </summary>
    void Place(int key, float time, float weight, Vector3 gunAt, Quaternion gun, Vector3 liveAt, Quaternion live, out Vector3 at, out Quaternion turn)
    {
        InspectHandKey hand = Motion.Hand[key];
        switch (hand.On)
        {
            case InspectHold.Grip:
                at = liveAt;
                turn = live;
                return;
            case InspectHold.Away:
                at = _handAt[key];
                turn = _hand[key];
                return;
            case InspectHold.Open:
                at = HeldAt + Vector3.Transform(_handAt[key], HeldTurn);
                turn = HeldTurn * _hand[key];
                return;
            default:
            {
                Vector3 place = _handAt[key];
                Quaternion held = _hand[key];
                if (hand.Part >= 0)
                    WithPart(key, time, weight, ref place, ref held);
                at = gunAt + Vector3.Transform(place, gun);
                turn = gun * held;
                return;
            }
        }
    }

    /// <summary>
    /// For parts whose Symmetry is under 360, the part's own-turn sample time is clamped to the run
    /// of riding keys that contains this key. The run is found by walking back while the previous
    /// key rides and forward while the current key rides. The full time still drives the parent and
    /// carry terms.
    /// </summary>
    void WithPart(int key, float time, float weight, ref Vector3 place, ref Quaternion held)
    {
        int part = Motion.Hand[key].Part;
        float own = time;
        if (Motion.Parts[part].Symmetry < 360f)
        {
            int first = key;
            int last = key;
            while (first > 0 && Rides(first - 1))
                first--;
            while (Rides(last))
                last++;
            own = Math.Clamp(time, Motion.Hand[first].Time * Slow, Motion.Hand[last].Time * Slow);
        }
        PartWorld(part, time, weight, out Quaternion turn, out Vector3 at, 0, own);
        place = Vector3.Transform(place, turn) + at;
        held = turn * held;
    }

    /// <summary>
    /// It takes the part pose and, when the carry table has an entry for this part at this time,
    /// rotates the result about the stored palm by the correction, scaled by weight. The correction
    /// is conjugated by _poseTurn, and the pivot is moved by _poseAt, so the rotation acts in the
    /// same space as PartPose's result.
    /// </summary>
    void PartWorld(int part, float time, float weight, out Quaternion r, out Vector3 t, int depth = 0, float own = float.NaN)
    {
        PartPose(part, time, weight, out r, out t, depth, float.IsNaN(own) ? time : own);
        if (!CarryFixed(part, time, out Quaternion fix, out Vector3 palm))
            return;
        Quaternion poseInverse = Quaternion.Inverse(_poseTurn);
        Quaternion turn = Quaternion.Slerp(Quaternion.Identity, Quaternion.Normalize(poseInverse * fix * _poseTurn), weight);
        Vector3 pivot = Vector3.Transform(palm - _poseAt, poseInverse);
        r = Quaternion.Normalize(turn * r);
        t = Vector3.Transform(t - pivot, turn) + pivot;
    }

    /// <summary>
    /// For the first key of each riding run, it samples 0.0001 after the key time, poses the gun
    /// and off hand, and places the hand key. It then stores the off-hand offset and rotation in
    /// that placed hand's frame. Later keys of the run copy that entry, and non-riding keys get
    /// zero and identity. _takingHold is set only while this loop runs.
    /// </summary>
    void RideHolds()
    {
        var holds = new (Vector3, Quaternion)[Motion.Hand.Length];
        Quaternion gunInverse = Quaternion.Inverse(_rig.Gun);
        _takingHold = true;
        for (int key = 0; key < holds.Length; key++)
        {
            holds[key] = (Vector3.Zero, Quaternion.Identity);
            if (!Rides(key))
                continue;
            if (key > 0 && Rides(key - 1))
            {
                holds[key] = holds[key - 1];
                continue;
            }
            float time = Motion.Hand[key].Time * Slow + 0.0001f;
            GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 gunAt, out Quaternion gun, out _);
            OffPose(time, gunAt, gun, out Vector3 offAt, out Quaternion off);
            GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out gunAt, out gun, out _);
            Place(key, time, 1f, gunAt, gun, gunAt + Vector3.Transform(Vector3.Transform(_rig.OffAt - _rig.GunAt, gunInverse), gun),
                gun * gunInverse * _rig.Off, out Vector3 at, out Quaternion turn);
            Quaternion inverse = Quaternion.Inverse(turn);
            // The offset is measured from _off.Within(at), not from the raw hand position.
            holds[key] = (Vector3.Transform(offAt - _off.Within(at), inverse), Quaternion.Normalize(inverse * off));
        }
        _takingHold = false;
        _rideHold = holds;
    }

    /// <summary>
    /// At a key where riding stops, OffGap sampled from just before to just after the key goes to
    /// leave[key]. Where riding starts, the reversed sample goes to enter[key - 1]. The first and
    /// last keys are skipped, so their entries keep default values.
    /// </summary>
    void RideEnds()
    {
        var leave = new (Vector3, Quaternion)[Motion.Hand.Length];
        var enter = new (Vector3, Quaternion)[Motion.Hand.Length];
        for (int key = 1; key + 1 < leave.Length; key++)
        {
            float time = Motion.Hand[key].Time * Slow;
            if (Rides(key - 1) && !Rides(key))
                leave[key] = OffGap(time - 0.0001f, time + 0.0001f);
            if (!Rides(key - 1) && Rides(key))
                enter[key - 1] = OffGap(time + 0.0001f, time - 0.0001f);
        }
        _leave = leave;
        _enter = enter;
    }

    /// <summary>
    /// Gives how strongly a part counts as held. It takes the larger of its carried share and a
    /// ramp on how far its box centre has moved from rest. The ramp is 0 at TossKnee and 1 at
    /// TossKnee + 0.02, so a move of TossKnee + 0.01 gives 0.5.
    /// </summary>
    float Held(int part, float time)
    {
        PartPose(part, time, 1f, out Quaternion r, out Vector3 t, 0, time);
        Vector3 centre = (_rig.Parts[part].Lo + _rig.Parts[part].Hi) / 2f;
        return MathF.Max(CarriedShare(part, time),
            Math.Clamp((Vector3.Distance(Vector3.Transform(centre, r) + t, centre) - TossKnee) / 0.02f, 0f, 1f));
    }

    /// <summary>
    /// Builds a 60-per-second table of carry corrections. The first pass records, for riding and
    /// held frames, the rotation from _carryWanted to _carryLimited scaled by _carryHeld, along
    /// with _carryPalm. The second pass fills frames just outside a riding run by blending toward a
    /// recorded neighbour. Frames with Part -1 carry no correction.
    /// </summary>
    void CarryFix()
    {
        const float step = 1f / 60;
        // For example, Seconds 2 gives 120 + 2 = 122 entries.
        var fix = new (int Part, Quaternion Turn, Vector3 Palm)[(int)(Seconds / step) + 2];
        for (int frame = 0; frame < fix.Length; frame++)
        {
            float time = frame * step;
            fix[frame] = (-1, Quaternion.Identity, Vector3.Zero);
            Motion.HandSpan(time / Slow, out int key, out _, out _);
            if (!Rides(key) || Held(Motion.Hand[key].Part, time) <= 0f)
                continue;
            GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 gunAt, out Quaternion gun, out _);
            _carryHeld = 0f;
            // OffPose is called here only for the _carryHeld, _carryLimited, _carryWanted and
            // _carryPalm values it leaves behind. _carryHeld was reset just before, so a zero
            // means no correction this frame.
            OffPose(time, gunAt, gun, out _, out _);
            if (_carryHeld <= 0f)
                continue;
            Quaternion turn = Quaternion.Slerp(Quaternion.Identity, Quaternion.Normalize(_carryLimited * Quaternion.Inverse(_carryWanted)), _carryHeld);
            // The rotation is stored with a non-negative W, so it keeps one sign from frame to
            // frame.
            fix[frame] = (Motion.Hand[key].Part, turn.W < 0f ? -turn : turn, _carryPalm);
        }

        // These are the indices of recorded frames in ascending order, searched below for the
        // nearest recorded frame on either side.
        int[] held = fix.Select((entry, frame) => entry.Part >= 0 ? frame : -1).Where(frame => frame >= 0).ToArray();
        for (int frame = 0; frame < fix.Length; frame++)
        {
            float time = frame * step;
            Motion.HandSpan(time / Slow, out int from, out int to, out float s);
            bool after = from > 0 && Rides(from - 1);
            // Only frames between two different keys are handled, where the current key doesn't
            // ride but the previous key or the next key does.
            if (from == to || Rides(from) || !(after || Rides(to)))
                continue;
            int part = after ? Motion.Hand[from - 1].Part : Motion.Hand[to].Part;
            if (Held(part, time) <= 0f)
                continue;
            // When leaving a run, the last recorded frame before this one is used. When entering a
            // run of the same part, the first recorded frame after it is used.
            int before = after ? Array.FindLast(held, f => f < frame) : -1;
            int next = Rides(to) && Motion.Hand[to].Part == part ? Array.Find(held, f => f > frame) : -1;
            (Quaternion, Vector3)? leaving = before < 0 || fix[before].Part != part || !(Motion.Hand[from].Time * Slow - before * step <= 2 * step)
                ? null : (fix[before].Turn, fix[before].Palm);
            (Quaternion, Vector3)? entering = next <= 0 || fix[next].Part != part || !(next * step - Motion.Hand[to].Time * Slow <= 2 * step)
                ? null : (fix[next].Turn, fix[next].Palm);
            // A recorded correction is reused only if it belongs to this part and lies within two
            // frames of the key boundary. If only one side exists, the other side is identity with
            // the same palm, so the correction fades in or out by s across the span.
            if (leaving is null && entering is null)
                continue;
            (Quaternion fromTurn, Vector3 fromPalm) = leaving ?? (Quaternion.Identity, entering!.Value.Item2);
            (Quaternion toTurn, Vector3 toPalm) = entering ?? (Quaternion.Identity, fromPalm);
            fix[frame] = (part, Quaternion.Slerp(fromTurn, toTurn, s), Vector3.Lerp(fromPalm, toPalm, s));
        }
        _carryFix = fix;
    }

    /// <summary>
    /// Samples the table linearly at time·60, clamped so index + 1 stays in range; for example,
    /// time 0.51 gives frame 30.6, index 30 and s 0.6. A neighbour that belongs to another part
    /// adds an identity turn, and its palm is ignored. It returns false when the table is empty or
    /// neither neighbour is this part.
    /// </summary>
    bool CarryFixed(int part, float time, out Quaternion turn, out Vector3 palm)
    {
        const float step = 1f / 60;
        turn = Quaternion.Identity;
        palm = Vector3.Zero;
        if (_carryFix.Length == 0)
            return false;
        float frame = Math.Clamp(time / step, 0f, _carryFix.Length - 1.001f);
        int index = (int)frame;
        var before = _carryFix[index];
        var after = _carryFix[index + 1];
        if (before.Item1 != part && after.Item1 != part)
            return false;
        float s = frame - index;
        Quaternion fromTurn = before.Item1 == part ? before.Item2 : Quaternion.Identity;
        Quaternion toTurn = after.Item1 == part ? after.Item2 : Quaternion.Identity;
        turn = Quaternion.Slerp(fromTurn, toTurn, s);
        palm = before.Item1 != part ? after.Item3 : after.Item1 != part ? before.Item3 : Vector3.Lerp(before.Item3, after.Item3, s);
        return true;
    }

    /// <summary>
    /// When neither bracketing key is carried, the part uses its own keyed pose at time `own` and
    /// then its parent chain. Otherwise both keys are posed, the box centre's position is lerped
    /// and the rotation slerped, and both are weighted against rest.
    /// </summary>
    void PartPose(int part, float time, float weight, out Quaternion r, out Vector3 t, int depth, float own)
    {
        InspectPart motion = Motion.Parts[part];
        Motion.PartSpan(part, time / Slow, out int from, out int to, out float s);
        if (!motion.Keys[from].Carry.HasValue && !motion.Keys[to].Carry.HasValue)
        {
            InspectPartKey key = Motion.PartAt(part, own / Slow);
            Own(part, in key, weight, out r, out t);
            Parent(part, time, weight, depth, ref r, ref t);
            return;
        }
        KeyPose(part, from, time, depth, out Quaternion fromTurn, out Vector3 fromAt);
        KeyPose(part, to, time, depth, out Quaternion toTurn, out Vector3 toAt);
        Vector3 centre = (_rig.Parts[part].Lo + _rig.Parts[part].Hi) / 2f;
        Vector3 moved = Vector3.Lerp(Vector3.Transform(centre, fromTurn) + fromAt, Vector3.Transform(centre, toTurn) + toAt, s);
        r = Quaternion.Slerp(Quaternion.Identity, Quaternion.Slerp(fromTurn, toTurn, s), weight);
        // t is solved so that r applied to centre, plus t, lands on lerp(centre, moved, weight).
        t = Vector3.Lerp(centre, moved, weight) - Vector3.Transform(centre, r);
    }

    /// <summary>
    /// Follow takes precedence over the rig's Under parent. Recursion stops once depth exceeds 8,
    /// which bounds the chain even if parents loop.
    /// </summary>
    void Parent(int part, float time, float weight, int depth, ref Quaternion r, ref Vector3 t)
    {
        int parent = Motion.Parts[part].Follow >= 0 ? Motion.Parts[part].Follow : _rig.Parts[part].Under;
        if (parent < 0 || depth > 8)
            return;
        PartWorld(parent, time, weight, out Quaternion turn, out Vector3 at, depth + 1);
        r = turn * r;
        t = Vector3.Transform(t, turn) + at;
    }

    /// <summary>
    /// Poses the part exactly at one key. A carried key uses its view placement. Otherwise the
    /// key's turn from Turns[key] is applied at full weight, then the parent pose at `time`.
    /// </summary>
    void KeyPose(int part, int key, float time, int depth, out Quaternion r, out Vector3 t)
    {
        InspectPartKey step = Motion.Parts[part].Keys[key];
        if (step.Carry.HasValue)
        {
            Carried(part, key, out r, out t);
            return;
        }
        var bare = new InspectPartKey(step.Time, step.Move, step.Out, Motion.Parts[part].Turns[key], step.Show, false, default, 0f, null, null, step.Clear);
        Own(part, in bare, 1f, out r, out t);
        Parent(part, time, 1f, depth, ref r, ref t);
    }

    /// <summary>
    /// The rotation is about the part axis through the pivot, and the offset is Move plus (Out +
    /// Clear·length) along Down, all scaled by weight. length is the box extent along Down. Weight
    /// blends the turn from the nearest multiple of Symmetry, not from zero. For example, Symmetry
    /// 90, Turn 100 and weight 0.5 give rest 90 and angle 95.
    /// </summary>
    void Own(int part, in InspectPartKey key, float weight, out Quaternion r, out Vector3 t)
    {
        InspectPartRig rig = _rig.Parts[part];
        float length = Vector3.Dot(Vector3.Abs(rig.Hi - rig.Lo), Vector3.Abs(rig.Down));
        float symmetry = Motion.Parts[part].Symmetry;
        float rest = MathF.Round(key.Turn / symmetry) * symmetry;
        r = Quaternion.CreateFromAxisAngle(Motion.Parts[part].Axis, (rest + (key.Turn - rest) * weight) * MathF.PI / 180f);
        t = rig.Pivot - Vector3.Transform(rig.Pivot, r) + (key.Move + (key.Out + key.Clear * length) * rig.Down) * weight;
    }

    /// <summary>
    /// Converts the view placement into pose space using the inverses of _poseTurn and _poseAt.
    /// </summary>
    void Carried(int part, int key, out Quaternion r, out Vector3 t)
    {
        CarriedInView(part, Motion.Parts[part].Keys[key].Carry.Value, CarryRoll(part, key), out Quaternion turn, out Vector3 at);
        Quaternion poseInverse = Quaternion.Inverse(_poseTurn);
        r = Quaternion.Normalize(poseInverse * turn);
        t = Vector3.Transform(at - _poseAt, poseInverse);
    }

    /// <summary>
    /// carry.At is treated as a screen coordinate, scaled by TanHalf and Aspect into a view ray.
    /// The part's up axis is tipped by Tip degrees from facing back along the ray toward screen-up.
    /// Roll then sets the forward direction in the view XY plane. The rest frame is forward Z with
    /// up opposite Down.
    /// </summary>
    void CarriedInView(int part, InspectCarry carry, float roll, out Quaternion turn, out Vector3 at)
    {
        Quaternion Frame(Vector3 forward, Vector3 up)
        {
            Vector3 flat = forward - up * Vector3.Dot(forward, up);
            // When forward is parallel to up, forward falls back to the cross of up with Y, so
            // Look gets a usable direction.
            if (flat.LengthSquared() < 1e-6f)
                flat = Vector3.Cross(up, Vector3.UnitY);
            return Look(flat, up);
        }

        InspectPartRig rig = _rig.Parts[part];
        Vector3 centre = (rig.Lo + rig.Hi) / 2f;
        Vector3 ray = Vector3.Normalize(new Vector3(carry.At.X * _rig.TanHalf * _rig.Aspect, carry.At.Y * _rig.TanHalf, 1f));
        Quaternion rest = Frame(Vector3.UnitZ, Vector3.Normalize(-rig.Down));
        Vector3 up = Vector3.Normalize(Vector3.UnitY - ray * ray.Y);
        Vector3 axis = -ray * MathF.Cos(carry.Tip * MathF.PI / 180f) + up * MathF.Sin(carry.Tip * MathF.PI / 180f);
        Quaternion view = Frame(new Vector3(MathF.Cos(roll * MathF.PI / 180f), MathF.Sin(roll * MathF.PI / 180f), 0f), axis);
        turn = Quaternion.Normalize(view * Quaternion.Inverse(rest));
        // Subtracting the rotated centre puts the box centre, not the part origin, on the ray at
        // distance Dist.
        at = ray * carry.Dist - Vector3.Transform(centre, turn);
    }

    /// <summary>
    /// Results are cached per part and key, with NaN meaning not yet computed; the cache is sized
    /// from Motion.Parts on first use. If the hand key at the carry time is on another part, the
    /// authored roll is used. Otherwise 24 rolls are tried and the one with the lowest off-hand
    /// cost is kept.
    /// </summary>
    float CarryRoll(int part, int key)
    {
        InspectPartKey step = Motion.Parts[part].Keys[key];
        InspectCarry carry = step.Carry.Value;
        if (_carryRolls.Length == 0)
            _carryRolls = Motion.Parts.Select(p => Enumerable.Repeat(float.NaN, p.Keys.Length).ToArray()).ToArray();
        if (!float.IsNaN(_carryRolls[part][key]))
            return _carryRolls[part][key];
        Motion.HandSpan(step.Time, out int hand, out _, out _);
        if (Motion.Hand[hand].Part != part)
            return _carryRolls[part][key] = carry.Roll;
        float best = carry.Roll;
        float bestCost = float.MaxValue;
        for (int i = 0; i < 24; i++)
        {
            // Offsets in steps run 0, -1, +1, -2, +2 and so on, ending at -12.
            float roll = carry.Roll + (i + 1) / 2 * CarryRollStep * (i % 2 == 0 ? 1f : -1f);
            CarriedInView(part, carry, roll, out Quaternion turn, out Vector3 place);
            Quaternion grip = turn * _hand[hand];
            Vector3 within = _off.Within(place + Vector3.Transform(_handAt[hand], turn));
            float cost = float.MaxValue;
            for (float fold = -20f; fold <= WristFold; fold += 10f)
                cost = MathF.Min(cost, _off.Past(within, grip, fold) + SwivelCost * MathF.Abs(fold));
            // A candidate replaces the current best only when it is at least 0.5 cheaper. Near
            // ties therefore keep the earlier candidate, which is closer to the authored roll.
            if (cost < bestCost - 0.5f)
            {
                bestCost = cost;
                best = roll;
            }
        }
        return _carryRolls[part][key] = best;
    }

    /// <summary>
    /// Gives the part's world pose, expressed relative to its rig parent's world pose when the part
    /// doesn't Follow another part. The part is shown when Show scaled by weight reaches 0.5.
    /// </summary>
    public void PartDelta(int part, float time, float weight, out Quaternion r, out Vector3 t, out bool show)
    {
        PartWorld(part, time, weight, out r, out t);
        int under = _rig.Parts[part].Under;
        if (Motion.Parts[part].Follow < 0 && under >= 0)
        {
            PartWorld(under, time, weight, out Quaternion turn, out Vector3 at);
            Quaternion inverse = Quaternion.Inverse(turn);
            r = Quaternion.Normalize(inverse * r);
            t = Vector3.Transform(t - at, inverse);
        }
        show = Motion.PartAt(part, time / Slow).Show * weight >= 0.5f;
    }

    /// <summary>
    /// Returns the first point of the finger line at zero bend.
    /// </summary>
    static Vector3 Knuckle(int finger)
    {
        Span<Vector3> line = stackalloc Vector3[4];
        InspectHand.Line(finger, 0f, line, false);
        return line[0];
    }

    /// <summary>
    /// Returns the midpoint of the finger line's last segment, between points 2 and 3, at the given
    /// bend.
    /// </summary>
    static Vector3 LastBone(int finger, float bend)
    {
        Span<Vector3> line = stackalloc Vector3[4];
        InspectHand.Line(finger, bend, line, false);
        return (line[2] + line[3]) / 2f;
    }
}

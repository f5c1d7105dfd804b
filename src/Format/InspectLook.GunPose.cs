/*
 * Builds an inspection look from a motion and a measured rig, then checks it. The constructor
 * brings the rig's grip, off hand and trigger into the gun's own space and anchors each hand key.
 * It solves a pose, view and swivel for every gun key that is not a rest, picks a bow for each
 * span that breaks, runs the bake steps, then scans the cycle every 60th of a second for the first
 * broken rule. Breaks tests framing against the rig's own shot and each arm's reach, and Wrings
 * tests wrist and elbow turns frame to frame. Both read HeldAt and HeldTurn, which GunPose writes
 * through Posed, so GunPose must be called first at each moment.
 */
using System.Numerics;
using ForgeVisual;

namespace ForgeSkin.Format;

/// <summary>How those keys look: each gun pose reduced to the one view the handling intended, each
/// arm pose to the right convention, and each moment to the shape the fingers keep through it.</summary>
public sealed partial class InspectLook
{
    /// <summary>
    /// The twirl axis and its perpendicular in the gun's space; the constructor may lay both along
    /// the grip's own X direction.
    /// </summary>
    private readonly Vector3 _spin = Vector3.UnitX;
    private readonly Vector3 _spinUp = Vector3.UnitY;
    /// <summary>
    /// One note per support hand key that keeps a plain hold because no clasp shape was found for
    /// it.
    /// </summary>
    private readonly List<string> _unwrapped = [];
    private Quaternion _poseTurn = Quaternion.Identity;
    /// <summary>
    /// Starts as NaN, so a reader can tell an index bend that was never set.
    /// </summary>
    public float IndexBend { get; private set; } = float.NaN;
    private float[] _offSwivels = [];
    private float[] _handPress = [];
    private float[] _handPressed = [];
    private float[] _handSunk = [];
    private (Quaternion, Vector3)[] _handMoved = [];
    private bool[] _around = [];
    private (int, Quaternion, Vector3)[] _carryFix = [];
    private (Vector3, Quaternion)[] _rideHold = [];
    private (Vector3, Quaternion)[] _leave = [];
    private (Vector3, Quaternion)[] _enter = [];
    private float[][] _carryRolls = [];
    private MagClasp?[] _clasps = [];
    private bool[] _clasped = [];
    private Quaternion _offGun = Quaternion.Identity;
    private float[] _supportZ = [];
    /// <summary>
    /// Indices below PartsLen name parts, and PartsLen plus i names hand key i.
    /// </summary>
    private readonly IReadOnlySet<int> _dropped = new HashSet<int>();
    private int[] _ways = [];
    private FingerBend?[] _held = [];
    /// <summary>
    /// Defaults to a 30th of a second; the constructor drops it to a 120th when any hand key has a
    /// clasp shape.
    /// </summary>
    public float FingerRate { get; private set; } = 1f / 30f;
    private FingerBend[] _offBend = [];
    private FingerBend[] _gripBend = [];
    private float[] _offWeight = [];
    private float[] _gripWeight = [];
    private float[] _indexWeight = [];
    private float[] _indexBend = [];

    private InspectLook(InspectMotion motion, in InspectRig rig, bool clasp, int rank,
        IReadOnlySet<int> dropped, float backRate = FingerBack)
    {
        _clasp = clasp; _rank = rank; _dropped = dropped; _backRate = backRate;
        Motion = motion; _feel = rig.Feel;
        // A Slow that is zero or negative falls back to 1, so key times scaled by Slow are never
        // collapsed or reversed.
        Slow = rig.Feel.Slow > 0f ? rig.Feel.Slow : 1f;
        Cues = motion.Cues(Slow);
        InspectGunKey[] g = motion.Gun;
        View = new float[g.Length]; Swivel = new float[g.Length]; KeyHeldBack = new float[g.Length];
        _gunAt = new Vector3[g.Length]; _gun = new Quaternion[g.Length]; _wrist = new Quaternion[g.Length];

        // Rig poses are in world space; the inverse gun turn expresses the grip's offset and turn
        // relative to the gun, so they ride with any later gun pose.
        Quaternion inv = Quaternion.Inverse(rig.Gun);
        _gripAt = Vector3.Transform(rig.GripAt - rig.GunAt, inv);
        _grip = inv * rig.Grip;
        _heldGripAt = _gripAt;
        _centre = rig.Centre;
        _trigger = Trigger(rig, _gripAt, _grip);
        _rig = rig;
        if (motion.FromHold)
        {
            Vector3 flat = Vector3.Transform(Vector3.UnitX, _grip);
            // The grip's X axis only sets the twirl plane when its flat part is long enough:
            // squared length above 0.04 means above 0.2. For flat (0.6, 0.8, 0.1) the sum is 1.0,
            // so spin becomes (0.6, 0.8, 0) and spinUp becomes (-0.8, 0.6, 0), a quarter turn
            // about Z.
            if (flat.X * flat.X + flat.Y * flat.Y > 0.04f)
            {
                _spin = Vector3.Normalize(new Vector3(flat.X, flat.Y, 0f));
                _spinUp = Vector3.Normalize(new Vector3(-flat.Y, flat.X, 0f));
            }
        }
        _keyGripAt = new Vector3[g.Length];
        // Stock keys move the grip only when the box's rear face lies more than StockBehind behind
        // it. The grip is then raised by StockRaise and slid a StockShare fraction of the way back
        // toward that face; otherwise it stays put.
        float rear = rig.Centre.Z - rig.Extents.Z;
        Vector3 atStock = rear < _gripAt.Z - StockBehind
            ? _gripAt with { Y = _gripAt.Y + StockRaise, Z = _gripAt.Z + (rear - _gripAt.Z) * StockShare }
            : _gripAt;
        for (int i = 0; i < g.Length; i++)
        {
            _keyGripAt[i] = g[i].Hold == InspectGrip.Stock ? atStock : _gripAt;
        }
        // A null rig parts array counts as zero parts, so a motion with parts and a rig without
        // them throws.
        if (motion.Parts.Length != 0 && rig.Parts?.Length != motion.Parts.Length)
        {
            throw new ArgumentException($"inspect {motion.Id}: the rig measured {rig.Parts?.Length ?? 0} parts " +
                                        $"of {motion.Parts.Length}");
        }
        _off = rig.OffArm;
        _arm = rig.GripArm;
        InspectHandKey[] hand = motion.Hand;
        _handAt = new Vector3[hand.Length]; _hand = new Quaternion[hand.Length];
        Vector3 offAtGun = Vector3.Transform(rig.OffAt - rig.GunAt, inv);
        Quaternion offGun = inv * rig.Off;
        _offAtGun = offAtGun; _offGun = offGun;
        _supportZ = new float[hand.Length];
        for (int i = 0; i < hand.Length; i++)
        {
            Anchor(hand[i], rig, offAtGun, offGun, out _handAt[i], out _hand[i]);
        }
        // Each hand key's clasp shape, or null where ClaspOf finds no clasp.
        _held = hand.Select(h =>
        {
            MagClasp? c = ClaspOf(h);
            return c?.Shape;
        }).ToArray();
        for (int i = 0; i < hand.Length; i++)
        {
            // Only support keys that are neither dropped nor clasped are noted.
            if (Support(hand[i]) && !_dropped.Contains(PartsLen + i) && _held[i] is null)
            {
                _unwrapped.Add($"the hand {hand[i].On.ToString().ToLowerInvariant()} the gun at " +
                               $"{hand[i].Time:0.00} s keeps its plain hold: no clasp lays the thumb on one " +
                               "side of the gun there and three fingers on the other, clear of its meshes");
            }
        }
        if (_held.Any(h => h.HasValue)) FingerRate = 1f / 120f;
        if (_clasp)
        {
            // Only checked with clasping on: the first key holding a magazine by its side or by
            // clasp whose part has no clasp sets MagNote.
            int bank = Array.FindIndex(hand, h => (MagSide(h) || h.Clasp) && Clasped(h.Part) is null);
            if (bank >= 0)
            {
                MagNote = $"no clasp of the magazine held by its side at {hand[bank].Time:0.00} s lays " +
                          "the thumb's pad on one face and three fingers' on the other; it is pinched instead";
            }
        }
        // which way the off palm presses, learned once from where this mesh sits against the held gun,
        // so a motion that never grips something solid still rests the palm against it
        Vector3 towards = rig.Centre - offAtGun;
        // The gun centre's direction from the off hand, flattened to XY and then carried into the
        // off hand's own frame, so it turns with the hand.
        _palmFaces = Vector3.Transform(Vector3.Normalize(new Vector3(towards.X, towards.Y, 0f)),
            Quaternion.Inverse(offGun));
        // Every part starts unmoved, so the sink and gap measures below see the parts where the
        // rig measured them.
        _handMoved = new (Quaternion, Vector3)[motion.Parts.Length];
        Array.Fill(_handMoved, (Quaternion.Identity, Vector3.Zero));
        // elbows before anything bends them, so the softening known now is waiting for the solve,
        // which then meets the arm where the support was reached for rather than where the pose lays it
        _offForearmSunk = Sunk(_off.Elbow(rig.OffAt), rig.OffAt, rig.Off,
            rig.GunAt, rig.Gun, _handMoved, float.PositiveInfinity, false);
        // How far the palm sits inside 0.015 of the gun: a gap of 0.005 gives 0.01, and any gap of
        // 0.015 or more gives 0.
        _offPalmSunk = MathF.Max(0f, 0.015f - Gap(
            rig.OffAt + Vector3.Transform(Palm, rig.Off), rig.GunAt, rig.Gun, _handMoved));

        List<Vector3> gives = [];
        for (int i = 0; i < g.Length; i++)
        {
            // Every key starts with the rig's view; rest keys keep it and skip the solve.
            View[i] = rig.TanHalf;
            if (g[i].Rest) continue;
            gives.Clear();

            // Widens to the run of neighbouring keys that Holds links. The hand anchors that press
            // on the whole run are gathered once, without repeats, and a hand key counts when it
            // is nearest in time to a run key or is one of that key's hand span ends.
            int lo0 = i, hi0 = i;
            while (lo0 > 0 && Holds(g[lo0 - 1], g[lo0])) lo0--;
            while (hi0 + 1 < g.Length && Holds(g[hi0], g[hi0 + 1])) hi0++;
            for (int k = lo0; k <= hi0; k++)
            {
                motion.HandSpan(g[k].Time, out int a, out int b, out _);
                for (int p = 0; p < hand.Length; p++) if (OnGun(hand[p].On))
                {
                    if (Nearest(g, hand[p].Time) != k && p != a && p != b) continue;
                    if (!gives.Contains(_handAt[p])) gives.Add(_handAt[p]);
                }
            }
            // A key hops when a neighbour Hops with it, unless it or the next key tosses.
            bool hopping = !(g[i].Toss > 0f || (i < g.Length - 1 && g[i + 1].Toss > 0f)) &&
                           ((i > 0 && Hops(g[i - 1], g[i])) || (i < g.Length - 1 && Hops(g[i + 1], g[i])));

            // The looser TossMove limits apply to every key once any key in the motion tosses.
            Solve(g[i], motion.FromHold, hopping, rig, _keyGripAt[i], _grip, gives,
                g.Any(k => k.Toss > 0f) ? TossMove : Move,
                out _gunAt[i], out _gun[i], out View[i], out Swivel[i], out KeyHeldBack[i]);
            // The wrist is solved at the grip's world place, which is the solved gun place plus
            // the key's grip offset turned by the gun.
            _wrist[i] = _arm.Wrist(_gunAt[i] + Vector3.Transform(_keyGripAt[i], _gun[i]),
                _gun[i] * _grip, Swivel[i]);
        }
        // The rig's own framing, the baseline that Breaks compares each moment against.
        _game = Shot(rig, rig.GunAt, rig.Gun, rig.TanHalf, _gripAt);
        _bow = new Vector3[g.Length];
        for (int i = 0; i + 1 < g.Length; i++)
        {
            if (g[i].Rest && g[i + 1].Rest) continue;
            // Spans between two rests, spans that Holds joins, spans into a toss and spans that
            // already hold need no bow.
            if (Holds(g[i], g[i + 1]) || g[i + 1].Toss > 0f || SpanBreaks(i, out _) < 0f) continue;
            int best = int.MaxValue;
            Vector3 chosen = Vector3.Zero;
            Vector3[] ways = Bows;
            // Each bow is laid in _bow[i] before SpanBreaks runs, because the trial pose is read
            // from there. The first clean bow wins; otherwise the bow with the fewest broken
            // frames is kept, and strict less-than keeps the earlier bow on a tie.
            for (int b = 0; b < ways.Length; b++)
            {
                Vector3 way = ways[b];
                _bow[i] = way;
                if (SpanBreaks(i, out int level) < 0f) { chosen = way; break; }
                if (level < best) { best = level; chosen = way; }
            }
            _bow[i] = chosen;
        }

        Follow();
        Presses(rig, offAtGun, offGun);
        Around();
        RideHolds();
        BakeSwivel();
        CarryFix();
        RideEnds();
        Fault = float.NaN;
        Wrists last = default;
        // One frame per 60th of a second from zero through Seconds, stopping at the first fault.
        // Breaks is checked before Wrings, and frame 0 starts the wrist record fresh.
        for (int s = 0; s * (1f / 60f) <= Seconds && float.IsNaN(Fault); s++)
        {
            float t = s * (1f / 60f);
            string cause = Breaks(t) ?? Wrings(t, s == 0, ref last);
            if (cause is not null) { Fault = t; FaultRule = cause; }
        }
        // Rules is consulted only when no frame broke.
        if (float.IsNaN(Fault))
        {
            string rule = Rules(out float at);
            if (rule is not null) { Fault = at; FaultRule = rule; }
        }
        SolveIndex();
        BakeFingers();
    }

    /// <summary>
    /// Grip and Off carry forearm twist unwrapped across frames, while the swings and swivels hold
    /// raw values.
    /// </summary>
    private record struct Wrists(float Grip, float GripSwing, float Swivel,
        float Off, float OffSwing, float OffSwivel);

    /// <summary>Why the wrists fail at this moment, or null where they hold: a wrist or elbow turning too
    /// far since the frame before, a forearm wound too far from its rest, or the off wrist bent past its
    /// limits. The twists are carried from frame to frame, and only the first carries nothing.</summary>
    private string? Wrings(float time, bool first, ref Wrists last)
    {
        // Shortest signed turn between two angles. From 170 to -170 the raw difference is -340, it
        // rounds to -1 turn, and the result is 20.
        float Turned(float from, float to) => to - from - MathF.Round((to - from) / 360f) * 360f;
        // This call also writes HeldAt and HeldTurn, which GripPose reads on the next line.
        GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 at, out Quaternion turn, out float view);
        GripPose(HeldAt, HeldTurn, out Vector3 gripAt, out Quaternion gripTurn);
        (float GripPanel, float GripSwing) grip = _arm.Wring(gripAt, gripTurn, HeldSwivel);
        OffPose(time, at, turn, out Vector3 offAt, out Quaternion offTurn);
        // An off hand let go and held back past OffBack while in view reports its own fault before
        // any wring is measured.
        if (HandOff(time) && OffHeldBack > OffBack && HandSeen(offAt, offTurn, view))
        {
            return OffTurnedOff();
        }
        (float OffPanel, float OffSwing) off = _off.Wring(offAt, offTurn, OffSwivel);
        // Later frames add the shortest turn to the carried twist, so it keeps winding past 180: a
        // carried 170 followed by a panel of -175 becomes 185, which the 85-degree check then
        // catches.
        Wrists now = first
            ? new Wrists { Grip = grip.GripPanel, Off = off.OffPanel }
            : new Wrists { Grip = last.Grip + Turned(last.Grip, grip.GripPanel),
                Off = last.Off + Turned(last.Off, off.OffPanel) };
        (now.GripSwing, now.Swivel, now.OffSwing, now.OffSwivel) = (grip.GripSwing, HeldSwivel, off.OffSwing, OffSwivel);
        // On the first frame every change is zero, so only the absolute checks can fail.
        Wrists was = first ? now : last;
        last = now;
        float most = 0f; string which = "";
        // Picks the largest absolute change of the six measures and names it in the report.
        foreach ((float carried, string name) in new[]
        {
            (now.Grip - was.Grip, "grip wrist twists"), (now.GripSwing - was.GripSwing, "grip wrist bends"),
            (now.Swivel - was.Swivel, "grip elbow swings"), (now.Off - was.Off, "off wrist twists"),
            (now.OffSwing - was.OffSwing, "off wrist bends"), (now.OffSwivel - was.OffSwivel, "off elbow swings")
        })
        {
            if (MathF.Abs(carried) > most) { most = MathF.Abs(carried); which = name; }
        }
        if (most > WringStep)
        {
            return $"W: a wrist or elbow turns {most:0} degrees in a 60th of a second (the {which})";
        }
        // Uses the carried twist, so a forearm wound past a full turn is still caught.
        float since = MathF.Max(MathF.Abs(now.Grip), MathF.Abs(now.Off));
        if (since > 85f)
        {
            return $"W: a forearm winds {since:0} degrees from its rest";
        }
        float bent = _off.Past(offAt, offTurn, OffSwivel);
        return bent > 5f ? $"W: the off wrist bends {bent:0} degrees past its limits holding a carried part" : null;
    }

    /// <summary>The first moment between a gun key and the next at which the pose breaks, or -1 where
    /// none does, and how many of the span's frames break.</summary>
    private float SpanBreaks(int key, out int count)
    {
        count = 0;
        float at = -1f;
        // Steps a 60th of a second from this key's scaled time through the next key's inclusive.
        // It needs a following key, and it returns -1 when no frame breaks.
        for (float time = Motion.Gun[key].Time * Slow; time <= Motion.Gun[key + 1].Time * Slow; time += 1f / 60f)
        {
            if (Breaks(time) is not null)
            {
                count++;
                at = at < 0f ? time : at;
            }
        }
        return at;
    }

    private string? Breaks(float time)
    {
        // A hand key's anchor in gun space, moved with its part only when none of that part's keys
        // carry it.
        Vector3 Touched(int key)
        {
            (Vector3 at, Quaternion turn) = (_handAt[key], _hand[key]);
            int part = Motion.Hand[key].Part;
            if (part >= 0 && Motion.Parts[part].Keys.All(s => s.Carry is null))
            {
                WithPart(key, time, 1f, ref at, ref turn);
            }
            return at;
        }

        InspectGunKey[] gun = Motion.Gun;
        GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 at, out Quaternion turn, out float view);
        // Spans are looked up in unscaled key time, hence the division by Slow.
        Motion.GunSpan(time / Slow, out int a, out int b, out _);
        InspectShot p = Shot(_rig, at, turn, view, _gripAt);
        // Framing is judged against the rig's own shot, with leniency passed in when either end of
        // the span is a rest.
        if (p.Breaks(_game, gun[a].Rest || gun[b].Rest, Twirling) is { } slip)
        {
            return slip;
        }
        Vector3 grip = HeldAt + Vector3.Transform(_heldGripAt, HeldTurn);
        // Reach is skipped at rests and allows 0.02 beyond the arm's reach.
        if (!gun[a].Rest && !gun[b].Rest && Vector3.Distance(grip, _rig.GripArm.Shoulder) >
            _rig.GripArm.Reach + 2e-2f)
        {
            return "the grip hand cannot reach the gun";
        }
        Motion.HandSpan(time / Slow, out int x, out int y, out float t);
        // The off hand's place blends its two span anchors in gun space and then goes to the world
        // through the held pose; it is checked only when both keys are on the gun.
        if (OnGun(Motion.Hand[x].On) && OnGun(Motion.Hand[y].On) && Vector3.Distance(
                HeldAt + Vector3.Transform(Vector3.Lerp(Touched(x), Touched(y), t), HeldTurn),
                _rig.OffArm.Shoulder) > _rig.OffArm.Reach + 2e-2f)
        {
            return "the off hand cannot reach the gun";
        }
        return null;
    }

    /// <summary>The first moment of the cycle, in seconds, at which it breaks a rule, or NaN where it
    /// holds.</summary>
    public float Fault { get; }

    /// <summary>Which rule the cycle broke at that moment, as the line reported for it.</summary>
    public string? FaultRule { get; private set; }

    /// <summary>How the gun frames in the view at a pose: how much of its length is on screen, how much of
    /// the screen its box covers, how near it comes, how far off centre it sits and how far its outline
    /// reaches.</summary>
    /// <param name="gripAt">The grip's place in the gun's space.</param>
    public static InspectShot Shot(in InspectRig rig, Vector3 at, Quaternion turn, float view, Vector3 gripAt)
    {
        float near = rig.Near, aspect = rig.Aspect;
        // Perspective divide with depth floored at the near plane, scaled so that ±1 is the screen
        // edge. For p (0.1, 0.05, 0.5), view 0.5 and aspect 1.6: x = 0.1 / 0.4 = 0.25 and y = 0.05
        // / 0.25 = 0.2.
        Vector2 Screen(Vector3 p) => new(p.X / (MathF.Max(p.Z, near) * view * aspect), p.Y / (MathF.Max(p.Z, near) * view));

        Span<Vector2> corners = stackalloc Vector2[8];
        float toward = float.MaxValue, edge = 0f;
        Vector3 rear = rig.Centre - rig.Extents, front = rig.Centre + rig.Extents;
        for (int c = 0; c < 8; c++)
        {
            // Bit 0 of c picks the X face, bit 1 the Y face and bit 2 the Z face, so c = 5 is
            // front X, rear Y, front Z.
            Vector3 watched = at + Vector3.Transform(
                new Vector3((c & 1) == 0 ? rear.X : front.X, (c & 2) == 0 ? rear.Y : front.Y,
                    (c & 4) == 0 ? rear.Z : front.Z), turn);
            corners[c] = Screen(watched);
            Vector3 carried = at + Vector3.Transform(Corner(rig, c, gripAt), turn);
            Vector2 seen = Screen(carried);
            toward = MathF.Min(toward, carried.Z);
            // One carried corner at or behind the near plane pushes edge to MaxValue.
            edge = MathF.Max(edge, carried.Z <= rig.Near ? float.MaxValue : MathF.Max(MathF.Abs(seen.X), MathF.Abs(seen.Y)));
        }

        int uncovered = 0;
        const int Track = 32;
        // Samples 33 points along the box's Z axis through its centre and counts those in front of
        // the near plane and on screen; 22 seen gives 22/33 ≈ 0.67.
        for (int t = 0; t <= Track; t++)
        {
            Vector3 point = at + Vector3.Transform(rig.Centre + new Vector3(0f, 0f,
                rig.Extents.Z * (2f * t / Track - 1f)), turn);
            Vector2 seen = Screen(point);
            if (point.Z > near && MathF.Abs(seen.X) <= 1f && MathF.Abs(seen.Y) <= 1f)
            {
                uncovered++;
            }
        }
        Vector3 mid = at + Vector3.Transform(rig.Centre, turn);
        Vector2 centre = Screen(mid);
        // The hull of the box corners is clipped to the [-1, 1] square and divided by that
        // square's area 4, giving the fraction of the screen covered. The centre offset becomes
        // MaxValue when the centre is behind the near plane.
        return new InspectShot((float)uncovered / (Track + 1), Area(Clip(Hull(corners))) / 4f, toward,
            mid.Z <= near ? float.MaxValue : MathF.Max(MathF.Abs(centre.X), MathF.Abs(centre.Y)), edge);
    }

    private static List<Vector2> Hull(Span<Vector2> points)
    {
        Vector2[] sorted = points.ToArray();
        // Monotone chain: points sorted by X then Y, then a lower pass forward and an upper pass
        // backward.
        Array.Sort(sorted, (p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        List<Vector2> hull = [];
        for (int pass = 0; pass < 2; pass++)
        {
            int from = hull.Count;
            for (int i = 0; i < sorted.Length; i++)
            {
                Vector2 p = sorted[pass == 0 ? i : sorted.Length - 1 - i];
                // Pops while the turn is not strictly left, so collinear points are dropped and
                // the hull winds counter-clockwise.
                while (hull.Count >= from + 2 && Cross(hull[^2], hull[^1], p) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(p);
            }
            // Each pass's last point begins the other pass, so it is removed to avoid a duplicate.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    private static List<Vector2> Clip(List<Vector2> poly)
    {
        // Clips against x ≤ 1, y ≤ 1, x ≥ -1 and y ≥ -1 in turn, and stops early once nothing is
        // left.
        for (int edge = 0; edge < 4 && poly.Count > 0; edge++)
        {
            int axis = edge & 1;
            float sign = edge < 2 ? 1f : -1f;
            static float Out(Vector2 p, int axis, float sign) => sign * (axis == 0 ? p.X : p.Y) - 1f;
            List<Vector2> next = [];
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                float da = Out(a, axis, sign), db = Out(b, axis, sign);
                if (da <= 0f) next.Add(a);
                // An edge crossing the line adds the crossing point at the fraction da / (da - db)
                // along it.
                if ((da <= 0f) != (db <= 0f)) next.Add(a + (b - a) * (da / (da - db)));
            }
            poly = next;
        }
        return poly;
    }

    private static float Area(List<Vector2> poly)
    {
        float sum = 0f;
        for (int i = 0; i < poly.Count; i++)
        {
            // Shoelace sum; the absolute value makes the result independent of winding.
            sum += poly[i].X * poly[(i + 1) % poly.Count].Y - poly[(i + 1) % poly.Count].X * poly[i].Y;
        }
        return MathF.Abs(sum) * 0.5f;
    }

    private static bool OnGun(InspectHold on) => on is InspectHold.Grip or InspectHold.Free;

    /// <summary>
    /// Skips rest keys, keeps the earlier key on a tie, and returns -1 when every key is a rest.
    /// </summary>
    private static int Nearest(InspectGunKey[] keys, float time)
    {
        int best = -1;
        for (int i = 0; i < keys.Length; i++)
        {
            if (keys[i].Rest) continue;
            if (best < 0 || MathF.Abs(keys[i].Time - time) < MathF.Abs(keys[best].Time - time)) best = i;
        }
        return best;
    }

    /// <summary>A gun orientation in game space: where it points and how it rolls about that axis.</summary>
    public static Quaternion Look(Vector3 forward, Vector3 up)
    {
        Vector3 f = Vector3.Normalize(forward);
        // Builds a basis with f as local Z, up × f as local X and f × s as local Y, used as the
        // rotation matrix's rows.
        Vector3 s = Vector3.Normalize(Vector3.Cross(up, f));
        Vector3 c = Vector3.Cross(f, s);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(
            new Matrix4x4(s.X, s.Y, s.Z, 0f, c.X, c.Y, c.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f)));
    }

    /// <summary>Where the gun sits, how it is turned and the view it is framed with at a given moment.</summary>
    /// <remarks>The pose is remembered for later reads.</remarks>
    public void GunPose(float time, float weight, Vector3 liveAt, Quaternion live, float rest,
        out Vector3 at, out Quaternion turn, out float view)
    {
        // Whatever Posed produced, toss or twirl included, is stored.
        Posed(time, weight, liveAt, live, rest, out at, out turn, out view);
        (_poseAt, _poseTurn, _poseView) = (at, turn, view);
    }

    /// <summary>The keyed pose at a moment, with the follow-through laid on about the grip where there
    /// is one.</summary>
    private void Held(float time,
        float weight, Vector3 liveAt, Quaternion live, float rest,
        out Vector3 pin, out Vector3 at, out Quaternion turn, out float view,
        out int a, out int b, out float s)
    {
        Keyed(time, weight, liveAt, live, rest,
            out pin, out at, out turn, out view, out a, out b, out s);
        // Without a follow-through the keyed pose is returned unchanged.
        if (_followAt is null)
        {
            return;
        }
        Followed(time, out Vector3 atExtra, out Quaternion turnExtra);
        // The extra turn pivots about the grip: its world place is kept, the turn is applied, and
        // the gun is moved back so the grip shifts only by atExtra times weight. At weight 0 the
        // pose comes out unchanged.
        Vector3 gripAt = at + Vector3.Transform(_gripAt, turn);
        turn = Quaternion.Normalize(Quaternion.Slerp(Quaternion.Identity, turnExtra, weight) * turn);
        at = gripAt + atExtra * weight - Vector3.Transform(_gripAt, turn);
    }

    public float OffHeldBack { get; private set; }

    /// <summary>The gun's pose at a moment: the held pose, handed to a toss where one is under way, or
    /// twirled and flipped about the trigger where the keys turn it.</summary>
    private void Posed(float time,
        float weight, Vector3 liveAt, Quaternion live, float rest,
        out Vector3 at, out Quaternion turn, out float view)
    {
        // Fade wraps an angle into ±180 before scaling, so weight 0.5 on 270 gives -90 × 0.5 =
        // -45. Turned is true for any angle other than a whole number of turns.
        static float Fade(float angle, float p) => (angle - MathF.Round(angle / 360f) * 360f) * p;
        static bool Turned(float angle) => angle != MathF.Round(angle / 360f) * 360f;

        Held(time, weight, liveAt, live, rest,
            out Vector3 pin, out at, out turn, out view, out int a, out int b, out float s);
        (HeldAt, HeldTurn, Twirling, Beating, Free) = (at, turn, false, false, false);
        int toss = TossAt(time);
        if (toss >= 0)
        {
            Toss(toss, time, weight, pin, liveAt, live, rest, ref at, ref turn);
            return;
        }
        InspectGunKey stood = Motion.Gun[a], went = Motion.Gun[b];
        // Each angle blends from the start key's angle toward the end key's angle by the span
        // fraction s.
        float twirl = KeyAngle(stood.Rest, stood.Spin, went.Spin) +
                      (KeyAngle(went.Rest, went.Spin, stood.Spin) - KeyAngle(stood.Rest, stood.Spin, went.Spin)) * s;
        float flip = KeyAngle(stood.Rest, stood.Flip, went.Flip) +
                     (KeyAngle(went.Rest, went.Flip, stood.Flip) - KeyAngle(stood.Rest, stood.Flip, went.Flip)) * s;
        if (weight < 1f)
        {
            twirl = Fade(twirl, weight);
            flip = Fade(flip, weight);
        }
        Free = Turned(twirl) || Turned(flip);
        if (!Free)
        {
            return;
        }
        // A twirl falls about the trigger: the half that keeps the grip keeps where it was taken hold,
        // where it had been laid along the wrist. The flip rides on top about an axis through the
        // trigger, so a gun turned over past the grip while twirled keeps its relationship to the hand.
        Twirling = true;
        Vector3 home = at + Vector3.Transform(_trigger, turn);
        float rad = twirl * (MathF.PI / 180f);
        // The trigger travels a circle of TwirlRadius in the plane of spinUp and Z: at 90 degrees
        // it shifts one radius along each.
        home += Vector3.Transform(_spinUp * (TwirlRadius * MathF.Sin(rad)) +
                                  Vector3.UnitZ * (TwirlRadius * (1f - MathF.Cos(rad))), turn);
        // The held turn only rocks about the spin axis by up to 0.31415927 radians, about 18
        // degrees. HeldAt is then placed so the trigger stays at home under that rocked turn.
        HeldTurn = Quaternion.Normalize(turn * Quaternion.CreateFromAxisAngle(_spin, 0.31415927f * MathF.Sin(rad)));
        HeldAt = home - Vector3.Transform(_trigger, HeldTurn);
        // The full twirl turns about the spin axis, and the flip follows about Z.
        turn = Quaternion.Normalize(turn * Quaternion.CreateFromAxisAngle(_spin, rad) *
                                    Quaternion.CreateFromAxisAngle(Vector3.UnitZ, flip * (MathF.PI / 180f)));
        at = home - Vector3.Transform(_trigger, turn);
    }
}

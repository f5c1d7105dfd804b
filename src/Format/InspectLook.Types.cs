/*
 * Nested helpers behind InspectLook's hand-fitting and checking code. ClaspSearch.Search(n) sweeps
 * one roll and reach pair and fills found[n] with candidate mag clasps. ClaspTrial.Try(t) scores
 * candidate tries[t] against the current hand key and writes the fitted clasp with its wrist cost
 * into kept[t]. RankTrials.Build(i) builds one InspectLook per rank. FrameCheck.Check runs the
 * per-time rules and keeps slip state between calls. Each indexed method writes only the slot at
 * its own index, so callers must size those arrays first.
 */
namespace ForgeSkin.Format;

public sealed partial class InspectLook
{
    private readonly partial struct Wind : System.IEquatable<Wind>
    {
        /// <summary>
        /// Combines the three field hashes as ((h(From) * -1521134295 + h(Peak)) * -1521134295 +
        /// h(Back)); the products wrap on overflow in the default unchecked context. It uses the
        /// same default comparers as Equals, so equal winds hash alike.
        /// </summary>
        public override int GetHashCode()
            => (System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(From) * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(Peak)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Numerics.Vector3>.Default.GetHashCode(Back);

        /// <summary>
        /// A null or any non-Wind object compares unequal.
        /// </summary>
        public override bool Equals(object? obj)
            => obj is Wind wind && Equals(wind);

        /// <summary>
        /// Goes through EqualityComparer&lt;float&gt;.Default, so two NaN values in From or Peak
        /// count as equal here, unlike the == operator.
        /// </summary>
        public bool Equals(Wind other)
            => System.Collections.Generic.EqualityComparer<float>.Default.Equals(From, other.From) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(Peak, other.Peak) && System.Collections.Generic.EqualityComparer<System.Numerics.Vector3>.Default.Equals(Back, other.Back);

        public void Deconstruct(out float From, out float Peak, out System.Numerics.Vector3 Back)
        {
            From = this.From;
            Peak = this.Peak;
            Back = this.Back;
        }
    }

    private sealed class PlaceScope
    {
        public int slot;
        public InspectLook look;

        public InspectHandKey key0;

        public System.Func<System.ValueTuple<InspectLook.MagClasp, int>[]>? places;

        /// <summary>
        /// True only for keys on this part whose hand is on the mag side or marked as a clasp.
        /// </summary>
        internal bool OnSlot(InspectHandKey h)
            => h.Part == slot && (look.MagSide(in h) || h.Clasp);

        /// <summary>
        /// The tuple argument is ignored. The delegate to Places is created once and cached in
        /// places, but each call still returns a new Lazy that runs Places on its own first Value.
        /// </summary>
        internal System.Lazy<System.ValueTuple<InspectLook.MagClasp, int>[]> LazyPlaces((InspectMotion, int) a)
            => new System.Lazy<System.ValueTuple<InspectLook.MagClasp, int>[]>(places ??= Places);

        internal System.ValueTuple<InspectLook.MagClasp, int>[] Places()
            => look.Places(slot, key0);
    }

    private sealed class ClaspTrial
    {
        /// <summary>
        /// Candidate clasps with their anchor box data; Rank is the minimum number of fingers that
        /// must reach the box for the clasp to count.
        /// </summary>
        public System.Collections.Generic.List<(InspectLook.MagClasp Shape, int Got, System.Numerics.Vector3 Centre, System.Numerics.Vector3 Hi, System.Numerics.Vector3 Lo, System.Numerics.Vector3 Skin, int Rank)>? tries;
        public InspectHandKey key0;

        public InspectLook look;

        public int part;

        public System.Numerics.Vector3 boxLo;

        public System.Numerics.Vector3 boxHi;

        public bool support;

        /// <summary>
        /// Per-candidate results, indexed like tries; Try leaves an entry untouched when it rejects
        /// that candidate.
        /// </summary>
        public (InspectLook.MagClasp Shape, int Fingers, float Hook, float Stock)?[]? kept;

        /// <summary>
        /// Rejects the candidate by returning early, or recounts its fingers, finds the cheapest
        /// wrist bend for it, and stores the result in kept[t].
        /// </summary>
        internal void Try(int t)
        {
            var (clasp, got, centre, hi, lo, skin, least) = tries![t];
            // Scratch for the four points of one finger line; only the midpoint of points 2 and 3
            // is used, as the fingertip pad.
            System.Span<System.Numerics.Vector3> floor0 = stackalloc System.Numerics.Vector3[4];
            InspectLook.ClaspAnchor(in clasp, in key0, centre, hi, lo, skin, out var at, out var turn);
            var fingers = clasp.Fingers;
            var thumbMissed = false;
            // Off the mag side, a palm point sunk more than 2 mm into the geometry rejects the
            // clasp outright.
            if (!look.MagSide(in key0)
                && look.Gap(at + System.Numerics.Vector3.Transform(InspectLook.PalmSurface, turn), System.Numerics.Vector3.Zero, System.Numerics.Quaternion.Identity, look._handMoved, false, -1, part) < -0.002f)
                return;
            // Off the mag side the finger count is rebuilt from zero by the loop below; on the mag
            // side the loop never runs and the stored count stands.
            if (!look.MagSide(in key0))
                fingers = 0;
            // Walks thumb then four fingers, stopping as soon as the thumb has missed.
            for (int f0 = 0; f0 < 5 && !thumbMissed && !look.MagSide(in key0); f0++)
            {
                var shape = clasp.Shape;
                var tip = InspectLook.Closed(f0, in shape, look.FingerStop(f0, in shape, at, turn, System.Numerics.Vector3.Zero, System.Numerics.Quaternion.Identity, look._handMoved, 0.002f, float.NaN));
                InspectHand.Line(f0, in tip, floor0, false);
                // A finger is near when its pad lies within 14 mm of the box and its FingerIn
                // depth, less 8 mm, is at most 4 mm, i.e. at most 12 mm.
                var near = InspectLook.BoxGap(at + System.Numerics.Vector3.Transform((floor0[2] + floor0[3]) / 2f, turn), boxLo, boxHi) <= 0.014f
                    && look.FingerIn(f0, in tip, at, turn, System.Numerics.Vector3.Zero, System.Numerics.Quaternion.Identity, look._handMoved) - 0.008f <= 0.004f;
                // A missed thumb rejects only non-hook clasps; a hook clasp may hold without the
                // thumb. The other fingers just add to the count.
                if (f0 == 0)
                    thumbMissed = !near && !clasp.Hook;
                else if (near)
                    fingers++;
            }
            // Hook clasps need at least two fingers whatever Rank says: with Rank 1, a hook with
            // one finger is rejected while a plain clasp with one finger passes.
            if (thumbMissed || fingers < (clasp.Hook ? System.Math.Max(2, least) : least))
                return;
            var hook = 0f;
            var stock = 0f;
            // Support clasps skip the key scan; their cost comes from the gun-frame sweep below
            // instead.
            foreach (var link in support ? System.Array.Empty<InspectPartKey>() : look.Motion.Parts[part].Keys)
            {
                if (link.Carry is not { } moved)
                    continue;
                look.Motion.HandSpan(link.Time, out var e0, out _, out _);
                // Scores only keys whose span-start hand key is on the mag side of this same part.
                if (look.MagSide(in look.Motion.Hand[e0]) && look.Motion.Hand[e0].Part == part)
                {
                    InspectLook.ClaspAnchor(in clasp, in look.Motion.Hand[e0], centre, hi, lo, skin, out var handAt, out var handTurn);
                    look.CarriedInView(part, moved, moved.Roll, out var partTurn, out var partAt);
                    // Places the hand through the carried part's pose, then limits it with
                    // _off.Within before scoring wrist bends.
                    var at0 = look._off.Within(partAt + System.Numerics.Vector3.Transform(handAt, partTurn));
                    var turn3 = partTurn * handTurn;
                    var stockBest = float.MaxValue;
                    var amount = float.MaxValue;
                    // Sweeps bends from -20 up to WristFold in steps of 10 and keeps the lowest
                    // Past cost plus SwivelCost times the bend size. The !(cost < amount) test
                    // also skips NaN costs, and a tie keeps the earlier bend.
                    for (var bend = -20f; bend <= InspectLook.WristFold; bend += 10f)
                    {
                        var cost = look._off.Past(at0, turn3, bend) + InspectLook.SwivelCost * System.MathF.Abs(bend);
                        if (!(cost < amount))
                            continue;
                        stockBest = look._off.Fold(at0, turn3, bend);
                        amount = cost;
                    }
                    // Across all matching keys the worst (largest) stock and cost are kept.
                    stock = System.MathF.Max(stock, stockBest);
                    hook = System.MathF.Max(hook, amount);
                }
            }
            // For support clasps the hand is posed in the gun frame via the rig's gun turn and
            // position, and the same sweep sets both values.
            if (support)
            {
                var turn2 = look._rig.Gun * turn;
                var at2 = look._off.Within(look._rig.GunAt + System.Numerics.Vector3.Transform(at, look._rig.Gun));
                // Starting at MaxValue lets the first finite cost win; if every cost is NaN both
                // values stay at MaxValue.
                stock = float.MaxValue;
                hook = float.MaxValue;
                for (var bend = -20f; bend <= InspectLook.WristFold; bend += 10f)
                {
                    var cost = look._off.Past(at2, turn2, bend) + InspectLook.SwivelCost * System.MathF.Abs(bend);
                    if (!(cost < hook))
                        continue;
                    stock = look._off.Fold(at2, turn2, bend);
                    hook = cost;
                }
            }
            var fitted = clasp;
            // Stores the recounted finger count with the clasp, not the count it arrived with.
            fitted.Fingers = fingers;
            kept![t] = (fitted, got, hook, stock);
        }
    }

    private sealed class ClaspSearch
    {
        public System.Collections.Generic.List<InspectLook.MagClasp>[]? found;

        public System.Numerics.Vector3 half;

        public System.Numerics.Vector3 skin;

        public int least;

        /// <summary>
        /// Index n encodes roll = -30 + (n / 17) * 10 degrees and reach = Rays + (n % 17) * 5, in
        /// thousandths. For example, n = 20 gives roll -20 and reach Rays + 15.
        /// </summary>
        internal void Search(int n)
        {
            // Zone and joint buffers are local to each call, so different n values share no
            // scratch state.
            var zone = new Zone { line = new System.Numerics.Vector3[4] };
            var joints = new float[15];
            var roll = -30 + n / 17 * 10;
            var reach = InspectLook.Rays + n % 17 * 5;
            found![n] = new System.Collections.Generic.List<InspectLook.MagClasp>();
            var cr = System.MathF.Cos(roll * System.MathF.PI / 180);
            var sr = System.MathF.Sin(roll * System.MathF.PI / 180);
            // Width and depth axes of the hand's zone, rotated in the XY plane by the roll angle.
            zone.width = new System.Numerics.Vector3(-cr, -sr, 0);
            zone.depth = new System.Numerics.Vector3(-sr, cr, 0);
            // Depth runs from -10 to 40 in steps of 5 when three or more fingers are required,
            // otherwise up to 70; it is divided by 1000 in the anchor.
            for (int depth = -10; depth <= (least >= 3 ? 40 : 70); depth += 5)
            {
                var anchor = new Anchor
                {
                    at = new System.Numerics.Vector3(-reach / 1000f - half.X, -depth / 1000f - half.Z, InspectLook.MagHandMiddle)
                };
                var gap = GapOf(skin, ref zone, ref anchor);
                var outside = System.Numerics.Vector3.Abs(InspectLook.InHandFrame(skin, ref zone, ref anchor)) - half;
                // Rejects a skin point sunk over 2 mm. With least ≥ 3 it also rejects a gap over
                // 15 mm or a skin point that sits less far outside the box along Z than along X or
                // Y.
                if (gap < -0.002f || (least >= 3 && (gap > 0.015f || outside.Z < outside.X || outside.Z < outside.Y)))
                    continue;
                System.Array.Clear(joints);
                var bestT = System.Numerics.Vector3.Zero;
                var bestH = 0f;
                var whole = float.MaxValue;
                // Tries all 5^4 = 625 thumb poses; ie sets the thumb's H value and ii, io, iu its
                // three joints, each in quarters. The flat index ((ie*5+ii)*5+io)*5+iu selects a
                // four-point line in ThumbLines.
                for (int ie = 0; ie <= 4; ie++)
                    for (int ii = 0; ii <= 4; ii++)
                        for (int io = 0; io <= 4; io++)
                            for (int iu = 0; iu <= 4; iu++)
                            {
                                var thumbGap = LineGap(InspectLook.ThumbLines, ((ie * 5 + ii) * 5 + io) * 5 + iu, -1f, ref zone, ref anchor);
                                // LineGap returns NaN for rejected lines, and NaN never passes
                                // this test, so only valid lines can win.
                                if (!(thumbGap < whole))
                                    continue;
                                bestH = ie / 4f;
                                bestT = new System.Numerics.Vector3(ii, io, iu) / 4f;
                                whole = thumbGap;
                            }
                // No valid thumb line leaves the thumb locked. Three-finger searches drop this
                // depth; others zero the thumb pose and rank the clasp 100 lower.
                var justLocked = whole == float.MaxValue;
                if (justLocked && least >= 3)
                    continue;
                if (justLocked)
                {
                    bestT = System.Numerics.Vector3.Zero;
                    bestH = 0;
                }
                var top = new float[15];
                (top[0], top[1], top[2]) = (bestT.X, bestT.Y, bestT.Z);
                var joined = 0;
                // For each of fingers 1 to 4 an 11 by 11 grid picks the two bend values; the
                // second value fills both outer joints. A finger with no valid line keeps the
                // default 1 values.
                for (int j = 1; j < 5; j++)
                {
                    float take0 = 1, take1 = 1;
                    var sort = float.MaxValue;
                    for (int k = 0; k <= 10; k++)
                        for (int t = 0; t <= 10; t++)
                        {
                            var fingerGap = LineGap(InspectLook.FingerLines, ((j - 1) * 11 + k) * 11 + t, 1f, ref zone, ref anchor);
                            if (!(fingerGap < sort))
                                continue;
                            take1 = t / 10f;
                            take0 = k / 10f;
                            sort = fingerGap;
                        }
                    if (sort < float.MaxValue)
                        joined++;
                    (top[j * 3], top[j * 3 + 1], top[j * 3 + 2]) = (take0, take1, take1);
                }
                // Prefers deeper contact and a small roll: gap 0.005 with roll -20 gives -0.5 -
                // 0.667 = -1.167.
                var order = -gap * 100 - System.MathF.Abs(roll) / 30f;
                // Same finger threshold as ClaspTrial.Try: a locked thumb needs at least two
                // fingers.
                if (joined < (justLocked ? System.Math.Max(2, least) : least))
                    continue;
                System.Array.Copy(top, joints, 15);
                var bent = ForgeVisual.FingerBend.ByJoints(joints, bestH, 0f);
                // The stored contact point is the pad of the thumb line, or of finger 1 when the
                // thumb is locked.
                InspectHand.Line(justLocked ? 1 : 0, in bent, zone.line, false);
                found[n].Add(new InspectLook.MagClasp(reach / 1000f, depth / 1000f, roll, ForgeVisual.FingerBend.ByJoints(top, bestH, 0f), (zone.line[2] + zone.line[3]) / 2f, joined, justLocked ? order - 100 : order, justLocked));
            }
        }

        /// <summary>
        /// Distance from a point, taken into the hand frame, to the box spanning -half to half.
        /// </summary>
        internal float GapOf(System.Numerics.Vector3 h, ref InspectLook.Zone zone, ref InspectLook.Anchor anchor)
            => InspectLook.BoxGap(InspectLook.InHandFrame(h, ref zone, ref anchor), -half, half);

        /// <summary>
        /// Writes the chosen line into zone.line, overwriting it. It returns NaN if any of the six
        /// sampled points lies within 6 mm of the box. It also returns NaN unless the pad lies
        /// inside the box's Y and Z extents, past half.X on the given side (-1 thumb, +1 fingers),
        /// and within 14 mm. Otherwise it returns the gap.
        /// </summary>
        internal float LineGap(System.Numerics.Vector3[] lines, int at, float side, ref InspectLook.Zone zone, ref InspectLook.Anchor anchor)
        {
            System.Array.Copy(lines, at * 4, zone.line, 0, 4);
            for (int i = 0; i < 3; i++)
                for (int j = 1; j <= 2; j++)
                    if (GapOf(System.Numerics.Vector3.Lerp(zone.line[i], zone.line[i + 1], j / 2f), ref zone, ref anchor) < 0.006f)
                        return float.NaN;
            var bent = (zone.line[2] + zone.line[3]) / 2f;
            var gap = GapOf(bent, ref zone, ref anchor);
            var rel = InspectLook.InHandFrame(bent, ref zone, ref anchor);
            return System.MathF.Abs(rel.Z) < half.Z && System.MathF.Abs(rel.Y) < half.Y && rel.X * side > half.X && gap <= 0.014f ? gap : float.NaN;
        }
    }

    /// <summary>
    /// Holds per-animation state for checking frames in time order; slipPart and slipFrom carry
    /// over from one Check call to the next.
    /// </summary>
    private sealed class FrameCheck
    {
        public InspectLook look;

        public (System.Numerics.Quaternion Turn, System.Numerics.Vector3 At)[]? moved;

        public System.Numerics.Vector3 offInGun;

        public System.Numerics.Quaternion offTurnInGun;

        public float gripSunk;

        public int slipPart;

        public System.Numerics.Vector3 slipFrom;

        public string? touch;

        public float touchAt;

        /// <summary>
        /// Scales key times by Slow into checked time.
        /// </summary>
        internal float HandTime(InspectHandKey k)
            => k.Time * look.Slow;

        internal float PartTime(InspectPartKey k)
            => k.Time * look.Slow;

        internal bool InWindow(float t)
            => t <= look.Seconds;

        /// <summary>
        /// Runs the rules in a fixed order and returns the first message: wrist limits, grip sink,
        /// off sink, off-hand contact (R1), then part slip (R3). Null means the frame passes.
        /// </summary>
        internal string? Check(float time)
        {
            look.GunPose(time, 1, look._rig.GunAt, look._rig.Gun, look._rig.TanHalf, out var gunAt, out var gun, out var swing);
            look.Moved(time, moved);
            look.GripPose(look.HeldAt, look.HeldTurn, out var grip, out var gripTurn);
            var holding = look.HandOff(time);
            System.Numerics.Vector3 offAt;
            System.Numerics.Quaternion offTurn;
            if (holding)
                look.OffPose(time, gunAt, gun, out offAt, out offTurn);
            else
            {
                // When the off hand is not holding, it rides along with the gun at the fixed
                // offset offInGun and offTurnInGun.
                offAt = gunAt + System.Numerics.Vector3.Transform(offInGun, gun);
                offTurn = gun * offTurnInGun;
            }
            string? wrist;
            if (look.HandSeen(grip, gripTurn, swing) && (wrist = InspectLook.WristBreaks(in look._arm, grip, gripTurn, look.HeldSwivel, "grip", look._arm.Fold(look._rig.GripAt, look._rig.Grip, 0f))) is not null)
                return wrist;
            if (holding && look.HandSeen(offAt, offTurn, swing) && (wrist = InspectLook.WristBreaks(in look._off, offAt, offTurn, look.OffSwivel, "off", look._off.Fold(look._rig.OffAt, look._rig.Off, 0f))) is not null)
                return wrist;
            if (!look.Free)
            {
                // Measured against the baseline gripSunk, so only sinking beyond the game's own
                // hold counts.
                var sunk = look.Sunk(look.GripElbow(), grip, gripTurn, gunAt, gun, moved, swing, true) - gripSunk;
                if (sunk > InspectLook.SinkSlack)
                    return $"R6: the grip arm sinks {sunk * 100:0.0} cm deeper into the gun than in the game's hold";
            }
            if (holding && look.OffDeeper(offAt, offTurn, gunAt, gun, moved, swing) is var off and > InspectLook.SinkSlack)
                return $"R6: the off arm sinks {off * 100:0.0} cm deeper into the gun than in the game's hold";
            var rest = holding ? look.ContactGap(time, offAt, offTurn, gunAt, gun) : 0f;
            if (rest > 0.02f)
                return $"R1: the off hand is {rest * 100:0.0} cm from what it touches";
            // -2 marks no contact; a contact whose Held value is not positive is treated as none.
            var slip = holding ? look.ContactOf(time) : -2;
            if (slip >= 0 && look.Held(slip, time) <= 0f)
                slip = -2;
            int arriving, leaving;
            float p;
            // HandSpan works in unscaled motion time, hence the division by Slow.
            look.Motion.HandSpan(time / look.Slow, out arriving, out leaving, out p);
            // Slip is tracked only outside a move into a regrip key, where the part may
            // legitimately shift in the hand.
            if (slip >= 0 && (arriving == leaving || !look.Motion.Hand[leaving].Regrip))
            {
                var part = look._rig.Parts[slip];
                // Centre of the contacted part expressed in the off hand's frame: through the
                // part's pose, then the gun's pose, then the inverse of the off hand's pose.
                var at = System.Numerics.Vector3.Transform(gunAt + System.Numerics.Vector3.Transform(System.Numerics.Vector3.Transform((part.Lo + part.Hi) / 2, moved![slip].Turn) + moved[slip].At, gun) - offAt, System.Numerics.Quaternion.Inverse(offTurn));
                // The first frame on a part records where it sits; later frames fail when it has
                // drifted more than 5 mm from there.
                if (slipPart == slip)
                {
                    var drifted = System.Numerics.Vector3.Distance(at, slipFrom);
                    if (drifted > 0.005f)
                        return $"R3: the {look.Motion.Parts[slip].Node} slips {drifted * 100:0.0} cm in the hand (a change of hold is a regrip)";
                }
                else
                {
                    slipPart = slip;
                    slipFrom = at;
                }
            }
            else
                slipPart = -1;
            return null;
        }

        // The failing rule and the first time it fires.
        internal string FirstFault(float time, string rule, out float when)
        {
            // A NaN touchAt fails the <= test, so the given rule and time are reported.
            if (touch is null || !(touchAt <= time))
            {
                when = time;
                return rule;
            }
            when = touchAt;
            return touch;
        }
    }

    private sealed class ArmReach
    {
        public System.Numerics.Vector3 gripElbow;
        public System.Numerics.Vector3 grip;
        public System.Numerics.Vector3 offElbow;
        public System.Numerics.Vector3 off;
        public InspectLook.FrameCheck frame;

        /// <summary>
        /// Tests each arm as a 5 cm capsule from shoulder to elbow and a 4 cm capsule from elbow to
        /// hand, and each hand as a 5.5 cm sphere, since a capsule with equal ends is a sphere.
        /// </summary>
        internal bool HitsArm(System.Numerics.Vector3 d)
            => InspectLook.HitsCapsule(d, frame.look._rig.GripArm.Shoulder, gripElbow, 0.05f)
                || InspectLook.HitsCapsule(d, gripElbow, grip, 0.04f)
                || InspectLook.HitsCapsule(d, grip, grip, 0.055f)
                || InspectLook.HitsCapsule(d, frame.look._rig.OffArm.Shoulder, offElbow, 0.05f)
                || InspectLook.HitsCapsule(d, offElbow, off, 0.04f)
                || InspectLook.HitsCapsule(d, off, off, 0.055f);
    }

    private sealed class HeldReach
    {
        public System.Numerics.Vector3 heldAt;
        public System.Numerics.Quaternion heldTurn;
        public InspectPartRig rig;
        public InspectLook.ArmReach arms;

        /// <summary>
        /// Tests against the held part's box, taking its centre and half extents from the rig's Lo
        /// and Hi corners, posed at heldAt and heldTurn.
        /// </summary>
        internal bool HitsHeld(System.Numerics.Vector3 d)
            => InspectLook.HitsBox(d, heldAt, heldTurn, (rig.Lo + rig.Hi) / 2, (rig.Hi - rig.Lo) / 2, arms.frame.look._rig.Near);
    }

    private sealed class HandScope
    {
        public InspectMotion motion;

        internal bool IsSupport(int h)
            => InspectLook.Support(in motion.Hand[h]);

        /// <summary>
        /// Hands are numbered after parts: with three parts, hand 0 gets index 3.
        /// </summary>
        internal int HandIndex(int h)
            => motion.Parts.Length + h;
    }

    private sealed class RankScope
    {
        public int ranks;
        public InspectLook? plain;
        public InspectMotion motion;
        public InspectRig on;
    }

    private sealed class RankTrials
    {
        public InspectLook[]? tries;

        public System.Collections.Generic.HashSet<int>? drop;

        public System.Collections.Generic.Dictionary<int, string>[]? holds;

        public string?[]? why;

        public InspectLook.RankScope rank;

        /// <summary>
        /// Indices below ranks build clasped candidates at that rank, index ranks builds an
        /// unclasped one, and ranks + 1 builds the plain look only when none was supplied.
        /// </summary>
        internal void Build(int i)
        {
            if (i == rank.ranks + 1)
            {
                if (rank.plain is null)
                    tries![i] = InspectLook.Plain(rank.motion, in rank.on);
                return;
            }
            var candidate = new InspectLook(rank.motion, in rank.on, i < rank.ranks, i < rank.ranks ? i : 0, drop, FingerBack);
            // A ranked candidate after the first that clasps no part leaves all of its slots
            // unwritten.
            if (i > 0 && i < rank.ranks && !candidate.PartClasped)
                return;
            var slot = -1;
            // Finds the first clasp hand key the candidate could not give a hold, searching only
            // for ranked candidates.
            for (int k = 0; k < rank.motion.Hand.Length && slot < 0 && i < rank.ranks; k++)
                if (rank.motion.Hand[k].Clasp && !candidate._held[k].HasValue)
                    slot = k;
            // A fresh dictionary per index is stored in holds[i] and filled by ClaspBreaks.
            var breaks = candidate.ClaspBreaks(holds![i] = new System.Collections.Generic.Dictionary<int, string>());
            tries![i] = candidate;
            // A null reason means the candidate is usable; a missing clasp takes priority over
            // reported clasp breaks.
            why![i] = slot >= 0
                ? candidate.MagNote ?? $"no clasp of the part at {rank.motion.Hand[slot].Time:0.00} s"
                : breaks is null ? null : "the clasp " + breaks;
        }
    }

    private struct HandPlace
    {
        public InspectLook look;
        public System.Numerics.Vector3 at;

        public System.Numerics.Quaternion turn;

        public System.Numerics.Vector3 gunAt;

        public System.Numerics.Quaternion gun;
    }

    private struct GunPlace
    {
        public InspectLook look;
        public System.Numerics.Quaternion gun;
        public System.Numerics.Vector3 gunAt;
    }

    private struct FingerMove
    {
        public bool moving;
        public ForgeVisual.FingerBend shape;
    }

    /// <summary>
    /// Width and depth are the rolled hand axes set per search; line is the four-point buffer that
    /// LineGap and the finger-line pass overwrite.
    /// </summary>
    private struct Zone
    {
        public System.Numerics.Vector3 width;
        public System.Numerics.Vector3 depth;
        public System.Numerics.Vector3[] line;
    }

    private struct Anchor
    {
        public System.Numerics.Vector3 at;
    }

    private struct WindScope
    {
        public InspectLook look;
        public System.Collections.Generic.List<InspectLook.Wind>? winds;
        public System.Numerics.Quaternion toGame;
    }

    private struct SwingScope
    {
        public System.Numerics.Quaternion offset;
        public System.Numerics.Quaternion keyed;
        public InspectLook look;
        public System.Numerics.Vector3 grip;
        public float most;
    }

    private struct FaultScope
    {
        public System.Collections.Generic.List<float>? knocks;
        public bool first;

        public System.Collections.Generic.List<(float Time, string Rule)>? faults;

        public System.Numerics.Quaternion[]? turns;
    }

    private struct JointTurn
    {
        public System.Numerics.Quaternion turn;
        public System.Numerics.Vector3 way, axis;
        public float angle;
    }

    private struct Lookahead
    {
        public InspectLook look;
        public (System.Numerics.Quaternion Turn, System.Numerics.Vector3 At)[]? moved;
        public (System.Numerics.Vector3, System.Numerics.Quaternion, System.Numerics.Vector3, System.Numerics.Quaternion, (System.Numerics.Quaternion, System.Numerics.Vector3)[], float)?[]? posed;
        public float ahead;
        public int n;
        public int half;
    }

    private struct Wrists
    {
        public float Grip;
        public float GripSwing;
        public float Swivel;
        public float Off;
        public float OffSwing;
        public float OffSwivel;
    }
}

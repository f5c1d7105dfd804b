/*
 * Poses the held gun and both hands for an inspect animation, one time at a time. Keyed blends the
 * gun between gun keys, and Toss overrides that pose while a toss is under way, using HandBeat for
 * the hand's dip and pitch. HandPose places the off hand between hand keys, then lifts it out of
 * the gun and clears any clasp. It relies on per-key tables that Presses and BakeSwivel fill
 * beforehand. The gun pass writes HeldAt, HeldTurn, HeldSwivel, _heldGripAt and Free, which
 * GripElbow, GripPose and the toss code read later.
 */
using System;
using System.Numerics;
using ForgeVisual;

namespace ForgeSkin.Format;

public sealed partial class InspectLook
{
    private void Keyed(float time, float weight, Vector3 liveAt, Quaternion live, float rest, out Vector3 pin,
        out Vector3 at, out Quaternion turn, out float view, out int from, out int to, out float s)
    {
        // The span comes in motion time, so the scene time is divided by Slow. Keys are read back
        // in scene time as Time * Slow.
        Motion.GunSpan(time / Slow, out from, out to, out s);
        bool fromRest = Motion.Gun[from].Rest;
        bool toRest = Motion.Gun[to].Rest;
        // When the next key is caught from a toss, s counts the airborne part of the span instead.
        // It runs from 0 at the throw to 1 at the catch and is clamped outside it.
        if (from != to && Motion.Gun[to].Toss > 0f)
        {
            var (start, flight) = Flight(to);
            s = Math.Clamp((time - start) / flight, 0f, 1f);
        }
        Vector3 back = _centre - new Vector3(0f, 0f, _rig.Extents.Z);
        // While either key rests, the pin moves to the gun's back face on Z. This happens only
        // when that face lies more than 0.15 behind the grip; otherwise the grip point stays the
        // pin.
        pin = (fromRest || toRest) && back.Z < _gripAt.Z - 0.15f ? back : _gripAt;
        Vector3 fromPin = fromRest || toRest ? pin : _keyGripAt[from];
        Vector3 toPin = fromRest || toRest ? pin : _keyGripAt[to];
        pin = fromPin == toPin ? fromPin : Vector3.Lerp(fromPin, toPin, s);
        Vector3 liveGrip = liveAt + Vector3.Transform(pin, live);
        float arc = Math.Clamp(s, 0f, 1f);
        // The two key grips are joined in a straight line, with a parabolic bow added.
        // 4·arc·(1−arc) is 0 at both keys and 1 at arc = 0.5, so mid-span the grip is pushed by
        // the whole _bow[from] vector.
        Vector3 grip = Vector3.Lerp(
                fromRest ? liveGrip : _gunAt[from] + Vector3.Transform(fromPin, _gun[from]),
                toRest ? liveGrip : _gunAt[to] + Vector3.Transform(toPin, _gun[to]),
                MathF.Max(s, 0f))
            + 4f * arc * (1f - arc) * _bow[from];
        _heldGripAt = fromRest || toRest ? _gripAt : pin;
        turn = Quaternion.Slerp(fromRest ? live : _gun[from], toRest ? live : _gun[to], s);
        float swivel = (fromRest ? 0f : Swivel[from]) + ((toRest ? 0f : Swivel[to]) - (fromRest ? 0f : Swivel[from])) * s;
        // Between two held keys, the arm solver picks the hand turn from the grip point, the
        // blended wrist and the swivel. The grip offset is then divided back out to give the gun's
        // turn.
        if (!fromRest && !toRest)
            turn = Quaternion.Normalize(_arm.Hand(grip, Quaternion.Slerp(_wrist[from], _wrist[to], s), swivel) * Quaternion.Inverse(_grip));
        view = (fromRest ? rest : View[from]) + ((toRest ? rest : View[to]) - (fromRest ? rest : View[from])) * s;
        grip = Vector3.Lerp(liveGrip, grip, weight);
        turn = Quaternion.Slerp(live, turn, weight);
        // The gun origin is placed so that the pin, turned with the gun, lands exactly on the
        // blended grip point.
        at = grip - Vector3.Transform(pin, turn);
        view = rest + (view - rest) * weight;
        HeldSwivel = swivel * weight;
        InspectGunKey fromKey = Motion.Gun[from];
        InspectGunKey toKey = Motion.Gun[to];
        at.Y += (fromKey.Rise + (toKey.Rise - fromKey.Rise) * s) * weight;
        // With no toss near, the view is raised so that the whole gun fits at this pose. Fill is
        // taken as at least 1.
        if (!fromRest && !toRest && !Motion.IsTwirl(to) && toKey.Toss <= 0f && TossAt(time) < 0)
        {
            InspectGunKey whole = Whole;
            whole.Fill = MathF.Max(1f, MathF.Max(fromKey.Fill, toKey.Fill));
            view = MathF.Max(view, rest + (ViewFor(in whole, in _rig, turn, at, _gripAt) - rest) * weight);
        }
    }

    /// <summary>When the toss into a key leaves the hand, and how long it is in the air.</summary>
    private (float Start, float Length) Flight(int key)
    {
        // The start is backed off from the catch key by the flight time, so the gun lands exactly
        // on that key's time.
        float flight = InspectMotion.TossFlight(Motion.Gun[key].Toss, Motion.Gun[key].Gravity);
        return (Motion.Gun[key].Time * Slow - flight, flight);
    }

    /// <summary>The key whose toss is under way at this time, or -1.</summary>
    private int TossAt(float time)
    {
        InspectGunKey[] keys = Motion.Gun;
        // Key 0 is skipped because a toss always runs into a key from the one before it. The
        // window runs from 0.3 s before the throw to 0.5 s after the catch, the same range over
        // which HandBeat moves the hand. The first key whose window holds the time wins.
        for (int key = 1; key < keys.Length; key++)
        {
            if (keys[key].Toss <= 0f)
                continue;
            float start = Flight(key).Start;
            if (time >= start - 0.3f && time < keys[key].Time * Slow + 0.5f)
                return key;
        }
        return -1;
    }

    public bool Beating { get; private set; }

    /// <summary>
    /// Overrides the keyed gun pose while key's toss is near. It moves the hand through HandBeat's
    /// dip and pitch and comfort-limits it, storing the result in HeldAt and HeldTurn. During
    /// flight, at and turn become a free ballistic pose; otherwise they carry the spin wound up
    /// before the throw or settling after the catch.
    /// </summary>
    private void Toss(int key, float time, float weight, Vector3 pin, Vector3 liveAt, Quaternion live, float rest,
        ref Vector3 at, ref Quaternion turn)
    {
        InspectGunKey from = Motion.Gun[key - 1];
        InspectGunKey to = Motion.Gun[key];
        var (start, flight) = Flight(key);
        // The upward speed that climbs exactly Toss under Gravity, from v² = 2gh. For example, g =
        // 9.8 and Toss = 0.2 give about 1.98.
        float launch = MathF.Sqrt(2f * to.Gravity * to.Toss);
        float sinceThrow = time - start;
        float sinceCatch = time - to.Time * Slow;
        float spinTotal = to.Spin - from.Spin;
        float flipTotal = to.Flip - from.Flip;
        // Spin and flip are spread over the flight plus one TossRide. Half a ride turns in the
        // hand before release and half after the catch.
        float spinRate = spinTotal / (flight + TossRide);
        float flipRate = flipTotal / (flight + TossRide);
        Beating = true;
        HandBeat(sinceThrow, sinceCatch, flight, launch, out float beat, out float pitch);
        Vector3 up = _rig.Up.LengthSquared() > 1e-6f ? Vector3.Normalize(_rig.Up) : Vector3.UnitY;
        Vector3 pinned = at + Vector3.Transform(pin, turn);
        Quaternion keyed = turn;

        Quaternion Wrist(float degrees)
        {
            return Quaternion.Normalize(keyed * Quaternion.CreateFromAxisAngle(_spin, degrees * weight * (MathF.PI / 180f)));
        }

        Quaternion Turned(Quaternion held, float spin, float flip)
        {
            return Quaternion.Normalize(held
                * Quaternion.CreateFromAxisAngle(_spin, (from.Spin + spin) * (MathF.PI / 180f))
                * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (from.Flip + flip) * (MathF.PI / 180f)));
        }

        // Finds where the gun's _centre would be at a keyed time, held 0.02 above along up, once
        // turned by a whip plus a spin and flip about the pin. The thrown and caught ends of the
        // flight come from this.
        Vector3 Centre(float when, float whip, float spin, float flip)
        {
            Held(when, weight, liveAt, live, rest, out Vector3 heldPin, out Vector3 heldAt, out Quaternion heldTurn,
                out _, out _, out _, out _);
            Quaternion whipped = Quaternion.Normalize(heldTurn * Quaternion.CreateFromAxisAngle(_spin, whip * weight * (MathF.PI / 180f)));
            Quaternion spun = Turned(whipped, spin, flip);
            return heldAt + Vector3.Transform(heldPin, heldTurn) + up * 0.02f - Vector3.Transform(heldPin, spun)
                + Vector3.Transform(_centre, spun);
        }

        // The pitch is scaled by WristKept before use, and only when there is any.
        if (pitch != 0f)
            pitch *= WristKept(at, keyed, up * (beat * weight), Quaternion.Normalize(Wrist(pitch) * Quaternion.Inverse(keyed)));
        HeldTurn = Wrist(pitch);
        HeldAt = pinned + up * (beat * weight) - Vector3.Transform(pin, HeldTurn);
        Vector3 hand = HeldAt + Vector3.Transform(_heldGripAt, HeldTurn);
        // The dipped, pitched hand is comfort-limited. The gun is then moved back so the grip
        // point stays where the hand is.
        HeldTurn = Quaternion.Normalize(_arm.Comfort(hand, HeldTurn * _grip, HeldSwivel) * Quaternion.Inverse(_grip));
        HeldAt = hand - Vector3.Transform(_heldGripAt, HeldTurn);

        Quaternion tossTurn;
        Vector3 tossAt;
        // Airborne: the centre travels in a straight line from the thrown point to the caught
        // point. It is lifted by the projectile height launch·t − ½gt², which is 0 at the throw.
        // The whip unwinds as s goes from 0 to 1.
        if (sinceThrow >= 0f && sinceCatch < 0f)
        {
            float s = sinceThrow / flight;
            Vector3 thrown = Centre(start, TossWhip, spinRate * TossRide / 2f, flipRate * TossRide / 2f);
            Vector3 caught = Centre(to.Time * Slow, 0f, spinTotal - spinRate * TossRide / 2f, flipTotal - flipRate * TossRide / 2f);
            tossTurn = Turned(Wrist(TossWhip * (1f - s)), spinRate * (TossRide / 2f + sinceThrow), flipRate * (TossRide / 2f + sinceThrow));
            tossAt = Vector3.Lerp(thrown, caught, s)
                + up * (launch * sinceThrow - 0.5f * to.Gravity * sinceThrow * sinceThrow)
                - Vector3.Transform(_centre, tossTurn);
            Free = true;
        }
        else
        {
            float spun, flipped;
            if (sinceThrow < 0f)
            {
                // In the hand, before the throw, wind grows from 0 to TossRide over the last ride.
                // The spin grows as its square, so it starts from rest.
                float wind = MathF.Max(0f, sinceThrow + TossRide);
                spun = spinRate * wind * wind / 0.14f;
                flipped = flipRate * wind * wind / 0.14f;
            }
            else
            {
                float settle = MathF.Min(sinceCatch, TossRide);
                // After the catch, extra starts at −TossRide/2, so the spin joins the caught spin
                // with no jump. Its slope starts at 1, continuing the flight rate, and falls to 0
                // when settle reaches 0.07.
                float extra = settle - settle * settle / 0.14f - TossRide / 2f;
                spun = spinTotal + spinRate * extra;
                flipped = flipTotal + flipRate * extra;
            }
            tossTurn = Turned(HeldTurn, spun, flipped);
            tossAt = HeldAt + Vector3.Transform(pin, HeldTurn) - Vector3.Transform(pin, tossTurn);
            // Free also covers the moment just before release and one ride after the catch.
            Free = sinceThrow >= -0.07f && sinceCatch < TossRide;
        }
        if (weight < 1f)
        {
            tossAt = Vector3.Lerp(HeldAt, tossAt, weight);
            tossTurn = Quaternion.Slerp(HeldTurn, tossTurn, weight);
        }
        at = tossAt;
        turn = tossTurn;
        // Flipped tosses move the holding hand sideways by TossAside, toward the side the pin's X
        // lies on. This eases in over 0.15 s after the throw and eases out over one TossRide after
        // the catch.
        if (flipTotal == 0f || sinceThrow < 0f)
            return;
        float aside = sinceCatch < 0f ? Smooth(sinceThrow / 0.15f) : 1f - Smooth(sinceCatch / TossRide);
        HeldAt += Vector3.Transform(new Vector3(pin.X < 0f ? -TossAside : TossAside, 0f, 0f), HeldTurn) * (aside * weight);
    }

    /// <summary>How far the hand dips and pitches around a toss: the wind-up, the throw, the wait and
    /// a damped give on the catch.</summary>
    private static void HandBeat(float tau, float after, float flight, float v0, out float dy, out float pitch)
    {
        float Smooth(float x)
        {
            return x * x * (3f - 2f * x);
        }

        // A cubic Hermite segment. The end slopes are multiplied by k, the segment's duration, so
        // that m0 and m1 stay rates per second while u runs from 0 to 1.
        float Hermite(float p0, float m0, float p1, float m1, float k, float u)
        {
            float u2 = u * u;
            float u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * p0 + (u3 - 2f * u2 + u) * k * m0 + (3f * u2 - 2f * u3) * p1 + (u3 - u2) * k * m1;
        }

        dy = 0f;
        pitch = 0f;
        if (after >= 0f)
        {
            if (after >= 0.5f)
                return;
            // A damped spring at 6π rad/s with damping ratio 0.5. At the catch, dy is 0.02 and its
            // slope is −v0, matching the end of the flight curve. It is faded to 0 over its last
            // 0.1 s and cut off at 0.5 s.
            float omega = 18.849556f;
            float damped = omega * MathF.Sqrt(0.75f);
            dy = MathF.Exp(-0.5f * omega * after)
                * (0.02f * MathF.Cos(damped * after) + (-v0 + 0.5f * omega * 0.02f) / damped * MathF.Sin(damped * after));
            if (after > 0.4f)
                dy *= Smooth((0.5f - after) / 0.1f);
            float sag = MathF.Max(0f, -dy);
            // A soft knee: sags much smaller than TossKnee give almost no pitch, and larger ones
            // give pitch close to sag·TossPress.
            pitch = sag * sag / (sag + TossKnee) * TossPress;
            return;
        }
        if (tau < -0.3f)
            return;
        if (tau < -0.14f)
        {
            // Crouch: over 0.16 s the hand drops 0.04 and tips to −12 degrees.
            float crouch = Smooth((tau + 0.3f) / 0.16000001f);
            dy = -0.04f * crouch;
            pitch = -12f * crouch;
            return;
        }
        if (tau < 0f)
        {
            float u = (tau + 0.14f) / 0.14f;
            // Throw: rising from the crouch, the hand leaves at height 0.02 with upward speed v0.
            // Meanwhile the pitch swings from −12 to +10.
            dy = Hermite(-0.04f, 0f, 0.02f, v0, 0.14f, u);
            pitch = -12f + 22f * Smooth(u);
            return;
        }
        pitch = 10f * (1f - Smooth(MathF.Min(1f, tau / 0.15f)));
        // Follow-through: the hand climbs from 0.02 to 0.04 in rise seconds and settles back to
        // 0.02 by 0.15 s. It waits until hold, then reaches up to 0.035 until reach. Finally it
        // drops to meet the gun, arriving at speed −v0. For example, v0 = 2 gives rise = 0.02.
        float rise = 0.04f / v0;
        float hold = MathF.Max(0.15f, flight - TossMeet);
        float reach = MathF.Max(hold, flight - SupportFace);
        dy = tau < rise ? Hermite(0.02f, v0, 0.04f, 0f, rise, tau / rise)
            : tau < 0.15f ? Hermite(0.04f, 0f, 0.02f, 0f, 0.15f - rise, (tau - rise) / (0.15f - rise))
            : tau < hold ? 0.02f
            : tau < reach ? Hermite(0.02f, 0f, 0.035f, 0f, reach - hold, (tau - hold) / (reach - hold))
            : Hermite(0.035f, 0f, 0.02f, -v0, flight - reach, (tau - reach) / (flight - reach));
    }

    private float TossFingers(float time)
    {
        // Finger weight for a toss, from 0 to 1. It opens across 0.08 s centred on the throw,
        // stays open through the catch plus one ride, then closes over 0.16 s.
        int key = TossAt(time);
        if (key < 0)
            return 0f;
        float start = Flight(key).Start;
        float sinceCatch = time - Motion.Gun[key].Time * Slow;
        if (!(sinceCatch >= 0f))
            return Smooth((time - start + 0.04f) / 0.08f);
        return 1f - Smooth((sinceCatch - TossRide) / 0.16f);
    }

    public string IndexFault { get; private set; }

    public string MagNote { get; private set; }

    private float IndexOff(float bend, Vector3 grip, Quaternion gripTurn, Vector3 gunAt, Quaternion gun,
        (Quaternion, Vector3)[] moved, bool fixedOnly)
    {
        // Samples the midpoint and far end of each of the three index bones, six points in all. It
        // returns the smallest gap from these to the gun, shifted by _indexShift and less 0.008.
        Span<Vector3> joints = stackalloc Vector3[4];
        InspectHand.Line(1, bend, joints, true);
        float nearest = float.MaxValue;
        for (int bone = 0; bone < 3; bone++)
        {
            for (int half = 1; half <= 2; half++)
            {
                nearest = MathF.Min(nearest, Gap(grip + Vector3.Transform(Vector3.Lerp(joints[bone], joints[bone + 1], half / 2f), gripTurn),
                    gunAt, gun, moved, fixedOnly, -1, -2));
            }
        }
        return nearest + _indexShift - 0.008f;
    }

    private static Vector3 Trigger(in InspectRig rig, Vector3 gripAt, Quaternion grip)
    {
        Vector3 trigger = gripAt + Vector3.Transform(IndexKnuckle, grip) + KnuckleToTrigger;
        // The trigger point keeps the knuckle's height and depth, but is set on the rig's centre
        // line in X.
        return new Vector3(rig.Centre.X, trigger.Y, trigger.Z);
    }

    public bool Free { get; private set; }

    public Vector3 HeldAt { get; private set; }

    public Quaternion HeldTurn { get; private set; }

    public bool Twirling { get; private set; }

    public float HeldSwivel { get; private set; }

    public Vector3 GripElbow()
    {
        return _arm.Elbow(HeldAt + Vector3.Transform(_heldGripAt, HeldTurn), HeldSwivel);
    }

    public float OffSwivel { get; private set; }

    public Vector3 OffElbow(Vector3 hand)
    {
        return _off.Elbow(hand, OffSwivel);
    }

    public Vector3 OffElbowAt(float time, float weight, Vector3 hand)
    {
        return _off.Elbow(hand, SwivelAt(time) * weight);
    }

    /// <summary>Works out the off elbow's swivel for every frame at sixty a second, and lets
    /// it change by no more than four degrees a frame either way.</summary>
    private void BakeSwivel()
    {
        // Sixty frames a second, plus two so the last time still has a next frame to interpolate
        // toward. For example, 2 s gives 122 frames. Frames where the off hand rests stay at 0.
        int frames = (int)(Seconds / (1f / 60f)) + 2;
        float[] outward = new float[frames];
        float[] inward = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            float time = frame * (1f / 60f);
            if (!HandOff(time))
                continue;
            GunPose(time, 1f, _rig.GunAt, _rig.Gun, _rig.TanHalf, out Vector3 gunAt, out Quaternion gun, out _);
            OffPose(time, gunAt, gun, out _, out _);
            outward[frame] = MathF.Max(0f, OffSwivel);
            inward[frame] = MathF.Max(0f, -OffSwivel);
        }
        const float perFrame = 4f;
        // Outward and inward swivels are spread separately. A forward pass and a backward pass
        // turn each peak into ramps falling 4 degrees a frame. Values are only ever raised, never
        // lowered. The two sides are then recombined as outward minus inward.
        foreach (float[] side in new[] { outward, inward })
        {
            for (int i = 1; i < frames; i++)
                side[i] = MathF.Max(side[i], side[i - 1] - perFrame);
            for (int i = frames - 2; i >= 0; i--)
                side[i] = MathF.Max(side[i], side[i + 1] - perFrame);
        }
        float[] swivels = new float[frames];
        for (int i = 0; i < frames; i++)
            swivels[i] = outward[i] - inward[i];
        _offSwivels = swivels;
    }

    private float SwivelAt(float time)
    {
        if (_offSwivels.Length == 0)
            return 0f;
        // Clamping just under the last index keeps index + 1 inside the table. The value is linear
        // between the two frames.
        float frame = Math.Clamp(time / (1f / 60f), 0f, _offSwivels.Length - 1.001f);
        int index = (int)frame;
        return _offSwivels[index] + (_offSwivels[index + 1] - _offSwivels[index]) * (frame - index);
    }

    /// <summary>The swivel that costs least, searched coarsely over the whole range and then
    /// finely around the best one found.</summary>
    private float OffSwivelFor(Vector3 at, Quaternion turn, Vector3 gunAt, Quaternion gun)
    {
        // No cost at 0 means the swivel is left at 0. Otherwise a new swivel must beat the best by
        // more than 1e-5, so ties keep the earlier value.
        if (OffCost(0f, at, turn, gunAt, gun) <= 0f)
            return 0f;
        float best = OffCost(0f, at, turn, gunAt, gun);
        float swivel = 0f;
        for (int pass = 0; pass < 2; pass++)
        {
            // The first pass steps by JumpMove from −20 to WristFold. The second steps by
            // IndexTime within one JumpMove either side of the first pass's best.
            float step = pass == 0 ? JumpMove : IndexTime;
            float low = pass == 0 ? -20f : MathF.Max(-20f, swivel - JumpMove);
            float high = pass == 0 ? WristFold : MathF.Min(WristFold, swivel + JumpMove);
            for (float tried = low; tried <= high + 0.0001f; tried += step)
            {
                float cost = OffCost(tried, at, turn, gunAt, gun);
                if (cost < best - 1e-5f)
                {
                    best = cost;
                    swivel = tried;
                }
            }
        }
        return swivel;
    }

    public void GripPose(Vector3 at, Quaternion turn, out Vector3 hand, out Quaternion handTurn)
    {
        hand = at + Vector3.Transform(_heldGripAt, turn);
        handTurn = turn * _grip;
    }

    public bool HandOff(float time)
    {
        Motion.HandSpan(time / Slow, out int from, out int to, out _);
        return Motion.Hand[from].On != InspectHold.Rest || Motion.Hand[to].On != InspectHold.Rest;
    }

    public void HandPose(float time, float weight, Vector3 gunAt, Quaternion gun, Vector3 liveAt, Quaternion live,
        out Vector3 at, out Quaternion turn)
    {
        Motion.HandSpan(time / Slow, out int from, out int to, out float s);
        // A clasp regrip's span fraction is reshaped by RegripMove before anything uses it.
        if (from != to && Motion.ClaspRegrip(to, _held))
            s = InspectMotion.RegripMove(s);
        _keyedPress = 0f;
        _keyedSunk = 0f;
        float pressedMore = 0f;
        if (_handPress.Length != 0)
        {
            _keyedPress = _handPress[from] + (_handPress[to] - _handPress[from]) * s;
            _keyedSunk = _handSunk[from] + (_handSunk[to] - _handSunk[from]) * s;
            // pressedMore is how much deeper the keyed pose presses than its offset-free anchor
            // allows. The lift test later gives that much back.
            pressedMore = MathF.Max(0f, _handPressed[from] + (_handPressed[to] - _handPressed[from]) * s - _keyedPress);
        }
        Place(from, time, weight, gunAt, gun, liveAt, live, out Vector3 fromAt, out Quaternion fromTurn);
        Place(to, time, weight, gunAt, gun, liveAt, live, out Vector3 toAt, out Quaternion toTurn);
        if (Motion.Hand[from].On != InspectHold.Rest)
            fromAt = _off.Within(fromAt);
        if (Motion.Hand[to].On != InspectHold.Rest)
            toAt = _off.Within(toAt);
        Vector3 path = Vector3.Lerp(fromAt, toAt, s);
        if (from != to && s > 0f && s < 1f && !Rides(from))
        {
            Quaternion toGun = Quaternion.Inverse(gun);
            Vector3 localFrom = Vector3.Transform(fromAt - gunAt, toGun);
            Vector3 localTo = Vector3.Transform(toAt - gunAt, toGun);
            Vector3 centre = _rig.Centre;
            Vector3 extents = _rig.Extents;
            // A move that crosses the gun's box, shrunk by 5 mm, follows a quadratic curve around
            // the box. The crossing comes from the baked _around table when there is one. With
            // control = 2·side − midpoint, the curve passes exactly through side at s = 0.5.
            if (_around.Length != 0
                    ? _around[from]
                    : Crosses(localFrom, localTo, centre - extents + new Vector3(0.005f), centre + extents - new Vector3(0.005f)))
            {
                // The detour point is 6 cm beyond the gun's −X face, half its height below centre.
                // Its depth is the mean of the two ends, kept within the box.
                Vector3 side = gunAt + Vector3.Transform(new Vector3(centre.X - extents.X - 0.06f, centre.Y - 0.5f * extents.Y,
                    Math.Clamp((localFrom.Z + localTo.Z) / 2f, centre.Z - extents.Z, centre.Z + extents.Z)), gun);
                Vector3 control = 2f * side - (fromAt + toAt) / 2f;
                path = (1f - s) * (1f - s) * fromAt + 2f * s * (1f - s) * control + s * s * toAt;
            }
        }
        bool regrip = from != to && Motion.Hand[to].Regrip;
        Quaternion regripTurn = Quaternion.Identity;
        if (regrip)
            Regrip(from, to, s, time, weight, gunAt, gun, out path, out regripTurn);
        Vector3 blended = Vector3.Lerp(liveAt, path, weight);
        at = _off.Within(blended);
        Vector3 placed = at;
        Quaternion wanted = regrip
            ? regripTurn
            : from != to && (Motion.Hand[from].On == InspectHold.Away || Motion.Hand[to].On == InspectHold.Away)
                ? _off.Hand(at, Quaternion.Slerp(_off.Wrist(fromAt, fromTurn, 0f), _off.Wrist(toAt, toTurn, 0f), s), 0f)
                : Quaternion.Slerp(fromTurn, toTurn, s);
        Quaternion held = Quaternion.Slerp(live, wanted, weight);
        // Without baked swivels, a swivel is searched live. The moved-parts table must be brought
        // up to this time first.
        if (_offSwivels.Length == 0)
            Moved(time, _handMoved);
        float swivel = _offSwivels.Length != 0 ? SwivelAt(time) * weight : OffSwivelFor(at, held, gunAt, gun);
        OffSwivel = swivel;
        turn = _off.Comfort(at, held, swivel);
        // The comfort limit turns the hand about the wrist, so the hand is moved back to keep the
        // palm point where it was. The limit is then applied once more at the new place.
        Vector3 palm = at + Vector3.Transform(Palm, held);
        at = _off.Within(palm - Vector3.Transform(Palm, turn));
        turn = _off.Comfort(at, turn, swivel);
        // The angle in degrees between the wanted and the comfort-limited turn, from 2·acos|dot|.
        OffHeldBack = 2f * MathF.Acos(MathF.Min(1f, MathF.Abs(Quaternion.Dot(Quaternion.Normalize(held), turn)))) * 180f / MathF.PI;

        // A hand riding on a part keeps its carry offset relative to the held turn and returns at
        // once. It skips nudges, lifting and clasp clearing. The carry fields are only written
        // while _carryFix is empty.
        if (Rides(from) && !_takingHold)
        {
            Vector3 rideAt;
            Quaternion rideTurn;
            if (_rideHold.Length == 0)
            {
                rideAt = Vector3.Zero;
                rideTurn = Quaternion.Identity;
            }
            else
            {
                (rideAt, rideTurn) = _rideHold[from];
            }
            Quaternion carried = Quaternion.Normalize(held * Quaternion.Slerp(Quaternion.Identity, rideTurn, weight));
            at = _off.Within(placed + Vector3.Transform(rideAt * weight, held));
            palm = at + Vector3.Transform(Palm, carried);
            if (_carryFix.Length == 0)
            {
                _carryLimited = _off.Comfort(at, carried, swivel);
                _carryWanted = carried;
                _carryPalm = palm;
                _carryHeld = Held(Motion.Hand[from].Part, time);
            }
            turn = carried;
            return;
        }

        if (_leave.Length != 0 && from != to)
        {
            Nudge(_leave[from], (1f - s) * weight, ref at, ref turn, gunAt, gun);
            Nudge(_enter[from], s * weight, ref at, ref turn, gunAt, gun);
        }

        if ((OnGun(Motion.Hand[from].On) || OnGun(Motion.Hand[to].On)) && !_unlifted)
        {
            Moved(time, _handMoved);
            Vector3 lift = -Vector3.Transform(_palmFaces, turn);
            Vector3 startAt = at;
            Quaternion startTurn = turn;
            // Pushes the hand back along its palm normal, by the overshoot beyond the 0.015
            // tolerance plus LiftPast. This repeats up to eight times, comfort-limiting after each
            // push.
            for (int step = 0; step < 8; step++)
            {
                float deeper = OffDeeper(at, turn, gunAt, gun, _handMoved, _poseView) - pressedMore;
                if (deeper <= 0.015f)
                    break;
                at = _off.Within(at + lift * (deeper - 0.015f + LiftPast));
                turn = _off.Comfort(at, turn, swivel);
            }
            if (at != startAt)
            {
                float clear = 1f;
                float sunk = 0f;
                // Eight halvings find, to 1/256, the least fraction of the lift that still clears.
                // This keeps the hand from hovering further out than needed.
                for (int step = 0; step < 8; step++)
                {
                    float mid = (sunk + clear) / 2f;
                    if (OffDeeper(Vector3.Lerp(startAt, at, mid), Quaternion.Slerp(startTurn, turn, mid), gunAt, gun, _handMoved, _poseView)
                        - pressedMore <= 0.015f)
                        clear = mid;
                    else
                        sunk = mid;
                }
                at = Vector3.Lerp(startAt, at, clear);
                turn = Quaternion.Slerp(startTurn, turn, clear);
            }
        }

        if (ClaspSpan(from, to))
        {
            Moved(time, _handMoved);
            Motion.FingersAt(time / Slow, out var shape, _held);
            bool moving = from != to && Motion.ClaspRegrip(to, _held) && s > 0f && s < 1f;
            if (ClaspDepth(at, turn, gunAt, gun, shape, moving) > 0.002f)
            {
                Vector3 up = Vector3.Transform(Vector3.UnitY, turn);
                // Raises the hand along its own up axis, by at most 4 cm. Eight halvings narrow
                // the clearing height to about 0.16 mm, and the clear side, far, is kept.
                float far = 0.04f;
                float near = 0f;
                for (int step = 0; step < 8; step++)
                {
                    float mid = (near + far) / 2f;
                    if (ClaspDepth(_off.Within(at + up * mid), turn, gunAt, gun, shape, moving) > 0.002f)
                        near = mid;
                    else
                        far = mid;
                }
                at = _off.Within(at + up * far);
            }
        }

        if (from != to && (Motion.Hand[from].On == InspectHold.Rest || Motion.Hand[to].On == InspectHold.Rest))
        {
            // Toward the resting end, fixes fade out. With from resting, s = 0 gives the raw
            // blended path and s = 1 the fully fixed pose.
            float toward = Motion.Hand[from].On == InspectHold.Rest ? s : 1f - s;
            at = Vector3.Lerp(blended, at, toward);
            turn = Quaternion.Normalize(Quaternion.Slerp(held, turn, toward));
        }
    }

    public float OffScale(float time, float weight, ref Vector3 at, Quaternion turn)
    {
        float scale = 1f + (Motion.ScaleAt(MotionTime(time)) - 1f) * weight;
        // Moves the hand so that its palm point stays put while the hand is scaled about its
        // origin. This works because at + scale·P must equal the old at + P.
        at += Vector3.Transform(Palm, turn) * (1f - scale);
        return scale;
    }

    private void OffPose(float time, Vector3 gunAt, Quaternion gun, out Vector3 at, out Quaternion turn)
    {
        Quaternion fromGun = Quaternion.Inverse(_rig.Gun);
        // The live off hand is the rig's rest pose relative to the gun, carried along with the
        // current gun. The offset is taken into the rig gun's frame and put back out through gun,
        // at full weight.
        HandPose(time, 1f, gunAt, gun,
            gunAt + Vector3.Transform(Vector3.Transform(_rig.OffAt - _rig.GunAt, fromGun), gun),
            gun * fromGun * _rig.Off, out at, out turn);
    }

    /// <summary>How much deeper the forearm or palm reaches into the gun than is allowed.</summary>
    private float OffDeeper(Vector3 wrist, Quaternion hand, Vector3 gunAt, Quaternion gun, (Quaternion, Vector3)[] moved, float view)
    {
        // The forearm may sink as far as the base allowance or the keyed allowance, whichever is
        // larger. The palm counts only when Seen at this view. It is allowed 0.015 plus its press
        // allowance.
        float forearm = Sunk(_off.Elbow(wrist, OffSwivel), wrist, hand, gunAt, gun, moved, view, false)
            - MathF.Max(_offForearmSunk, _keyedSunk);
        Vector3 palm = wrist + Vector3.Transform(Palm, hand);
        return MathF.Max(forearm, Seen(palm, view)
            ? 0.015f - Gap(palm, gunAt, gun, moved, false, -1, -2) - MathF.Max(_offPalmSunk, _keyedPress)
            : 0f);
    }

    /// <summary>
    /// For each hand key, records how far the palm may press into the gun and how far the forearm
    /// may sink. Away and Open keys stay 0, and Rest keys get the base allowances. Gaps are
    /// measured in the gun's own frame.
    /// </summary>
    private void Presses(in InspectRig rig, Vector3 offAt, Quaternion off)
    {
        InspectHandKey[] keys = Motion.Hand;
        float[] press = new float[keys.Length];
        float[] pressed = new float[keys.Length];
        float[] sunk = new float[keys.Length];
        for (int key = 0; key < keys.Length; key++)
        {
            InspectHold on = keys[key].On;
            if (on == InspectHold.Away || on == InspectHold.Open)
                continue;
            if (on == InspectHold.Rest)
            {
                press[key] = _offPalmSunk;
                pressed[key] = _offPalmSunk;
                sunk[key] = _offForearmSunk;
                continue;
            }
            Vector3 at = _handAt[key];
            Quaternion turn = _hand[key];
            // For part-anchored keys, press is measured at the anchor with Offset cleared, while
            // pressed uses the keyed pose. Their difference gives HandPose's pressedMore.
            if (keys[key].Part >= 0)
            {
                InspectHandKey anchored = keys[key];
                anchored.Offset = default;
                Anchor(in anchored, in rig, offAt, off, out at, out turn, float.NaN);
            }
            press[key] = MathF.Max(0f, 0.015f - Gap(at + Vector3.Transform(Palm, turn),
                Vector3.Zero, Quaternion.Identity, _handMoved, false, -1, -2));
            pressed[key] = MathF.Max(0f, 0.015f - Gap(_handAt[key] + Vector3.Transform(Palm, _hand[key]),
                Vector3.Zero, Quaternion.Identity, _handMoved, false, -1, -2));
            Vector3 wrist = rig.GunAt + Vector3.Transform(at, rig.Gun);
            sunk[key] = Sunk(_off.Elbow(wrist, 0f), wrist, rig.Gun * turn, rig.GunAt, rig.Gun, _handMoved,
                float.PositiveInfinity, false);
        }
        _handPress = press;
        _handPressed = pressed;
        _handSunk = sunk;
    }
}

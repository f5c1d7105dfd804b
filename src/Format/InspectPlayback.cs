using System;
using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// Pose helpers for the inspect animation, built on System.Numerics vectors and quaternions.
/// </summary>
public static class InspectPlayback
{
    public const float MaxPush = 0.2f;
    /// <summary>
    /// Time over which the view blend eases in after the clip starts and out before it ends, in the
    /// clip's seconds.
    /// </summary>
    private const float ViewEdge = 0.15f;

    /// <summary>The shot's carried gun offset and turn.</summary>
    public static (Vector3, Quaternion) Gun(
        InspectClip clip, float time, InspectBind bind,
        (Vector3, Quaternion) steady, (Vector3, Quaternion) live,
        float movement, float weight)
    {
        // Without a carried live hold, the clip's gun pose is blended over the live pose. Weight
        // zero leaves the live pose untouched and weight one gives the clip's pose.
        if (!clip.CarriesLiveHold)
        {
            clip.GunAt(time, bind, live.Item1, live.Item2, weight,
                out var clipAt, out var clipTurn);
            return (Vector3.Lerp(live.Item1, clipAt, weight),
                Quaternion.Slerp(live.Item2, clipTurn, weight));
        }

        // A follow hold passes 1 to the sway in place of the movement.
        clip.CarriedGunAt(time, bind, steady, live,
            clip.LiveSwayAt(time, weight, clip.FollowHold ? 1f : movement),
            weight, out var pos, out var turn);
        return (pos, turn);
    }

    /// <summary>
    /// The turn back to ready: the offset and the turn applied to the
    /// live pose in proportion to the weight.
    /// </summary>
    public static (Vector3, Quaternion) SwitchReturn(
        (Vector3, Quaternion) live, Vector3 offset, Quaternion turn,
        float weight)
        => (live.Item1 + offset * weight,
            Quaternion.Normalize(Quaternion.Slerp(
                Quaternion.Identity, turn, weight) * live.Item2));

    /// <summary>
    /// The view's half-angle tangent and placement offset. An item with
    /// its own field of view blends it in by the weight; otherwise the
    /// clip's own half-angle is blended in by the weight, eased in and
    /// out at both ends of the clip.
    /// </summary>
    public static (float TanHalf, Vector3 View) View(
        InspectClip clip, float time, float weight, float nativeTanHalf)
    {
        // Smoothstep of t over ViewEdge. It is 0 at t ≤ 0, 1 from ViewEdge on, and 0.5 at t =
        // 0.075.
        float Edge(float t)
        {
            var c = System.Math.Clamp(t / ViewEdge, 0f, 1f);
            return c * c * (3f - 2f * c);
        }

        // Without an item field of view, the clip's half-angle is taken as a ratio to the native
        // one, so nativeTanHalf must not be zero.
        var presence = clip.HasItemFov
            ? clip.ItemFovScaleAt(time)
            : clip.TanHalf / nativeTanHalf;
        // An item field of view skips the edge easing and follows the weight alone.
        var blend = clip.HasItemFov
            ? weight
            : weight * Edge(time) * Edge(clip.Seconds - time);
        // Blend zero keeps the native tangent and blend one gives native times presence. With a
        // native tangent of 0.7 and a clip tangent of 0.5, blend one returns 0.5.
        return (nativeTanHalf * (1f + (presence - 1f) * blend),
            clip.PlacementAt(time) * blend);
    }

    /// <summary>
    /// The hands an item with its own shot holds: the holder's hands with
    /// the hold turn set back by the stock gun turn. When the shot keeps
    /// the hold (a carried live hold or a frozen melee pose) the stock
    /// hands are carried in as well, fully for a follow hold or a frozen
    /// melee pose and otherwise against this moment's sway.
    /// </summary>
    public static InspectLive AuthoredHands(
        InspectClip clip, float time, float weight,
        in InspectLive stock, in InspectLive holder,
        Quaternion beforeTurn, bool frozenMelee)
    {
        var hands = holder;
        // Setting the stock gun turn back from beforeTurn leaves only the turn the shot adds on
        // top of it.
        hands.HoldTurn = Quaternion.Normalize(
            beforeTurn * Quaternion.Inverse(stock.Gun));
        if (frozenMelee || clip.CarriesLiveHold)
        {
            // The carry amount is 1 for a frozen melee pose or a follow hold, otherwise one minus
            // the sway at zero movement.
            InspectClip.CarryHands(in stock, ref hands,
                frozenMelee || clip.FollowHold ? 1f
                    : 1f - clip.LiveSwayAt(time, weight, 0f));
        }
        return hands;
    }

    /// <summary>
    /// One part of a shot faded by a weight: the turn slerped from
    /// identity, and the translation adjusted so the part still turns
    /// about the pivot. Weight one is the part itself, zero is identity.
    /// </summary>
    public static (Quaternion Turn, Vector3 Move) FadePart(
        Vector3 pivot, Quaternion turn, Vector3 move, float weight)
    {
        // The endpoints skip the slerp, so weight one returns the inputs and weight zero returns
        // identity without rounding.
        if (weight >= 1f) return (turn, move);
        if (weight <= 0f) return (Quaternion.Identity, Vector3.Zero);
        var eased = Quaternion.Slerp(Quaternion.Identity, turn, weight);
        // This is the pivot's displacement under the full part. The faded part moves the pivot by
        // weight times it (half of it at weight 0.5) while turning by the eased turn.
        var composite = Vector3.Transform(pivot, turn) + move - pivot;
        return (eased, pivot + composite * weight
            - Vector3.Transform(pivot, eased));
    }

    /// <summary>
    /// One finger after the inspect pose, its turn taken relative to its
    /// parent's turn and basis, played at <paramref name="share"/> of it.
    /// </summary>
    public static Quaternion Finger(
        Quaternion own, Quaternion turn, Quaternion parentTurn,
        Quaternion basis, Quaternion parentBasis, float share)
        => Quaternion.Slerp(own,
            Quaternion.Normalize(Quaternion.Inverse(parentTurn
                * parentBasis) * turn * basis), share);

    /// <summary>
    /// One hand's finger poses as a joint clip, sampled at a fixed tick.
    /// </summary>
    public static ForgeVisual.JointClip FingerClip(
        InspectClip clip, bool right)
    {
        // One sample every 1/120 s.
        var tick = 0.008333334f;
        // The ceiling covers a partial last tick, and the two extra samples clamp to the clip's
        // end. A 1 s clip gives 122 samples, and a zero-length clip still gives 2.
        var ticks = (int)System.MathF.Ceiling(clip.Seconds / tick) + 2;
        // Fifty joint turns per sample. All stay identity except this hand's fifteen, written at
        // offset 35 when right is set and 20 otherwise.
        var pose = new System.Numerics.Quaternion[ticks * 50];
        System.Array.Fill(pose, System.Numerics.Quaternion.Identity);
        // The scratch is allocated once outside the loop, since a stackalloc inside it would grow
        // the stack on every pass.
        Span<float> span = stackalloc float[5];
        for (var j = 0; j < ticks; j++)
        {
            clip.FingerPose(right, System.MathF.Min(j * tick, clip.Seconds),
                pose.AsSpan(j * 50 + 20 + (right ? 15 : 0), 15), span);
        }
        // No joint moves, so each sample's translation stays zero.
        return ForgeVisual.JointClip.FromTurns(
            tick, 50, pose, new System.Numerics.Vector3[ticks]);
    }

    /// <summary>
    /// An axis expression's unit vector: 0 through 5 are +X +Y +Z -X -Y
    /// -Z, read after the carrier turn.
    /// </summary>
    public static Vector3 Axis(Quaternion rotation, int axis)
    {
        // Axis 4 gives 4 % 3 = 1, the Y axis, which is negated because 4 is 3 or more.
        var basis = (axis % 3) switch
        {
            0 => Vector3.UnitX,
            1 => Vector3.UnitY,
            _ => Vector3.UnitZ,
        };
        return Vector3.Transform(axis >= 3 ? -basis : basis, rotation);
    }

    /// <summary>
    /// The look turn from <paramref name="origin"/> toward the target,
    /// with the up vector as given. A second target or up is blended in
    /// by a spherical interpolation of the directions.
    /// </summary>
    public static Quaternion Roll(
        Vector3 origin, Vector3 lookA, Vector3? lookB, float lookBlend,
        Vector3 upA, Vector3? upB, float upBlend)
    {
        static Vector3 Mix(Vector3 a, Vector3? b, float weight)
        {
            a = Vector3.Normalize(a);
            if (b is not { } c) return a;
            c = Vector3.Normalize(c);
            // Rounding can push the dot of unit vectors past ±1, where Acos returns NaN.
            var angle = MathF.Acos(System.Math.Clamp(
                Vector3.Dot(a, c), -1f, 1f));
            var sine = MathF.Sin(angle);
            // Near-parallel or opposite directions have no single arc between them, so the first
            // is kept and the weight is ignored.
            return MathF.Abs(sine) < 1e-5f ? a
                : (MathF.Sin((1f - weight) * angle) * a
                    + MathF.Sin(weight * angle) * c) / sine;
        }

        // The second target is taken relative to the same origin as the first.
        var look = Mix(lookA - origin, lookB is { } d ? d - origin : null,
            lookBlend);
        return InspectHand.Look(look, Mix(upA, upB, upBlend));
    }
}

/*
 * Poses a two-bone arm and its hand from a shoulder, a hand target and a goal point that the elbow
 * bends toward. Bind reads a drawn pose once and stores the bone lengths and each bone's drawn
 * rotation relative to a look frame built from the bone's direction and a shared bend normal.
 * Solve rebuilds those frames for new positions and reapplies the stored rotations, placing the
 * elbow by the law of cosines. InspectHand supplies the look frame and a fixed hand basis that
 * Wrist divides out of the palm rotation.
 */
namespace ForgeSkin.Format;

public static class InspectHand
{
    /// <summary>
    /// Finger points in the left hand's space; static initializers run in textual order, so these
    /// must stay above BoneLeft, whose BuildBone reads them.
    /// </summary>
    private static readonly System.Numerics.Vector3 Index = new(-0.11f, -0.01f, 0.047f);
    private static readonly System.Numerics.Vector3 Middle = new(-0.124f, 0f, 0.017f);
    private static readonly System.Numerics.Vector3 Little = new(-0.11f, 0f, -0.033f);

    /// <summary>
    /// Maps local +Z to forward and +Y to up made orthogonal to forward; the rows x, y, z are the
    /// images of the local axes in Matrix4x4's row-vector convention, and up must not be parallel
    /// to forward, or the cross product is zero.
    /// </summary>
    public static System.Numerics.Quaternion Look(System.Numerics.Vector3 forward, System.Numerics.Vector3 up)
    {
        var z = System.Numerics.Vector3.Normalize(forward);
        var x = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(up, z));
        var y = System.Numerics.Vector3.Cross(z, x);
        return System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(
            new System.Numerics.Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)));
    }

    private static readonly System.Numerics.Quaternion BoneLeft = BuildBone();

    /// <summary>
    /// Local +X points against the middle finger, +Z runs little-to-index with its middle-finger
    /// part removed, and +Y = up × forward; since -up × (up × forward) equals forward, the rows
    /// form a right-handed rotation.
    /// </summary>
    private static System.Numerics.Quaternion BuildBone()
    {
        var up = System.Numerics.Vector3.Normalize(Middle);
        var forward = Index - Little;
        forward = System.Numerics.Vector3.Normalize(forward - up * System.Numerics.Vector3.Dot(forward, up));
        var x = System.Numerics.Vector3.Cross(up, forward);

        return System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.CreateFromRotationMatrix(
            new System.Numerics.Matrix4x4(-up.X, -up.Y, -up.Z, 0f, x.X, x.Y, x.Z, 0f, forward.X, forward.Y, forward.Z, 0f, 0f, 0f, 0f, 1f)));
    }

    /// <summary>
    /// Mirrors the left rotation through the plane Y = 0: reflecting a rotation there keeps W and
    /// negates the X and Z of its axis.
    /// </summary>
    public static System.Numerics.Quaternion Bone(bool right) =>
        right ? new System.Numerics.Quaternion(-BoneLeft.X, BoneLeft.Y, -BoneLeft.Z, BoneLeft.W) : BoneLeft;
}

public static class InspectArm
{
    /// <summary>
    /// Lengths.X is shoulder-to-elbow and Lengths.Y elbow-to-hand as Bind measured them; RestBend
    /// is the bind-time bend normal Solve falls back to.
    /// </summary>
    public readonly record struct Rig(
        System.Numerics.Vector2 Lengths,
        System.Numerics.Quaternion UpperBasis,
        System.Numerics.Quaternion ForeBasis,
        System.Numerics.Vector3 RestBend);

    public readonly record struct Solution(
        System.Numerics.Vector3 Elbow,
        System.Numerics.Quaternion Upper,
        System.Numerics.Quaternion Fore,
        System.Numerics.Quaternion Wrist);

    /// <summary>
    /// Pulls the hand onto the shell the two bone lengths can reach from the shoulder;
    /// <paramref name="beyond"/> is how far the hand lay past full extension.
    /// </summary>
    public static System.Numerics.Vector3 Reach(
        System.Numerics.Vector3 shoulder,
        System.Numerics.Vector3 hand,
        System.Numerics.Vector3 elbow,
        System.Numerics.Vector2 lengths,
        out float beyond)
    {
        beyond = 0f;
        if (lengths.X <= 0f || lengths.Y <= 0f)
        {
            return hand;
        }

        // With lengths (0.3, 0.25), near is 0.05 and far 0.55: a hand 0.7 away is pulled to 0.55
        // with beyond 0.15, one 0.02 away is pushed to 0.05 with beyond 0, and anything between is
        // returned unchanged.
        var axis = hand - shoulder;
        var distance = axis.Length();
        var near = System.MathF.Abs(lengths.X - lengths.Y);
        var far = lengths.X + lengths.Y;
        beyond = System.MathF.Max(0f, distance - lengths.X - lengths.Y);
        if (distance >= near && distance <= far)
        {
            return hand;
        }
        // A hand on the shoulder has no direction, so the elbow's is used, then UnitZ if that is
        // degenerate too.
        if (distance < 1e-6f)
        {
            axis = elbow - shoulder;
        }
        var direction = axis.LengthSquared() > 1e-12f ? System.Numerics.Vector3.Normalize(axis) : System.Numerics.Vector3.UnitZ;
        return shoulder + direction * System.Math.Clamp(distance, near, far);
    }

    public static Rig Bind(
        System.Numerics.Vector3 shoulder,
        System.Numerics.Vector3 elbow,
        System.Numerics.Vector3 hand,
        System.Numerics.Quaternion upper,
        System.Numerics.Quaternion fore)
    {
        // UnitY matters only when shoulder, hand and elbow are collinear; both bones share this
        // bend, so their bases lie in one plane.
        var bend = Bend(shoulder, hand, elbow, System.Numerics.Vector3.UnitY);
        return new Rig(
            new System.Numerics.Vector2(System.Numerics.Vector3.Distance(shoulder, elbow), System.Numerics.Vector3.Distance(elbow, hand)),
            Against(shoulder, elbow, bend, upper),
            Against(elbow, hand, bend, fore),
            bend);
    }

    public static Solution Solve(
        Rig rig,
        System.Numerics.Vector3 shoulder,
        System.Numerics.Vector3 target,
        System.Numerics.Quaternion palm,
        System.Numerics.Vector3 goal,
        bool right,
        System.Numerics.Vector3? foreNormalInUpper = null)
    {
        // If shoulder, target and goal are collinear, the bind-time bend is used instead.
        var bend = Bend(shoulder, target, goal, rig.RestBend);
        var elbow = Elbow(shoulder, rig.Lengths.X, rig.Lengths.Y, target, bend);
        var upper = Bone(shoulder, elbow, bend, rig.UpperBasis);
        // The forearm's roll follows the bend unless a normal in upper-arm space is given, which
        // is first turned by the solved upper rotation.
        return new Solution(elbow, upper, Bone(elbow, target, foreNormalInUpper is System.Numerics.Vector3 n ? System.Numerics.Vector3.Transform(n, upper) : bend, rig.ForeBasis), Wrist(palm, right));
    }

    /// <summary>
    /// Wrist multiplied by the hand basis gives palm again, because Bone(right) is divided off on
    /// the right.
    /// </summary>
    public static System.Numerics.Quaternion Wrist(System.Numerics.Quaternion palm, bool right) =>
        System.Numerics.Quaternion.Normalize(palm * System.Numerics.Quaternion.Inverse(InspectHand.Bone(right)));

    private static System.Numerics.Vector3 Bend(System.Numerics.Vector3 shoulder, System.Numerics.Vector3 hand, System.Numerics.Vector3 goal, System.Numerics.Vector3 fallback)
    {
        // Goal offset crossed with the chord is normal to their plane; otherwise the fallback is
        // stripped of its chord component, and if parallel, the chord is crossed with UnitY, or
        // UnitX when the chord is within about 26 degrees of vertical.
        var bend = GoalBend(shoulder, hand, goal);
        if (bend.LengthSquared() > 1e-10f)
        {
            return System.Numerics.Vector3.Normalize(bend);
        }

        var axis = hand - shoulder;
        axis = axis.LengthSquared() > 1e-12f ? System.Numerics.Vector3.Normalize(axis) : System.Numerics.Vector3.UnitZ;
        bend = fallback - axis * System.Numerics.Vector3.Dot(fallback, axis);
        if (bend.LengthSquared() <= 1e-10f)
        {
            bend = System.Numerics.Vector3.Cross(axis, System.MathF.Abs(axis.Y) > 0.9f ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.UnitY);
        }
        return System.Numerics.Vector3.Normalize(bend);
    }

    /// <summary>
    /// Where the elbow sits: the law of cosines gives how far up the shoulder-to-hand chord it is.
    /// </summary>
    public static System.Numerics.Vector3 Elbow(System.Numerics.Vector3 shoulder, float upper, float fore, System.Numerics.Vector3 hand, System.Numerics.Vector3 bend)
    {
        var axis = hand - shoulder;
        var length = axis.Length();
        // Clamped separately from Reach, so an out-of-range target still yields a straight or
        // fully folded arm.
        var clamped = System.Math.Clamp(length, System.Math.Abs(upper - fore), upper + fore);
        var direction = length > 1e-6f ? axis / length : System.Numerics.Vector3.UnitZ;
        // Only reachable with equal lengths and the hand on the shoulder; the folded elbow then
        // points along direction × bend.
        if (clamped < 1e-6f)
        {
            return shoulder + System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(direction, bend)) * upper;
        }
        // For upper 0.3, fore 0.25 and chord 0.4, along ≈ 0.234 from the shoulder and the height
        // off the chord is √(0.09 − 0.0549) ≈ 0.187.
        var along = (upper * upper - fore * fore + clamped * clamped) / (2f * clamped);
        var up = System.MathF.Sqrt(System.MathF.Max(0f, upper * upper - along * along));
        // With bend from GoalBend, direction × bend is the goal's offset from the chord scaled by
        // the chord length, so the elbow swings toward the goal.
        var side = System.Numerics.Vector3.Cross(direction, bend);
        return shoulder + direction * along + (side.LengthSquared() > 1e-10f ? System.Numerics.Vector3.Normalize(side) : System.Numerics.Vector3.Zero) * up;
    }

    /// <summary>
    /// The goal's normal to the chord. It can be zero when the goal sits on the shoulder-to-hand line -- the
    /// caller keeps its own fallback.
    /// </summary>
    public static System.Numerics.Vector3 GoalBend(System.Numerics.Vector3 shoulder, System.Numerics.Vector3 hand, System.Numerics.Vector3 goal) =>
        System.Numerics.Vector3.Cross(goal - shoulder, hand - shoulder);

    /// <summary>
    /// Against stored inverse(Look at bind) × drawn, so at the bind positions this returns drawn,
    /// and elsewhere carries drawn through the change of look frame.
    /// </summary>
    public static System.Numerics.Quaternion Bone(System.Numerics.Vector3 from, System.Numerics.Vector3 to, System.Numerics.Vector3 bend, System.Numerics.Quaternion against) =>
        System.Numerics.Quaternion.Normalize(InspectHand.Look(to - from, bend) * against);

    /// <summary>
    /// The inverse step of Bone: under Vector3.Transform, drawn is applied first, then the inverse
    /// frame.
    /// </summary>
    public static System.Numerics.Quaternion Against(System.Numerics.Vector3 from, System.Numerics.Vector3 to, System.Numerics.Vector3 bend, System.Numerics.Quaternion drawn) =>
        System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.Inverse(InspectHand.Look(to - from, bend)) * drawn);
}

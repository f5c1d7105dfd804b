// Stand-in for ForgeVisual's clip rig and humanoid rig (ClipRig, HumanRig, PoseLink, WearBone):
// the framework mod cannot be had here. The rig is a plain T-pose humanoid of 50 joints, facing
// +z with y up and the left side at -x.
using System.Numerics;

namespace ForgeVisual;

/// <summary>The joints clips are recorded on: 0-19 the body, 20-34 the left fingers, 35-49 the
/// right fingers (thumb, index, middle, ring, little; proximal, intermediate, distal each).</summary>
public static class ClipRig
{
    public static readonly string[] Names;

    /// <summary>Each joint's parent index, -1 for the hip.</summary>
    public static readonly int[] Parent;

    /// <summary>Each joint's rest offset from its parent, in metres; the hip's from the ground.</summary>
    public static readonly Vector3[] Offset;

    static readonly string[] Fingers = ["Thumb", "Index", "Middle", "Ring", "Little"];
    static readonly string[] Phalanges = ["Proximal", "Intermediate", "Distal"];

    static ClipRig()
    {
        var body = new (string Name, int Parent, Vector3 Offset)[]
        {
            ("hip", -1, new(0, 1f, 0)), ("spine", 0, new(0, 0.1f, 0)), ("chest", 1, new(0, 0.12f, 0)),
            ("upperChest", 2, new(0, 0.12f, 0)), ("neck", 3, new(0, 0.16f, 0)), ("head", 4, new(0, 0.1f, 0)),
            ("leftShoulder", 3, new(-0.04f, 0.12f, 0)), ("leftUpperArm", 6, new(-0.12f, 0, 0)),
            ("leftLowerArm", 7, new(-0.28f, 0, 0)), ("leftHand", 8, new(-0.25f, 0, 0)),
            ("rightShoulder", 3, new(0.04f, 0.12f, 0)), ("rightUpperArm", 10, new(0.12f, 0, 0)),
            ("rightLowerArm", 11, new(0.28f, 0, 0)), ("rightHand", 12, new(0.25f, 0, 0)),
            ("leftUpperLeg", 0, new(-0.09f, -0.05f, 0)), ("leftLowerLeg", 14, new(0, -0.42f, 0)),
            ("leftFoot", 15, new(0, -0.42f, 0)), ("rightUpperLeg", 0, new(0.09f, -0.05f, 0)),
            ("rightLowerLeg", 17, new(0, -0.42f, 0)), ("rightFoot", 18, new(0, -0.42f, 0)),
        };
        Names = new string[50];
        Parent = new int[50];
        Offset = new Vector3[50];
        for (var i = 0; i < body.Length; i++) (Names[i], Parent[i], Offset[i]) = body[i];
        // Finger roots sit ahead of the palm from thumb to little finger; each phalanx follows on.
        float[] across = [0.03f, 0.03f, 0.01f, -0.01f, -0.03f];
        for (var side = 0; side < 2; side++)
        {
            var sign = side == 0 ? -1f : 1f;
            var hand = side == 0 ? 9 : 13;
            for (var f = 0; f < 5; f++)
                for (var p = 0; p < 3; p++)
                {
                    var j = 20 + side * 15 + f * 3 + p;
                    Names[j] = (side == 0 ? "left" : "right") + Fingers[f] + Phalanges[p];
                    Parent[j] = p == 0 ? hand : j - 1;
                    Offset[j] = p == 0 ? new(sign * (f == 0 ? 0.02f : 0.08f), f == 0 ? -0.01f : 0, across[f])
                                       : new(sign * (p == 1 ? 0.03f : 0.02f), 0, 0);
                }
        }
    }

    /// <summary>Where a joint sits in the rest pose, from the ground.</summary>
    public static Vector3 RestPosition(int joint)
    {
        var at = Vector3.Zero;
        for (var j = joint; j >= 0; j = Parent[j]) at += Offset[j];
        return at;
    }

    /// <summary>The unit direction from one joint to another in the rest pose, where every joint's
    /// frame is the rig's own.</summary>
    public static Vector3 RestDirection(int joint, int from) =>
        Vector3.Normalize(RestPosition(joint) - RestPosition(from));
}

/// <summary>One rig joint bound to a model's bone.</summary>
public sealed class PoseLink
{
    /// <summary>The rig joint, an index into <see cref="ClipRig.Names"/>.</summary>
    public int Joint { get; init; }

    /// <summary>The model's bone.</summary>
    public string Bone { get; init; } = "";
}

/// <summary>A model's bone worn on the game's first-person arms, following a rig joint.</summary>
public sealed class WearBone
{
    public int Joint { get; init; }
    public string Bone { get; init; } = "";
}

/// <summary>How a model's skeleton is driven from the rig.</summary>
public static class HumanRig
{
    /// <summary>The two-bone arms (upper arm, lower arm, hand) whose hands are put where the
    /// body's hands reach, rather than turned alone.</summary>
    public static readonly (int Upper, int Lower, int Hand)[] ArmReach = [(7, 8, 9), (11, 12, 13)];

    /// <summary>Joints many skeletons lack: the upper chest, neck, shoulders and fingers.</summary>
    public static bool Optional(int joint) => joint is 3 or 4 or 6 or 10 || joint >= 20;

    /// <summary>One link per joint that has a bone, in rig order; the bones' rest positions are by
    /// the rig's index.</summary>
    public static PoseLink[] Links(string?[] joints, Vector3[] rest)
    {
        if (joints.Length != ClipRig.Names.Length || rest.Length != ClipRig.Names.Length)
            throw new ArgumentException($"a binding names {ClipRig.Names.Length} joints, not {joints.Length}");
        if (joints[0] is null) throw new ArgumentException("no bone for the hip");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var links = new List<PoseLink>();
        for (var j = 0; j < joints.Length; j++)
        {
            if (joints[j] is not { } bone) continue;
            if (!seen.Add(bone)) throw new ArgumentException($"bone {bone} is bound to two joints");
            links.Add(new PoseLink { Joint = j, Bone = bone });
        }
        return [.. links];
    }

    /// <summary>The joints no link poses: those every skeleton should have, and with
    /// <paramref name="optional"/> those many lack as well.</summary>
    public static string[] Unposed(PoseLink[] links, bool optional)
    {
        var posed = new bool[ClipRig.Names.Length];
        foreach (var link in links) posed[link.Joint] = true;
        return Enumerable.Range(0, posed.Length).Where(j => !posed[j] && (optional || !Optional(j)))
            .Select(j => ClipRig.Names[j]).ToArray();
    }

    /// <summary>The arm bones (shoulders to fingertips) to wear on the first-person arms; none
    /// where either upper arm has no bone.</summary>
    public static WearBone[] ArmWear(string?[] joints, Vector3[] rest)
    {
        if (joints[7] is null || joints[11] is null) return [];
        var wear = new List<WearBone>();
        for (var j = 0; j < joints.Length; j++)
            if (joints[j] is { } bone && (j is >= 6 and <= 13 || j >= 20))
                wear.Add(new WearBone { Joint = j, Bone = bone });
        return [.. wear];
    }
}

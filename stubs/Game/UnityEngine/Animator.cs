// Stand-in for UnityEngine.Animator and the animation types the plug-in reads: a humanoid's bone map
// (set by the game's host through GameHost.Engine). Nothing animates, so no clip plays.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Animator : Behaviour
{
    internal Dictionary<HumanBodyBones, Transform> Bones = new();

    public float speed { get; set; } = 1f;
    public bool isHuman => Bones.Count > 0;

    internal override void Copied() => Bones = new(Bones);

    public Transform GetBoneTransform(HumanBodyBones bone) =>
        Bones.TryGetValue(bone, out var t) && t ? t : null!;

    public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex) => new(0);
}

public sealed class AnimationClip : Object
{
}

/// <summary>A clip playing on a layer and its weight. No clip plays here, so none is ever made.</summary>
public struct AnimatorClipInfo
{
    public float weight;
    public AnimationClip clip => null!;
}

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
    LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    LeftToes, RightToes, LeftEye, RightEye, Jaw,
    LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
    LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
    LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
    RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
    RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
    RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
    UpperChest, LastBone,
}

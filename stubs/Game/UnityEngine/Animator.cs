// Stand-in for UnityEngine.Animator and the animation types the plug-in reads: a humanoid's bone map
// (set by the game's host through GameHost.Engine) and the clips it is playing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Animator : Behaviour
{
    internal Dictionary<HumanBodyBones, Transform> Bones = new();
    internal List<AnimatorClipInfo> Playing = new();

    public float speed { get; set; } = 1f;
    public bool isHuman => Bones.Count > 0;

    internal override void Copied()
    {
        Bones = new(Bones);
        Playing = new(Playing);
    }

    public Transform GetBoneTransform(HumanBodyBones bone) =>
        Bones.TryGetValue(bone, out var t) && t ? t : null!;

    public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex) =>
        layerIndex == 0 ? Playing.ToArray() : [];
}

public sealed class AnimationClip : Object
{
}

/// <summary>A clip playing on a layer and its weight. The engine hands out the clip by its id.</summary>
public struct AnimatorClipInfo
{
    internal int ClipId;
    public float weight;

    public AnimatorClipInfo(AnimationClip clip, float weight)
    {
        ClipId = clip.GetInstanceID();
        this.weight = weight;
        lock (Clips) Clips[ClipId] = clip;
    }

    private static readonly Dictionary<int, AnimationClip> Clips = new();

    public AnimationClip clip
    {
        get { lock (Clips) return Clips.TryGetValue(ClipId, out var c) ? c : null!; }
    }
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

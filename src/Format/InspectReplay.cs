/*
 * Data records for replaying recorded inspect frames. Each sample holds two times, a required
 * Before pose and many optional extras. An idle off-hand pose, stored relative to the off
 * shoulder, can be written back onto a live pose.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ForgeSkin.Format;

/// <summary>
/// Only Time, ClipTime and Before are required; all other members default to null, false or zero
/// when a sample omits them.
/// </summary>
public sealed record InspectReplaySample(
    float Time,
    float ClipTime,
    InspectLive Before,
    InspectLive? After = null,
    float Movement = 0,
    float? InterruptedFor = null,
    float? Weight = null,
    InspectReplaySwitch? Switch = null,
    bool FrozenMelee = false,
    InspectLive? Stock = null,
    InspectArm.Rig? GripRig = null,
    InspectArm.Rig? OffRig = null,
    InspectBind? Binding = null,
    float? NativeTanHalf = null,
    bool? GripFingersApplied = null,
    bool? OffFingersApplied = null,
    InspectLive? Desired = null,
    InspectLive? Applied = null,
    bool ReplayNativeTargets = false,
    Dictionary<string, InspectBoneReadback>? RecordedBones = null,
    InspectIdleHand? IdleOff = null,
    Vector3? GripForeNormalInUpper = null,
    Vector3? OffForeNormalInUpper = null);

public readonly record struct InspectIdleHand(
    Vector3 Wrist,
    Quaternion Palm,
    Vector3 Elbow)
{
    public void Apply(ref InspectLive live)
    {
        // Wrist and Elbow are offsets from OffShoulder, so the stored pose follows wherever the
        // live shoulder now sits; Reach's out value is discarded.
        live.OffAt = InspectArm.Reach(
            live.OffShoulder,
            live.OffShoulder + Wrist,
            live.OffShoulder + Elbow,
            live.OffLengths,
            out _);
        live.Off = Palm;
        // The elbow comes straight from the stored offset rather than from Reach.
        live.OffElbow = live.OffShoulder + Elbow;
    }
}

/// <summary>
/// Position and rotation stored per string key in a sample's RecordedBones.
/// </summary>
public readonly record struct InspectBoneReadback(
    Vector3 At,
    Quaternion Rot);

public sealed record InspectReplaySwitch(
    Vector3 Offset,
    Quaternion Turn)
{
}

using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// Show defaults to true, so a key hides its part only when set false; the audit rejects hidden
/// keys inside a flight.
/// </summary>
public readonly record struct InspectKey(
    float Time,
    InspectIn In,
    int Part,
    Vector3 Pos,
    Quaternion Rot,
    bool Show = true,
    float[]? Fingers = null,
    Vector3? Elbow = null,
    bool RelativeHand = false,
    InspectFingerSample? FingerSample = null);

/// <summary>A sampled finger pose: the turns and their weights.</summary>
public sealed record InspectFingerSample(Quaternion[] Turns, float[] Weights);

/// <summary>Everything a clip animates, sampled in one frame.</summary>
public sealed class InspectFrame
{
    public Quaternion[] PartTurn = [];
    public Vector3[] PartMove = [];
    public bool[] PartShown = [];
    public Vector3 GripAt;
    public Vector3 OffAt;
    public Vector3 GripElbow;
    public Vector3 OffElbow;

    public Quaternion Grip;
    public Quaternion Off;
    /// <summary>How far each target overshoots its own arm.</summary>
    public float GripBeyond;
    /// <summary>
    /// Any overshoot above 1e-4 fails the audit's arm-reach check.
    /// </summary>
    public float OffBeyond;
    internal InspectLive Live;
    internal InspectLive Native;
    internal InspectBind Bind = null!;
    internal float Time;
    internal float Weight;
    internal int[] PartDriver = [];
    internal byte[] State = [];
}

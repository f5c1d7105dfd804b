using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// The live pose a motion is played over, in view space: the gun, both hands, the shoulders and
/// elbows as the game (or the stock hold) has them this frame, and each arm's two bone lengths.
/// </summary>
public struct InspectLive
{
    public Vector3 GunAt, GripAt, OffAt;
    public Vector3 GripShoulder, OffShoulder;
    public Vector3 GripElbow, OffElbow;
    public Quaternion Gun, Grip, Off;
    /// <summary>The turn the shot adds over the stock hold; <c>default</c> (all zero) means none.</summary>
    public Quaternion HoldTurn;
    /// <summary>Upper and fore bone lengths of each arm, as <see cref="InspectArm.Reach"/> takes them.</summary>
    public Vector2 GripLengths, OffLengths;
}

/// <summary>The frame a key is written in.</summary>
public enum InspectIn : byte
{
    /// <summary>The game's own hold: the hand's (or the gun's grip point's) live pose.</summary>
    Hold,
    /// <summary>The view.</summary>
    View,
    /// <summary>The gun: its grip point for a hand, its pivot for a part.</summary>
    Gun,
    /// <summary>A part of the motion, named by the key's <c>Part</c>.</summary>
    Part,
    /// <summary>A part in flight, placed like a view key.</summary>
    Air,
    /// <summary>A part held in the off hand.</summary>
    Off,
    /// <summary>A part held in the grip hand.</summary>
    Grip,
}

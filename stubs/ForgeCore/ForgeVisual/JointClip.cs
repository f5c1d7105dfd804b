// Stand-in for the framework mod's ForgeVisual.JointClip (the framework cannot be had here):
// a baked clip of joint turns, sampled at a fixed tick, that the joint player plays.
using System.Numerics;

namespace ForgeVisual;

public sealed class JointClip
{
    /// <summary>Seconds between two frames.</summary>
    public float Tick { get; }
    /// <summary>Joints in each frame.</summary>
    public int Joints { get; }
    public int Frames { get; }
    /// <summary>Each frame's joint turns, frame after frame.</summary>
    public Quaternion[] Turns { get; }
    /// <summary>The time of the last frame.</summary>
    public float Seconds => (Frames - 1) * Tick;

    private JointClip(float tick, int joints, Quaternion[] turns)
        => (Tick, Joints, Frames, Turns) = (tick, joints, turns.Length / joints, turns);

    /// <summary>A clip from <c>frames × joints</c> turns and one move per frame, <paramref name="tick"/> seconds apart.</summary>
    public static JointClip FromTurns(float tick, int joints, Quaternion[] turns, Vector3[] moves, string name = null)
        => new(tick, joints, turns);

    /// <summary>A joint's turn at a time, between the two frames around it; held at the ends.</summary>
    public Quaternion Turn(float time, int joint)
    {
        float at = Math.Clamp(time / Tick, 0f, Frames - 1);
        int i = Math.Min((int)at, Frames - 2);
        if (i < 0) return Turns[joint];
        return Quaternion.Slerp(Turns[i * Joints + joint], Turns[(i + 1) * Joints + joint], at - i);
    }
}

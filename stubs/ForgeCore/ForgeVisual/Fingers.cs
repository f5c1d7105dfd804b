// Stand-in for the framework mod's ForgeVisual.FingerBend and ForgeVisual.ClipFingers (the
// framework cannot be had here): a hand's finger shape, and the joint turns that shape gives.
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// A hand's finger shape: three joint bends for each of thumb, index, middle, ring and little
/// (0 straight, 1 fully bent), the thumb's spread and opposition, and a splay for each finger
/// but the thumb (-1 toward the little finger, 1 toward the thumb).
/// </summary>
public struct FingerBend
{
    private float[] _joints;
    private float[] _splay;

    public float Spread;
    public float Oppose;

    /// <summary>A shape from fifteen joint bends, finger by finger, root joint first.</summary>
    public static FingerBend ByJoints(ReadOnlySpan<float> joints, float spread, float oppose, ReadOnlySpan<float> splay = default)
    {
        var bend = new FingerBend { _joints = joints[..15].ToArray(), _splay = new float[4], Spread = spread, Oppose = oppose };
        splay[..Math.Min(4, splay.Length)].CopyTo(bend._splay);
        return bend;
    }

    /// <summary>One joint's bend: finger 0 (thumb) to 4 (little), joint 0 (root) to 2 (tip).</summary>
    public readonly float Joint(int finger, int joint) => _joints?[finger * 3 + joint] ?? 0f;

    /// <summary>A finger's splay; the thumb has none (its spread stands in).</summary>
    public readonly float Splay(int finger) => finger == 0 || _splay is null ? 0f : _splay[finger - 1];
}

/// <summary>Finger shapes turned into the fifteen finger joints' turns of a clip rig's hand.</summary>
public static class ClipFingers
{
    private const float Deg = MathF.PI / 180f;

    // The most each joint turns at a bend of 1, root to tip: the thumb's, then the fingers'.
    private static readonly float[] ThumbCurl = [50f * Deg, 60f * Deg, 70f * Deg];
    private static readonly float[] FingerCurl = [90f * Deg, 100f * Deg, 70f * Deg];
    private const float SpreadMost = 40f * Deg, OpposeMost = 60f * Deg, SplayMost = 15f * Deg;

    /// <summary>
    /// Writes the fifteen joint turns (thumb to little, root joint first) of a left or right hand
    /// for a shape, with the joints' axes turned by <paramref name="basis"/>. In the left hand's
    /// joint frame a finger curls about Z and splays about Y, and the thumb opposes about X; the
    /// right hand is its mirror image through the Y = 0 plane.
    /// </summary>
    public static void Turns(bool right, Quaternion basis, ref FingerBend bend, Span<Quaternion> into)
    {
        var back = Quaternion.Inverse(basis);
        for (int f = 0; f < 5; f++)
        {
            var most = f == 0 ? ThumbCurl : FingerCurl;
            for (int j = 0; j < 3; j++)
            {
                var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, bend.Joint(f, j) * most[j]);
                if (j == 0)
                {
                    // The root joint also takes the sideways turns: the thumb's spread and
                    // opposition, a finger's splay.
                    var side = f == 0
                        ? Quaternion.CreateFromAxisAngle(Vector3.UnitY, bend.Spread * SpreadMost)
                            * Quaternion.CreateFromAxisAngle(Vector3.UnitX, bend.Oppose * OpposeMost)
                        : Quaternion.CreateFromAxisAngle(Vector3.UnitY, bend.Splay(f) * SplayMost);
                    turn = side * turn;
                }
                if (right) turn = new Quaternion(-turn.X, turn.Y, -turn.Z, turn.W);
                into[f * 3 + j] = Quaternion.Normalize(basis * turn * back);
            }
        }
    }
}

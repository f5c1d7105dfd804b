using System;
using System.Linq;
using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// A weapon's pose taken in the eye's own space.
/// </summary>
public struct InspectRig
{
    public float TanHalf, Aspect, Near;
    /// <summary>The gun's bounds, as a centre and half-size.</summary>
    public Vector3 Centre, Extents;

    public Vector3 GunAt;
    public Quaternion Gun;

    public Vector3 GripAt;
    public Quaternion Grip;
    public InspectLimb GripArm;

    public Vector3 OffAt;
    public Quaternion Off;
    public InspectLimb OffArm;

    public InspectPartRig[] Parts;
    public InspectBox[] Meshes;
    public InspectFeel Feel;
    public Vector3 Up;

    /// <summary>A quarter turn back about X.</summary>
    public static readonly Quaternion LengthAsY = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2f);

    /// <summary>The same reading with every direction turned the way the gun has been turned flat.</summary>
    public readonly InspectRig Turned(Quaternion turn)
    {
        Quaternion back = Quaternion.Inverse(turn);
        // The new bounds enclose the turned box, so they can grow: a 2 by 2 square turned 45°
        // spans about 2.83 each way.
        var (lo, hi) = For(Centre - Extents, Centre + Extents);
        // Null Meshes or Parts stay null.
        return this with
        {
            Centre = (lo + hi) / 2f, Extents = (hi - lo) / 2f,
            Gun = Quaternion.Normalize(Gun * turn),
            Meshes = Meshes?.Select(m => m with { Lo = For(m.Lo, m.Hi).lo, Hi = For(m.Lo, m.Hi).hi }).ToArray(),
            Parts = Parts?.Select(q => q with
            {
                Pivot = Vector3.Transform(q.Pivot, back), Down = Vector3.Transform(q.Down, back),
                Lo = For(q.Lo, q.Hi).lo, Hi = For(q.Lo, q.Hi).hi
            }).ToArray()
        };

        // Transformed by back, which takes every one of the box's eight corners in turn: once the box
        // is turned, neither of the two original corners need be the low or the high one.
        (Vector3 lo, Vector3 hi) For(Vector3 lo, Vector3 hi)
        {
            // Seeded at the float extremes so the first corner sets both bounds.
            Vector3 at = new(float.MaxValue), upto = new(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks lo or hi X, bit 1 picks Y and bit 2 picks Z, so i from 0 to 7
                // visits each corner exactly once.
                Vector3 corner = Vector3.Transform(new(
                    (i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z), back);
                at = Vector3.Min(at, corner);
                upto = Vector3.Max(upto, corner);
            }
            return (at, upto);
        }
    }
}

/// <summary>An arm of the rig: its shoulder in the eye's space, its bones, and its side.</summary>
public readonly record struct InspectLimb(Vector3 Shoulder, InspectArm.Rig Rig, bool Right);

/// <summary>One moving part, measured in the gun's pose space.</summary>
public struct InspectPartRig
{
    /// <summary>Where the part turns, and the way it hangs from there.</summary>
    public Vector3 Pivot, Down;
    /// <summary>The part's bounds.</summary>
    public Vector3 Lo, Hi;
    /// <summary>The part it hangs under, or -1.</summary>
    public int Under;
}

/// <summary>The gun along the way it's carried.</summary>
public readonly record struct InspectShot(float Inside, float Cover, float Depth, float Centre, float Shown)
{
    /// <summary>The share of the gun the view holds.</summary>
    public float Inside { get; init; } = Inside;
    public float Cover { get; init; } = Cover;
    /// <summary>How far from the eye the gun comes nearest.</summary>
    public float Depth { get; init; } = Depth;
    public float Centre { get; init; } = Centre;
    public float Shown { get; init; } = Shown;

    public const float MinInside = 0.65f;
    public const float MaxCover = 0.75f;
    public const float MinDepth = 0.15f;
    /// <summary>Least of the gun in view, and least depth, standing alone.</summary>
    public const float LeastInside = 0.5f, LeastDepth = 0.12f;

    /// <summary>
    /// Why this shot fails against the game's own, or null where it passes: each limit is eased
    /// down to what the game itself reaches.
    /// </summary>
    public string Breaks(in InspectShot game, bool fromGame, bool twirl = false)
    {
        // Slack taken off each limit: wide when fromGame, next to nothing otherwise.
        float littleInside = fromGame ? 0.10f : 0.001f, littleDepth = fromGame ? 0.02f : 0.001f;
        // A twirl skips the in-view check. Against the game's shot the limit is the lower of
        // LeastInside and the game's share, less 0.10: a game share of 0.4 gives 0.3.
        if (!twirl && Inside < (fromGame ? MathF.Min(LeastInside, game.Inside) : LeastInside) - littleInside) return $"only {Inside:P0} of the gun is in the view";
        // Depth is checked even during a twirl.
        if (Depth < MathF.Min(LeastDepth, game.Depth) - littleDepth)
            return $"the gun comes {Depth:0.00} m from the eye";
        return null;
    }
}

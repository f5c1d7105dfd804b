using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// Rides the hands — a transform in the operator's frame (+x right, +y up, +z away
/// along the carry axis). <c>At</c> is where the grip sits, <c>Dist</c> how far the
/// weapon's centre runs on past it, <c>Roll</c> quiet wrist turn, <c>Tip</c> the small
/// tilt that shifts the weight a touch forward.
/// </summary>
public readonly record struct InspectCarry(Vector2 At, float Dist, float Roll, float Tip = 0f);

/// <summary>Grounds the pose in the cast's own physics.</summary>
public readonly record struct InspectFeel(
    float F, float Zeta, float Carry, float Wind, float HitDegrees, float HitMetres,
    float Spin, float Slow);

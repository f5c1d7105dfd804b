// Stand-in for UnityEngine.Mathf and UnityEngine.Random: the engine's float maths and its random
// numbers.
namespace UnityEngine;

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    public static float Sin(float f) => MathF.Sin(f);
}

public static class Random
{
    private static readonly System.Random Source = new();

    /// <summary>A number in [0, 1].</summary>
    public static float value => (float)Source.NextDouble();

    /// <summary>
    /// Never returns maxInclusive, because NextDouble stays below 1, whereas Unity's float Range
    /// can return either end.
    /// </summary>
    public static float Range(float minInclusive, float maxInclusive) =>
        minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
}

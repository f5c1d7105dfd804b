// Stand-in for UnityEngine.Time, Screen, QualitySettings and SystemInfo: the clocks (advanced by the
// host's frame step, GameHost.Engine.Step), the screen size and the settings the plug-in reads.
using UnityEngine.Rendering;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class QualitySettings
{
    /// <summary>How many mip levels of every texture the engine skips (0 = full size).</summary>
    public static int masterTextureLimit { get; }
}

public static class SystemInfo
{
    /// <summary>The stand-in copies textures of every kind into one another.</summary>
    public static CopyTextureSupport copyTextureSupport =>
        CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
}

// Stand-in for the framework mod's ForgeVisual.CameraFacing and Facing: a transform turned to face
// each camera before it culls (the engine's pre-cull, through ForgeCore's Frame). The framework
// cannot be had here.
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>How a follower faces the camera: fully.</summary>
public enum Facing { Billboard }

public static class CameraFacing
{
    /// <summary>Turns <paramref name="t"/> to the given camera, or to each camera that draws,
    /// until disposed or the transform is gone.</summary>
    public static IDisposable Follow(Transform t, Facing facing, Camera camera)
    {
        IDisposable hook = null;
        hook = Frame.OnPreCull("ForgeVisual", culling =>
        {
            if (t == null) { hook?.Dispose(); return; }
            var eye = camera != null ? camera : culling;
            if (eye != null) t.rotation = eye.transform.rotation;
        });
        return hook;
    }
}

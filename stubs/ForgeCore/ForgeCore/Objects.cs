// Stand-in for ForgeCore's object helpers (NativeObjects, Assets, Il2CppArrays, Vec, Shaders, SurfaceLook):
// class tests and liveness of engine objects, keeping assets loaded, writing into engine arrays.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

public static class NativeObjects
{
    /// <summary>Whether <paramref name="obj"/> is a live engine object of class <typeparamref name="T"/>.</summary>
    public static bool Is<T>(this Il2CppObjectBase? obj) where T : Il2CppObjectBase =>
        obj is T && !obj.WasCollected;

    /// <summary>Whether <paramref name="obj"/> is null, destroyed or collected.</summary>
    public static bool Gone(UnityEngine.Object? obj) => obj is null || obj.WasCollected || obj == null;
}

public static class Assets
{
    /// <summary>Keeps <paramref name="asset"/> from being unloaded as unused.</summary>
    public static T Keep<T>(T asset) where T : UnityEngine.Object
    {
        if (asset != null) asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return asset;
    }
}

public static class Il2CppArrays
{
    /// <summary>Writes <paramref name="xyz"/> (three floats per element) into <paramref name="target"/>.</summary>
    public static void Overwrite(Il2CppStructArray<Vector3> target, float[] xyz)
    {
        if (xyz.Length != target.Length * 3)
            throw new ArgumentException($"{xyz.Length} floats for {target.Length} vectors");
        for (var i = 0; i < target.Length; i++) target[i] = new Vector3(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
    }

    /// <summary>Stores <paramref name="value"/> at <paramref name="index"/>.</summary>
    public static void Store<T>(Il2CppReferenceArray<T> array, int index, T value) where T : Il2CppObjectBase =>
        array[index] = value;
}

/// <summary>Engine vectors that are used often.</summary>
public static class Vec
{
    public static readonly Vector3 Zero = new(0f, 0f, 0f);
    public static readonly Vector3 Forward = new(0f, 0f, 1f);
    public static readonly Vector3 Up = new(0f, 1f, 0f);
}

public static class Shaders
{
    /// <summary>The game's shader of that name, or null.</summary>
    public static Shader? Find(string name) => Shader.Find(name);
}

public static class SurfaceLook
{
    /// <summary>Shows or hides <paramref name="renderer"/>'s surface without touching its object.</summary>
    public static void SetDrawn(Renderer renderer, bool drawn) => renderer.enabled = drawn;
}

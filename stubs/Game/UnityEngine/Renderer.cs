// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: what draws
// a mesh with materials. The renderer keeps the materials set on it; its bounds come from the mesh
// and the transform. Nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] _materials = [];

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    /// <summary>Drawn by some camera: on, in an active object, with something to draw.</summary>
    public bool isVisible => enabled && gameObject.activeInHierarchy && _materials.Length > 0 && LocalMesh != null;

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => new(_materials);
        set => _materials = value == null ? [] : (Material[])value;
    }

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null!;
        set
        {
            if (_materials.Length == 0) _materials = [value];
            else _materials[0] = value;
        }
    }

    /// <summary>The block set on the renderer for all its materials; nothing here sets one, so it is empty.</summary>
    public void GetPropertyBlock(MaterialPropertyBlock dest) { }

    /// <summary>The block set for one material slot; nothing here sets one, so it is empty.</summary>
    public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { }

    public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

    internal override void Copied() => _materials = (Material[])_materials.Clone();

    internal virtual Mesh? LocalMesh => null;

    /// <summary>The world box around the mesh's box.</summary>
    public Bounds bounds
    {
        get
        {
            var local = LocalMesh is { } m ? m.bounds : new Bounds();
            var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }
    }
}

public class MeshRenderer : Renderer
{
    internal override Mesh? LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
}

public class SkinnedMeshRenderer : Renderer
{
    private Transform[] _bones = [];

    public Mesh sharedMesh { get; set; }
    public Transform rootBone { get; set; }
    public SkinQuality quality { get; } = SkinQuality.Auto;

    public Il2CppReferenceArray<Transform> bones
    {
        get => new(_bones);
        set => _bones = value == null ? [] : (Transform[])value;
    }

    public Bounds localBounds => sharedMesh ? sharedMesh.bounds : default;

    internal override Mesh? LocalMesh => sharedMesh ? sharedMesh : null;

    internal override void Copied()
    {
        base.Copied();
        _bones = (Transform[])_bones.Clone();
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public enum SkinQuality { Auto }

// Stand-in for the framework mod's ForgeVisual model import (ImportedModels, ImportedModel,
// ImportedModelBuild): a model's files (the descriptor, its mesh file, its pictures) prepared a
// step at a time, built into a Mesh, Texture2Ds and Materials, and spawned as a GameObject with a
// SkinnedMeshRenderer over a bone tree. The framework cannot be had here; the files' layout is
// ImportedModelDescriptor's, the pictures are decoded by StbImageSharp (PNG, JPEG) or taken as
// they are (DDS), and the materials are on the framework's model shader, which exists once the
// host loads it (GameHost.VisualHost.LoadShaders). Nothing is drawn.
using System.Diagnostics;
using UnityEngine;

namespace ForgeVisual;

/// <summary>What Create made: the model, or why not (Failure.Code null when nothing failed).</summary>
public readonly struct ImportedModelBuild
{
    public ImportedModelBuild(ImportedModel model, ImportedModelFailure failure) => (Model, Failure) = (model, failure);

    public ImportedModel Model { get; }
    public ImportedModelFailure Failure { get; }
}

/// <summary>Builds imported models, spreading the work over calls to Prepare.</summary>
public sealed class ImportedModels : IDisposable
{
    public const string ModelShader = "ForgeVisual/Model";

    private readonly double _budgetMs;
    private readonly bool _spread;
    private readonly List<UnityEngine.Object> _made = new();
    private ImportedModelDescriptor _preparing;
    private ImportedModelMesh _mesh;
    private readonly List<Texture2D> _textures = new();
    private Mesh _built;
    private ImportedModelFailure _failure;
    private int _step;

    /// <summary>With <paramref name="spread"/>, Prepare does one step a call, and more while they
    /// fit in <paramref name="budgetMs"/> milliseconds (0: one); without, all at once.</summary>
    public ImportedModels(long budgetMs, bool spread) => (_budgetMs, _spread) = (budgetMs, spread);

    /// <summary>The longest single step so far, in milliseconds.</summary>
    public double LongestStepMs { get; private set; }

    /// <summary>Moves the preparation of a model's mesh and pictures along; true once they are
    /// ready (or have failed, which Create reports).</summary>
    public bool Prepare(ImportedModelDescriptor descriptor, byte[] mesh, List<byte[]> textures)
    {
        if (!ReferenceEquals(_preparing, descriptor)) Restart(descriptor);
        var clock = Stopwatch.StartNew();
        while (!Done(textures))
        {
            var step = Stopwatch.StartNew();
            Step(mesh, textures);
            LongestStepMs = Math.Max(LongestStepMs, step.Elapsed.TotalMilliseconds);
            if (_spread && (_budgetMs <= 0 || clock.Elapsed.TotalMilliseconds >= _budgetMs)) return Done(textures);
        }
        return true;
    }

    private void Restart(ImportedModelDescriptor descriptor)
    {
        _preparing = descriptor;
        _mesh = null;
        _textures.Clear();
        _built = null;
        _failure = default;
        _step = 0;
    }

    private bool Done(List<byte[]> textures) => _failure.Code != null || _step >= textures.Count + 2;

    // Step 0 reads the mesh file, then one step a picture, then the mesh is built.
    private void Step(byte[] mesh, List<byte[]> textures)
    {
        var at = _step++;
        if (at == 0)
        {
            _mesh = ImportedModelMesh.Read(mesh, out var why);
            if (_mesh == null) _failure = new ImportedModelFailure("imported-model-mesh", why);
            else if (_mesh.Indices.Length != _preparing.Submeshes.Count)
                _failure = new ImportedModelFailure("imported-model-mesh", $"{_mesh.Indices.Length} submeshes for the descriptor's {_preparing.Submeshes.Count}");
            return;
        }
        if (at <= textures.Count)
        {
            var texture = Picture(textures[at - 1], $"imported texture {at - 1}", out var failure);
            if (texture == null) _failure = new ImportedModelFailure("imported-model-texture", $"texture {at - 1}: {failure}");
            else _textures.Add(Keep(texture));
            return;
        }
        _built = Keep(BuildMesh(_mesh, _preparing));
    }

    /// <summary>Makes the model from what Prepare readied (preparing the rest first).</summary>
    public ImportedModelBuild Create(ImportedModelDescriptor descriptor, byte[] mesh, List<byte[]> textures)
    {
        if (!ReferenceEquals(_preparing, descriptor) || !Done(textures))
        {
            if (!ReferenceEquals(_preparing, descriptor)) Restart(descriptor);
            while (!Done(textures)) Step(mesh, textures);
        }
        if (_failure.Code != null) return new ImportedModelBuild(null, _failure);
        var shader = Shader.Find(ModelShader);
        if (shader == null)
            return new ImportedModelBuild(null, new ImportedModelFailure("imported-model-shader-unavailable", $"the shader {ModelShader} is not loaded"));
        var materials = descriptor.Materials.Select(m =>
        {
            var material = Keep(new Material(shader) { name = m.Name });
            material.SetTexture("_MainTex", m.Texture >= 0 ? _textures[m.Texture] : SolidTextures.White);
            material.SetColor("_Color", Color.white);
            return material;
        }).ToList();
        var model = new ImportedModel(descriptor, _built, materials,
            _mesh.Bones > 0 && descriptor.Bones is { Count: > 0 });
        _preparing = null;
        return new ImportedModelBuild(model, default);
    }

    private T Keep<T>(T o) where T : UnityEngine.Object
    {
        o.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _made.Add(o);
        return o;
    }

    /// <summary>Destroys every mesh, picture and material this builder made.</summary>
    public void Dispose()
    {
        foreach (var o in _made) if (o != null) UnityEngine.Object.Destroy(o);
        _made.Clear();
        _preparing = null;
    }

    private static Texture2D Picture(byte[] bytes, string name, out string failure)
    {
        failure = "";
        if (bytes.AsSpan().StartsWith("DDS "u8))
        {
            if (bytes.Length < 128) { failure = "a DDS file shorter than its header"; return null; }
            int height = BitConverter.ToInt32(bytes, 12), width = BitConverter.ToInt32(bytes, 16);
            var four = System.Text.Encoding.ASCII.GetString(bytes, 84, 4);
            var format = four switch { "DXT1" => TextureFormat.DXT1, "DXT5" => TextureFormat.DXT5, _ => (TextureFormat?)null };
            if (format == null || width <= 0 || height <= 0) { failure = $"a DDS of {four} {width} x {height}; DXT1 or DXT5"; return null; }
            var dds = new Texture2D(width, height, format.Value, false) { name = name };
            dds.LoadRawTextureData(bytes[128..]);
            dds.Apply(false, true);
            return dds;
        }
        try
        {
            var image = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, true) { name = name };
            texture.LoadRawTextureData(image.Data);
            texture.Apply(true, true);
            return texture;
        }
        catch (Exception e)
        {
            failure = e.Message;
            return null;
        }
    }

    private static Mesh BuildMesh(ImportedModelMesh m, ImportedModelDescriptor d)
    {
        var n = m.VertexCount;
        var mesh = new Mesh { name = "imported model" };
        mesh.vertices = Enumerable.Range(0, n).Select(i => new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2])).ToArray();
        mesh.normals = Enumerable.Range(0, n).Select(i => new Vector3(m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2])).ToArray();
        mesh.uv = Enumerable.Range(0, n).Select(i => new Vector2(m.Uv0[i * 2], m.Uv0[i * 2 + 1])).ToArray();
        mesh.subMeshCount = m.Indices.Length;
        for (var s = 0; s < m.Indices.Length; s++) mesh.SetTriangles(m.Indices[s], s);
        if (m.Bones > 0)
        {
            mesh.boneWeights = Enumerable.Range(0, n).Select(i => new BoneWeight
            {
                boneIndex0 = m.BoneIndices[i * 4], boneIndex1 = m.BoneIndices[i * 4 + 1],
                boneIndex2 = m.BoneIndices[i * 4 + 2], boneIndex3 = m.BoneIndices[i * 4 + 3],
                weight0 = m.Weights[i * 4], weight1 = m.Weights[i * 4 + 1],
                weight2 = m.Weights[i * 4 + 2], weight3 = m.Weights[i * 4 + 3],
            }).ToArray();
            if (d.Bones != null) mesh.bindposes = d.Bones.Select(b => ImportedModel.Matrix(b.Rest).inverse).ToArray();
        }
        mesh.RecalculateBounds();
        return mesh;
    }
}

/// <summary>A built model, spawned as often as wanted.</summary>
public sealed class ImportedModel
{
    internal ImportedModel(ImportedModelDescriptor descriptor, Mesh mesh, List<Material> materials, bool skinned)
    {
        Descriptor = descriptor;
        Mesh = mesh;
        Materials = materials;
        Skinned = skinned;
    }

    public ImportedModelDescriptor Descriptor { get; }
    public Mesh Mesh { get; }
    public IReadOnlyList<Material> Materials { get; }

    /// <summary>Whether the mesh is weighted to the descriptor's skeleton.</summary>
    public bool Skinned { get; }

    /// <summary>A new GameObject of the model under a parent (or none): a SkinnedMeshRenderer on
    /// it, its bones below it at their rest poses, a material per surface.</summary>
    public GameObject Spawn(Transform parent, string name)
    {
        var root = new GameObject(name);
        if (parent != null) root.transform.SetParent(parent, false);
        var bones = new List<Transform>();
        if (Skinned)
            foreach (var b in Descriptor.Bones)
            {
                var bone = new GameObject(b.Name).transform;
                var above = b.Parent >= 0 ? bones[b.Parent] : root.transform;
                bone.SetParent(above, false);
                var local = (b.Parent >= 0 ? Matrix(Descriptor.Bones[b.Parent].Rest).inverse : Matrix4x4.identity) * Matrix(b.Rest);
                Vector3 x = local.GetColumn(0), y = local.GetColumn(1), z = local.GetColumn(2);
                bone.localPosition = local.GetColumn(3);
                bone.localScale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
                bone.localRotation = z.sqrMagnitude > 1e-12f && y.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(z, y) : Quaternion.identity;
                bones.Add(bone);
            }
        var renderer = root.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = Mesh;
        renderer.bones = bones.ToArray();
        renderer.rootBone = bones.Count > 0 ? bones[0] : root.transform;
        renderer.sharedMaterials = Descriptor.Submeshes.Select(s => Materials[s.Material]).ToArray();
        return root;
    }

    internal static Matrix4x4 Matrix(float[] m) => new(
        new Vector4(m[0], m[1], m[2], m[3]), new Vector4(m[4], m[5], m[6], m[7]),
        new Vector4(m[8], m[9], m[10], m[11]), new Vector4(m[12], m[13], m[14], m[15]));
}

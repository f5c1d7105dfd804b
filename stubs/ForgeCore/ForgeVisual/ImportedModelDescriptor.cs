// Stand-in for ForgeVisual's imported-model descriptor and its model mesh file
// (ImportedModelDescriptor, ImportedModelFailure): the framework mod cannot be had here.
//
// The descriptor is JSON:
//   { "format": 3, "meshSha256": "<hex>",
//     "textures": [ { "sha256": "<hex>" } ],
//     "materials": [ { "name": "body", "texture": 0 } ],          texture: an index or -1
//     "submeshes": [ { "material": 0 } ],
//     "bones": [ { "name": "Hips", "parent": -1, "rest": [16 numbers] } ] }
// Hashes are the lower-case hex SHA-256 of the files. Format 2 has no skeleton ("bones" is not
// read); format 3 needs one. "rest" is the bone's rest matrix in model space, column-major, its
// translation at [12..14].
//
// The model mesh (little-endian):
//   "FMDL", u32 version 1, u32 vertices, u32 submeshes, u32 bones (0: not skinned),
//   per submesh u32 index count,
//   positions (3 f32), normals (3 f32), uv0 (2 f32) per vertex,
//   when skinned per vertex 4 u16 bone indices then 4 f32 weights,
//   then each submesh's u32 indices.
using System.Text;
using System.Text.Json;

namespace ForgeVisual;

public readonly struct ImportedModelFailure
{
    public ImportedModelFailure(string code, string detail)
    {
        Code = code;
        Detail = detail;
    }

    /// <summary>What failed, such as imported-model-mesh; null when nothing did.</summary>
    public string Code { get; }

    public string Detail { get; }

    public override string ToString() => Code is null ? "" : $"{Code}: {Detail}";
}

public sealed class ImportedModelBone
{
    public string Name { get; init; } = "";
    public int Parent { get; init; } = -1;
    public float[] Rest { get; init; } = new float[16];
}

public sealed class ImportedModelTexture
{
    public string Sha256 { get; init; } = "";
}

public sealed class ImportedModelMaterial
{
    public string Name { get; init; } = "";

    /// <summary>Index of its texture, -1 for none.</summary>
    public int Texture { get; init; } = -1;
}

public sealed class ImportedModelSubmesh
{
    public int Material { get; init; }
}

/// <summary>A model mesh file read into arrays.</summary>
public sealed class ImportedModelMesh
{
    public float[] Positions = [], Normals = [], Uv0 = [], Weights = [];
    public ushort[] BoneIndices = [];
    public int[][] Indices = [];
    public int Bones;
    public int VertexCount => Positions.Length / 3;

    /// <summary>The mesh, or null and why not.</summary>
    public static ImportedModelMesh? Read(byte[] data, out string failure)
    {
        failure = "";
        try
        {
            using var r = new BinaryReader(new MemoryStream(data));
            if (!ImportedModelDescriptor.IsMeshFile(data) || (r.ReadUInt32(), r.ReadUInt32()) is not (_, 1))
                return Fail("not a version 1 model mesh", out failure);
            int vertices = r.ReadInt32(), submeshes = r.ReadInt32(), bones = r.ReadInt32();
            if (vertices < 0 || submeshes < 0 || bones < 0) return Fail("negative counts", out failure);
            var counts = new int[submeshes];
            for (var i = 0; i < submeshes; i++) counts[i] = r.ReadInt32();
            var m = new ImportedModelMesh { Bones = bones };
            m.Positions = Floats(r, vertices * 3);
            m.Normals = Floats(r, vertices * 3);
            m.Uv0 = Floats(r, vertices * 2);
            if (bones > 0)
            {
                m.BoneIndices = new ushort[vertices * 4];
                m.Weights = new float[vertices * 4];
                for (var v = 0; v < vertices; v++)
                {
                    for (var k = 0; k < 4; k++)
                        if ((m.BoneIndices[v * 4 + k] = r.ReadUInt16()) >= bones)
                            return Fail($"vertex {v} names bone {m.BoneIndices[v * 4 + k]} of {bones}", out failure);
                    for (var k = 0; k < 4; k++) m.Weights[v * 4 + k] = r.ReadSingle();
                }
            }
            m.Indices = new int[submeshes][];
            for (var s = 0; s < submeshes; s++)
            {
                if (counts[s] < 0 || counts[s] % 3 != 0) return Fail($"submesh {s} has {counts[s]} indices", out failure);
                m.Indices[s] = new int[counts[s]];
                for (var i = 0; i < counts[s]; i++)
                    if ((uint)(m.Indices[s][i] = r.ReadInt32()) >= (uint)vertices)
                        return Fail($"submesh {s} names vertex {m.Indices[s][i]} of {vertices}", out failure);
            }
            if (r.BaseStream.Position != data.Length) return Fail("bytes after the last index", out failure);
            return m;
        }
        catch (EndOfStreamException)
        {
            return Fail("the file ends early", out failure);
        }
    }

    static float[] Floats(BinaryReader r, int n)
    {
        var a = new float[n];
        for (var i = 0; i < n; i++) a[i] = r.ReadSingle();
        return a;
    }

    static ImportedModelMesh? Fail(string why, out string failure)
    {
        failure = why;
        return null;
    }
}

/// <summary>What a model's files are: its mesh, textures, materials, surfaces and skeleton.</summary>
public sealed class ImportedModelDescriptor
{
    public static readonly byte[] MeshMagic = "FMDL"u8.ToArray();

    public int Format { get; init; }
    public string MeshSha256 { get; init; } = "";
    public IReadOnlyList<ImportedModelTexture> Textures { get; init; } = [];
    public IReadOnlyList<ImportedModelMaterial> Materials { get; init; } = [];
    public IReadOnlyList<ImportedModelSubmesh> Submeshes { get; init; } = [];

    /// <summary>The skeleton, null in format 2.</summary>
    public IReadOnlyList<ImportedModelBone>? Bones { get; init; }

    /// <summary>True where the bytes start as a model mesh.</summary>
    public static bool IsMeshFile(byte[] head) => head.AsSpan().StartsWith(MeshMagic);

    /// <summary>The descriptor, or null and why not.</summary>
    public static ImportedModelDescriptor? Parse(string json, out string failure)
    {
        failure = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var o = doc.RootElement;
            var format = o.GetProperty("format").GetInt32();
            if (format is not (2 or 3)) return Fail($"descriptor format {format}; 2 or 3", out failure);
            var textures = List(o, "textures", t => new ImportedModelTexture { Sha256 = Hash(t.GetProperty("sha256")) });
            var materials = List(o, "materials", m => new ImportedModelMaterial
            {
                Name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                Texture = m.TryGetProperty("texture", out var t) ? t.GetInt32() : -1,
            });
            var submeshes = List(o, "submeshes", s => new ImportedModelSubmesh { Material = s.GetProperty("material").GetInt32() });
            if (materials.FirstOrDefault(m => m.Texture < -1 || m.Texture >= textures.Count) is { } bad)
                return Fail($"material {bad.Name} names texture {bad.Texture} of {textures.Count}", out failure);
            if (submeshes.FindIndex(s => s.Material < 0 || s.Material >= materials.Count) is var s and >= 0)
                return Fail($"submesh {s} names material {submeshes[s].Material} of {materials.Count}", out failure);
            List<ImportedModelBone>? bones = null;
            if (format == 3)
            {
                bones = List(o, "bones", b => new ImportedModelBone
                {
                    Name = b.GetProperty("name").GetString() ?? "",
                    Parent = b.TryGetProperty("parent", out var p) ? p.GetInt32() : -1,
                    Rest = b.GetProperty("rest").EnumerateArray().Select(x => x.GetSingle()).ToArray(),
                });
                if (bones.Count == 0) return Fail("format 3 without bones", out failure);
                for (var i = 0; i < bones.Count; i++)
                {
                    if (bones[i].Name.Length == 0 || bones.FindIndex(b => b.Name == bones[i].Name) != i)
                        return Fail($"bone {i}: an empty or repeated name", out failure);
                    if (bones[i].Parent < -1 || bones[i].Parent >= i)
                        return Fail($"bone {bones[i].Name}: its parent must come before it", out failure);
                    if (bones[i].Rest.Length != 16 || !bones[i].Rest.All(float.IsFinite))
                        return Fail($"bone {bones[i].Name}: a rest matrix of 16 finite numbers", out failure);
                }
            }
            return new ImportedModelDescriptor
            {
                Format = format, MeshSha256 = Hash(o.GetProperty("meshSha256")),
                Textures = textures, Materials = materials, Submeshes = submeshes, Bones = bones,
            };
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Fail(e.Message, out failure);
        }
    }

    /// <summary>Whether the files can be built as this model: a mesh whose surfaces and bones are
    /// the descriptor's, and pictures in a format that can be read (PNG, JPEG or DDS).</summary>
    public bool CheckFiles(byte[] mesh, IReadOnlyList<byte[]> textures, ref ImportedModelFailure failure)
    {
        if (ImportedModelMesh.Read(mesh, out var why) is not { } m)
            return Fail("imported-model-mesh", why, ref failure);
        if (m.Indices.Length != Submeshes.Count)
            return Fail("imported-model-mesh", $"{m.Indices.Length} submeshes for the descriptor's {Submeshes.Count}", ref failure);
        if (m.Bones != (Bones?.Count ?? 0))
            return Fail("imported-model-mesh", $"weights on {m.Bones} bones for the descriptor's {Bones?.Count ?? 0}", ref failure);
        for (var i = 0; i < textures.Count; i++)
        {
            var t = textures[i];
            if (!(t.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) || t.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) || t.AsSpan().StartsWith("DDS "u8)))
                return Fail("imported-model-texture", $"texture {i} is not PNG, JPEG or DDS", ref failure);
        }
        return true;
    }

    static bool Fail(string code, string detail, ref ImportedModelFailure failure)
    {
        failure = new ImportedModelFailure(code, detail);
        return false;
    }

    static ImportedModelDescriptor? Fail(string why, out string failure)
    {
        failure = why;
        return null;
    }

    static List<T> List<T>(JsonElement o, string name, Func<JsonElement, T> item) =>
        o.TryGetProperty(name, out var a) ? a.EnumerateArray().Select(item).ToList() : [];

    static string Hash(JsonElement e)
    {
        var h = e.GetString() ?? "";
        if (h.Length != 64 || !h.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new FormatException($"{h}: a hash is 64 lower-case hex digits");
        return h;
    }
}

using System.Buffers.Binary;

namespace ForgeSkin.Format;

/// <summary>
/// A .forgeskinmesh: one triangle mesh, little-endian throughout.
///
///   offset  size  field
///   0       4     magic "FSKM"
///   4       4     u32 version, 1
///   8       4     u32 vertex count n
///   12      4     u32 index count m, a multiple of 3
///   16      4     u32 flags: 1 normals, 2 uv0, 4 tangents
///   20      12n   positions, f32 x y z per vertex
///           12n   normals, f32 x y z (flag 1)
///           8n    uv0, f32 u v (flag 2)
///           16n   tangents, f32 x y z w (flag 4)
///           4m    indices, u32, each below n
///
/// Nothing follows the indices. A channel the flags leave out is null.
/// </summary>
public sealed class ForgeSkinMesh
{
    public const uint Version = 1;
    private const int HeaderSize = 20;

    /// <summary>x, y, z per vertex.</summary>
    public float[] Positions { get; private init; }

    public float[] Normals { get; private init; }
    public float[] Uv0 { get; private init; }

    /// <summary>x, y, z, w per vertex.</summary>
    public float[] Tangents { get; private init; }

    public uint[] Indices { get; private init; }

    public static bool IsMesh(byte[] head) =>
        head.Length >= 4 && head[0] == 'F' && head[1] == 'S' && head[2] == 'K' && head[3] == 'M';

    /// <summary>The mesh of a file, or a bad-mesh failure when it is not one.</summary>
    public static ForgeSkinMesh Read(byte[] data)
    {
        static void Bad(string why) => throw new SkinFormatException("bad-mesh", "not a .forgeskinmesh: " + why);
        if (data.Length < HeaderSize || !IsMesh(data))
        {
            Bad("no header");
        }
        var span = data.AsSpan();
        var version = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        long n = BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        long m = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        if (version != Version || flags > 7)
        {
            Bad($"version {version}, flags {flags}");
        }
        var floats = n * (3 + ((flags & 1) != 0 ? 3 : 0) + ((flags & 2) != 0 ? 2 : 0) + ((flags & 4) != 0 ? 4 : 0));
        if (m % 3 != 0 || HeaderSize + 4 * (floats + m) != data.Length)
        {
            Bad($"{n} vertices and {m} indices do not fill {data.Length} bytes");
        }
        var at = HeaderSize;
        float[] Floats(int per, bool present)
        {
            if (!present)
            {
                return null;
            }
            var values = new float[n * per];
            for (var i = 0; i < values.Length; i++, at += 4)
            {
                values[i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at));
            }
            return values;
        }
        var mesh = new ForgeSkinMesh
        {
            Positions = Floats(3, true),
            Normals = Floats(3, (flags & 1) != 0),
            Uv0 = Floats(2, (flags & 2) != 0),
            Tangents = Floats(4, (flags & 4) != 0),
            Indices = new uint[m],
        };
        for (var i = 0; i < m; i++, at += 4)
        {
            if ((mesh.Indices[i] = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at))) >= n)
            {
                Bad($"index {mesh.Indices[i]} past {n} vertices");
            }
        }
        return mesh;
    }
}

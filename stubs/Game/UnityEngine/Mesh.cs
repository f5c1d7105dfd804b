// Stand-in for UnityEngine.Mesh: vertex arrays, triangles per submesh, bounds, and the engine's
// bounds and tangent recalculation. Getters hand out copies, as the engine does.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] _vertices = [];
    private Vector3[] _normals = [];
    private Vector4[] _tangents = [];
    private Vector2[] _uv = [];
    private Color[] _colors = [];
    private List<int[]> _submeshes = [[]];
    private BoneWeight[] _boneWeights = [];
    private Matrix4x4[] _bindposes = [];

    internal override void Copied() => _submeshes = _submeshes.Select(s => s).ToList();

    /// <summary>
    /// This flag only changes when UploadMeshData(true) is called, and the getters go on returning
    /// data afterwards, whereas Unity refuses script access to the data of a mesh that is not
    /// readable.
    /// </summary>
    public bool isReadable { get; private set; } = true;
    public Bounds bounds { get; set; }
    public int vertexCount => _vertices.Length;

    public Il2CppStructArray<Vector3> vertices
    {
        get => _vertices;
        set
        {
            _vertices = value;
            // A mesh whose vertex count changes loses the other streams, as in the engine.
            if (_normals.Length != _vertices.Length) _normals = [];
            if (_tangents.Length != _vertices.Length) _tangents = [];
            if (_uv.Length != _vertices.Length) _uv = [];
        }
    }

    public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = Stream(value); }
    public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = Stream(value); }
    public Il2CppStructArray<Vector4> tangents { get => _tangents; set => _tangents = Stream(value); }
    public Il2CppStructArray<Color> colors { get => _colors; set => _colors = Stream(value); }
    public Il2CppStructArray<BoneWeight> boneWeights { get => _boneWeights; set => _boneWeights = Stream(value); }
    public Il2CppStructArray<Matrix4x4> bindposes { get => _bindposes; set => _bindposes = value; }

    private T[] Stream<T>(Il2CppStructArray<T> value) where T : unmanaged
    {
        T[] a = value ?? new Il2CppStructArray<T>(0);
        if (a.Length != 0 && a.Length != _vertices.Length)
            throw new UnityException("Mesh.SetVertexData: the array has a different number of elements than the vertex count.");
        return a;
    }

    /// <summary>All the triangles of every submesh; setting them makes one submesh and recalculates the bounds.</summary>
    public Il2CppStructArray<int> triangles
    {
        get => _submeshes.SelectMany(s => s).ToArray();
        set
        {
            // Any length is accepted here, while Unity rejects a triangle list whose length is not
            // a multiple of three.
            int[] t = value;
            if (t.Any(i => i < 0 || i >= _vertices.Length))
                throw new UnityException("Mesh.triangles is out of bounds. The supplied triangle indices refer to vertices outside the vertex array.");
            _submeshes = [t];
            RecalculateBounds();
        }
    }

    public int subMeshCount
    {
        get => _submeshes.Count;
        set
        {
            while (_submeshes.Count < value) _submeshes.Add([]);
            if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
        }
    }

    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
    {
        if (submesh >= _submeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
        // Indices are not checked against the vertex count here, unlike the triangles setter above
        // and Unity's SetTriangles, which rejects indices that point past the vertex array.
        _submeshes[submesh] = triangles;
        RecalculateBounds();
    }

    /// <summary>Marks the mesh as often updated; it changes nothing held.</summary>
    public void MarkDynamic() { }

    public void UploadMeshData(bool markNoLongerReadable)
    {
        if (markNoLongerReadable) isReadable = false;
    }

    public void RecalculateBounds()
    {
        if (_vertices.Length == 0) { bounds = default; return; }
        Vector3 min = _vertices[0], max = _vertices[0];
        foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        var b = new Bounds();
        b.SetMinMax(min, max);
        bounds = b;
    }

    public void RecalculateNormals()
    {
        var n = new Vector3[_vertices.Length];
        foreach (var t in _submeshes)
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
        _normals = n.Select(v => v.normalized).ToArray();
    }

    /// <summary>Tangents from the positions, normals and first uv set, per triangle.</summary>
    public void RecalculateTangents()
    {
        if (_uv.Length != _vertices.Length || _normals.Length != _vertices.Length) return;
        var tan = new Vector3[_vertices.Length];
        var bit = new Vector3[_vertices.Length];
        foreach (var t in _submeshes)
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                var det = d1.x * d2.y - d2.x * d1.y;
                if (MathF.Abs(det) < 1e-12f) continue;
                var r = 1 / det;
                var sdir = (e1 * d2.y - e2 * d1.y) * r;
                var tdir = (e2 * d1.x - e1 * d2.x) * r;
                foreach (var v in (int[])[a, b, c]) { tan[v] += sdir; bit[v] += tdir; }
            }
        _tangents = new Vector4[_vertices.Length];
        for (var v = 0; v < _vertices.Length; v++)
        {
            var n = _normals[v];
            var t = (tan[v] - n * Vector3.Dot(n, tan[v])).normalized;
            var w = Vector3.Dot(Vector3.Cross(n, t), bit[v]) < 0 ? -1f : 1f;
            _tangents[v] = new Vector4(t.x, t.y, t.z, w);
        }
    }
}

public struct BoneWeight
{
    public float weight0, weight1, weight2, weight3;
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
}

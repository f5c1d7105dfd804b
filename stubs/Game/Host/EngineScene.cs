// Host-only part of the stand-in engine (namespace GameHost): the scene as text, for the host to print
// what a player would see: each GameObject tree with its place, its components and its renderers'
// materials (shader, textures with their sizes and a pixel sample, colours, floats, vectors, keywords).
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost;

public static class EngineScene
{
    /// <summary>The scene's root GameObjects, in the order they were made.</summary>
    public static IReadOnlyList<GameObject> Roots()
    {
        lock (Object.Live) return Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList();
    }

    /// <summary>Every root tree of the scene as text.</summary>
    public static string Describe()
    {
        var sb = new StringBuilder();
        foreach (var root in Roots()) Tree(sb, root.transform, 0);
        return sb.ToString();
    }

    /// <summary>One GameObject tree as text.</summary>
    public static string Describe(GameObject root)
    {
        var sb = new StringBuilder();
        Tree(sb, root.transform, 0);
        return sb.ToString();
    }

    private static void Tree(StringBuilder sb, Transform t, int depth)
    {
        var pad = new string(' ', depth * 2);
        var go = t.gameObject;
        sb.Append(pad).Append(go.name);
        if (!go.activeSelf) sb.Append(" [inactive]");
        if (go.layer != 0) sb.Append(" layer ").Append(go.layer);
        sb.Append(F(" at {0} turn {1}", t.localPosition, t.localEulerAngles));
        if (t.localScale != Vector3.one) sb.Append(" scale ").Append(t.localScale);
        var others = go.Components.Skip(1).Where(c => c is not Renderer and not MeshFilter).Select(c => c.GetType().Name).ToList();
        if (others.Count > 0) sb.Append(" {").Append(string.Join(", ", others)).Append('}');
        sb.AppendLine();
        foreach (var f in go.Components.OfType<MeshFilter>())
            sb.Append(pad).Append("  mesh ").AppendLine(Describe(f.sharedMesh));
        foreach (var r in go.Components.OfType<Renderer>())
        {
            sb.Append(pad).Append("  ").Append(r.GetType().Name);
            if (!r.enabled) sb.Append(" [off]");
            if (r is SkinnedMeshRenderer s) sb.Append(" mesh ").Append(Describe(s.sharedMesh)).Append(", ").Append(s.bones.Length).Append(" bones");
            sb.AppendLine();
            var materials = r.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
                sb.Append(pad).Append("    [").Append(i).Append("] ").Append(Describe(materials[i]).Replace("\n", "\n" + pad + "        ")).AppendLine();
        }
        foreach (var child in t.Children()) Tree(sb, child, depth + 1);
    }

    /// <summary>A material: name, shader, then each texture, colour, vector and float, and its keywords.</summary>
    public static string Describe(Material m)
    {
        if (m == null) return "(none)";
        var sb = new StringBuilder();
        sb.Append('"').Append(m.name).Append("\" shader ").Append(m.shader ? m.shader.name : "(none)");
        foreach (var (id, tex) in m.Textures.OrderBy(p => Shader.NameOf(p.Key)))
            sb.Append('\n').Append(Shader.NameOf(id)).Append(": ").Append(Describe(tex));
        foreach (var (id, c) in m.Colors.OrderBy(p => Shader.NameOf(p.Key)))
            sb.Append('\n').Append(Shader.NameOf(id)).Append(": ").Append(c);
        foreach (var (id, v) in m.Vectors.OrderBy(p => Shader.NameOf(p.Key)))
            sb.Append('\n').Append(Shader.NameOf(id)).Append(": ").Append(v);
        foreach (var (id, f) in m.Floats.OrderBy(p => Shader.NameOf(p.Key)))
            sb.Append('\n').Append(Shader.NameOf(id)).Append(": ").Append(f.ToString("0.###", CultureInfo.InvariantCulture));
        if (m.Keywords.Count > 0) sb.Append("\nkeywords: ").Append(string.Join(" ", m.Keywords.OrderBy(k => k, StringComparer.Ordinal)));
        return sb.ToString();
    }

    /// <summary>The materials painted into a render texture (a framework painter's record), printed with it, since
    /// the stand-in draws nothing.</summary>
    public static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RenderTexture, List<Material>> PaintedWith = new();

    /// <summary>A texture: name, kind, size, format, its centre pixel when it holds pixels, and what was painted
    /// into it.</summary>
    public static string Describe(Texture t)
    {
        if (t == null) return "(none)";
        var sb = new StringBuilder();
        sb.Append('"').Append(t.name).Append("\" ").Append(t.GetType().Name).Append(' ').Append(t.width).Append('x').Append(t.height);
        if (t is Texture2D t2) sb.Append(' ').Append(t2.format);
        if (t is RenderTexture rt) sb.Append(' ').Append(rt.format).Append(rt.sRGB ? " sRGB" : " linear");
        if (t.mipmapCount > 1) sb.Append(", ").Append(t.mipmapCount).Append(" mips");
        if (t.Pixels != null) sb.Append(", centre ").Append((Color)t.Read(t.width / 2, t.height / 2));
        if (t is RenderTexture painted && PaintedWith.TryGetValue(painted, out var by))
            foreach (var m in by.Where(m => m != null).Select(m => Describe(m).Replace("\n", "; ")).Distinct()) sb.Append(", painted with ").Append(m);
        return sb.ToString();
    }

    public static string Describe(Mesh m) =>
        m == null ? "(none)" : F("\"{0}\" {1} vertices, {2} triangles, {3} submeshes, bounds {4}",
            m.name, m.vertexCount, m.triangles.Length / 3, m.subMeshCount, m.bounds.size);

    private static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}

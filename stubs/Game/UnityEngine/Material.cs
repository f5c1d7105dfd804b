// Stand-in for UnityEngine.Shader and Material. A shader has a name and the properties it declares;
// property ids come from Shader.PropertyToID and keep their names. A material keeps its shader, name,
// textures, colours, floats, vectors and keywords, and a new Material(source) copies them.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new();
    private static readonly List<string> Names = new();
    /// <summary>The shaders the game has loaded, by name.</summary>
    internal static readonly Dictionary<string, Shader> Loaded = new();
    private static readonly Dictionary<int, Matrix4x4> Globals = new();

    internal readonly List<(string Name, ShaderPropertyType Type)> Properties = new();

    internal Shader(string name, IEnumerable<(string, ShaderPropertyType)> properties)
    {
        this.name = name;
        Properties.AddRange(properties);
    }

    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out var id))
            {
                Ids[name] = id = Names.Count;
                Names.Add(name);
            }
            return id;
        }
    }

    /// <summary>The name an id was made from.</summary>
    internal static string NameOf(int id)
    {
        lock (Ids) return id >= 0 && id < Names.Count ? Names[id] : "#" + id;
    }

    public static Shader? Find(string name)
    {
        lock (Loaded) return Loaded.TryGetValue(name, out var s) && s ? s : null;
    }

    internal bool Declares(int id) => Properties.Any(p => PropertyToID(p.Name) == id);

    public int GetPropertyCount() => Properties.Count;
    public string GetPropertyName(int index) => Properties[index].Name;
    public ShaderPropertyType GetPropertyType(int index) => Properties[index].Type;

    public int FindPropertyIndex(string name) => Properties.FindIndex(p => p.Name == name);
    public static void SetGlobalMatrix(int id, Matrix4x4 value) { lock (Globals) Globals[id] = value; }

    public static Matrix4x4 GetGlobalMatrix(int id)
    {
        lock (Globals) return Globals.TryGetValue(id, out var m) ? m : default;
    }
}

public sealed class Material : Object
{
    internal Dictionary<int, Texture?> Textures = new();
    internal Dictionary<int, Color> Colors = new();
    internal Dictionary<int, float> Floats = new();
    internal Dictionary<int, Vector4> Vectors = new();
    internal HashSet<string> Keywords = new();

    public Material(Shader shader)
    {
        this.shader = shader;
        name = "";
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        hideFlags = source.hideFlags;
        CopyPropertiesFromMaterial(source);
    }

    internal override void Copied() => CopyPropertiesFromMaterial(this);

    public Shader shader { get; set; }

    /// <summary>The geometry queue; nothing here sets another.</summary>
    public int renderQueue => 2000;

    private void CopyPropertiesFromMaterial(Material source)
    {
        Textures = new(source.Textures);
        Colors = new(source.Colors);
        Floats = new(source.Floats);
        Vectors = new(source.Vectors);
        Keywords = new(source.Keywords);
    }

    /// <summary>True when the shader declares the property or the material holds a value for it.</summary>
    public bool HasProperty(int id) =>
        (shader && shader.Declares(id)) || Textures.ContainsKey(id) || Colors.ContainsKey(id) ||
        Floats.ContainsKey(id) || Vectors.ContainsKey(id);

    public Texture GetTexture(int id) => Textures.TryGetValue(id, out var t) && t ? t : null!;
    public void SetTexture(int id, Texture value) => Textures[id] = value;

    public Color GetColor(int id) => Colors.TryGetValue(id, out var c) ? c : Vectors.TryGetValue(id, out var v) ? v : default;
    public void SetColor(int id, Color value) { Colors[id] = value; Vectors.Remove(id); }

    public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : Colors.TryGetValue(id, out var c) ? c : default;
    public void SetVector(int id, Vector4 value) { Vectors[id] = value; Colors.Remove(id); }

    public float GetFloat(int id) => Floats.TryGetValue(id, out var f) ? f : 0;
    public void SetFloat(int id, float value) => Floats[id] = value;

    /// <summary>
    /// Through the id overload, this is also true for a value only set on the material, while
    /// Unity's HasProperty asks only the shader.
    /// </summary>
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
    public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    public void SetInt(int id, int value) => SetFloat(id, value);
    public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);

    public void EnableKeyword(string keyword) => Keywords.Add(keyword);
    public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);

    /// <summary>
    /// Read-only in this stub, while Unity's property can also be set; each read builds a new array
    /// from the keyword set, in that set's order.
    /// </summary>
    public Il2CppStringArray shaderKeywords => new(Keywords.ToArray());
}

// Stand-in for the framework mod's ForgeVisual toon shading (Toon, ToonLighting, ToonDress): a toon
// copy of a lit material on the framework's toon shader, its parameters by name, and a skinned
// renderer's surfaces switched between their lit and toon materials. The framework cannot be had
// here; the toon shader exists once the host loads it (GameHost.VisualHost.LoadShaders), and the
// copies hold their values on the stand-in Material; nothing is drawn.
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>Whether the toon shader takes the scene's lights (deferred) or draws without them.</summary>
public enum ToonLighting { With, Without }

public static class Toon
{
    public const string ToonShader = "ForgeVisual/Toon";
    public const string LightingProperty = "_ToonLighting";

    /// <summary>A toon copy of a lit material, taking every value the toon shader shares with
    /// it; null while the toon shader is not loaded.</summary>
    public static Material From(Material lit, ToonLighting lighting)
    {
        var shader = Shader.Find(ToonShader);
        if (shader == null || lit == null) return null;
        var toon = new Material(shader) { name = lit.name + " toon", hideFlags = lit.hideFlags };
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var name = shader.GetPropertyName(i);
            if (!lit.HasProperty(name)) continue;
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Texture: toon.SetTexture(name, lit.GetTexture(name)); break;
                case ShaderPropertyType.Color: toon.SetColor(name, lit.GetColor(name)); break;
                case ShaderPropertyType.Vector: toon.SetVector(name, lit.GetVector(name)); break;
                default: toon.SetFloat(name, lit.GetFloat(name)); break;
            }
        }
        foreach (var keyword in lit.shaderKeywords) toon.EnableKeyword(keyword);
        toon.SetFloat(LightingProperty, lighting == ToonLighting.With ? 1 : 0);
        return toon;
    }

    /// <summary>Sets toon parameters by name (one number a float, up to four a colour or
    /// vector); the names the toon shader does not have are handed back.</summary>
    public static ICollection<string> Apply(Material toon, IReadOnlyDictionary<string, float[]> parameters)
    {
        var unknown = new List<string>();
        if (parameters == null) return unknown;
        var shader = toon.shader;
        foreach (var (name, v) in parameters)
        {
            var index = shader != null ? shader.FindPropertyIndex(name) : -1;
            if (index < 0 || name == LightingProperty || v is not { Length: > 0 }) { unknown.Add(name); continue; }
            float At(int i, float or) => i < v.Length ? v[i] : or;
            switch (shader.GetPropertyType(index))
            {
                case ShaderPropertyType.Color: toon.SetColor(name, new Color(v[0], At(1, v[0]), At(2, v[0]), At(3, 1))); break;
                case ShaderPropertyType.Vector: toon.SetVector(name, new Vector4(v[0], At(1, 0), At(2, 0), At(3, 0))); break;
                case ShaderPropertyType.Texture: unknown.Add(name); break;
                default: toon.SetFloat(name, v[0]); break;
            }
        }
        return unknown;
    }
}

/// <summary>A skinned renderer's surfaces, some shown in toon: lit until Set gives a lighting.</summary>
public sealed class ToonDress : IDisposable
{
    private readonly SkinnedMeshRenderer _renderer;
    private readonly Material[] _lit;
    private readonly bool[] _toon;
    private readonly IReadOnlyDictionary<string, float[]>[] _parameters;
    private readonly List<Material> _made = new();
    private readonly List<string> _unknown = new();
    private ToonLighting? _shown;
    private bool _disposed;

    private ToonDress(SkinnedMeshRenderer renderer, bool[] toon, IReadOnlyDictionary<string, float[]>[] parameters)
    {
        _renderer = renderer;
        _lit = renderer.sharedMaterials.ToArray();
        _toon = toon;
        _parameters = parameters;
    }

    /// <summary>Takes the renderer's surfaces as they are (lit); the flagged ones go toon with
    /// their parameters once Set gives a lighting.</summary>
    public static ToonDress Wear(SkinnedMeshRenderer renderer, bool[] toon, IReadOnlyDictionary<string, float[]>[] parameters) =>
        new(renderer, toon, parameters);

    /// <summary>Parameter names the toon shader does not have, from the last Set.</summary>
    public IReadOnlyList<string> Unknown => _unknown;

    /// <summary>Shows the toon surfaces with a lighting, or every surface lit for null. False
    /// (and lit) while the toon shader is not loaded.</summary>
    public bool Set(ToonLighting? lighting)
    {
        if (_disposed || _renderer == null) return true;
        if (lighting == _shown && (lighting == null || _made.Count > 0)) return true;
        Drop();
        _shown = null;
        if (lighting is not { } chosen)
        {
            _renderer.sharedMaterials = _lit;
            return true;
        }
        var shown = _lit.ToArray();
        for (var i = 0; i < shown.Length && i < _toon.Length; i++)
        {
            if (!_toon[i] || shown[i] == null) continue;
            var toon = Toon.From(_lit[i], chosen);
            if (toon == null)
            {
                Drop();
                _renderer.sharedMaterials = _lit;
                return false;
            }
            toon.name = _lit[i].name;
            foreach (var name in Toon.Apply(toon, _parameters[i]))
                if (!_unknown.Contains(name)) _unknown.Add(name);
            _made.Add(toon);
            shown[i] = toon;
        }
        _renderer.sharedMaterials = shown;
        _shown = chosen;
        return true;
    }

    private void Drop()
    {
        foreach (var m in _made) UnityEngine.Object.Destroy(m);
        _made.Clear();
        _unknown.Clear();
    }

    /// <summary>Puts the lit materials back and destroys the toon copies.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_renderer != null) _renderer.sharedMaterials = _lit;
        Drop();
    }
}

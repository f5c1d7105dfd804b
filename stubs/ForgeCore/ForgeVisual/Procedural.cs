// Stand-in for the framework mod's ForgeVisual procedural effects (Procedural, ProceduralLook,
// ProceduralPainter, FxBlend): a catalogued programme's values put on a material of the
// framework's procedural shader, and painters that draw a look into a texture through a mesh's
// UVs. The framework cannot be had here: the values land on the stand-in Material (so the host can
// print them, with the target it was painted into) and a painter counts its paints; nothing is
// drawn. The shaders exist once the host loads them (GameHost.VisualHost.LoadShaders), as the
// framework's asset bundle would.
using UnityEngine;

namespace ForgeVisual;

/// <summary>How an effect meets what is under it: added light, or cut away.</summary>
public enum FxBlend { Additive, Erase }

public static class Procedural
{
    public const string AdditiveShader = "ForgeVisual/Procedural Additive";
    public const string EraseShader = "ForgeVisual/Procedural Erase";
    public const string CatalogResource = "ForgeVisual.Data.fx-programs.json";

    internal static readonly int Program = Shader.PropertyToID("_FxProgram");
    internal static readonly int Time = Shader.PropertyToID("_FxTime");
    internal static readonly int Scale = Shader.PropertyToID("_FxScale");
    internal static readonly int Rotation = Shader.PropertyToID("_FxRotation");
    internal static readonly int Spin = Shader.PropertyToID("_FxSpin");
    internal static readonly int Intensity = Shader.PropertyToID("_FxIntensity");
    internal static readonly int[] Params = Enumerable.Range(0, ProceduralProgram.MaxParams)
        .Select(i => Shader.PropertyToID("_FxParam" + i)).ToArray();
    internal static readonly int[] Colours = Enumerable.Range(0, ProceduralProgram.MaxColours)
        .Select(i => Shader.PropertyToID("_FxColour" + i)).ToArray();

    private static ProceduralCatalog _catalog;

    /// <summary>The programmes the framework ships.</summary>
    public static ProceduralCatalog Catalog
    {
        get
        {
            if (_catalog != null) return _catalog;
            using var stream = typeof(Procedural).Assembly.GetManifestResourceStream(CatalogResource)
                               ?? throw new InvalidDataException("ForgeVisual is built without " + CatalogResource);
            using var reader = new StreamReader(stream);
            return _catalog = ProceduralCatalog.Parse(reader.ReadToEnd());
        }
    }

    /// <summary>A new material of the procedural shader for a blend; null while the framework's
    /// shaders are not loaded.</summary>
    public static Material CreateMaterial(FxBlend blend, bool firstPerson, string name)
    {
        var shader = Shader.Find(blend == FxBlend.Additive ? AdditiveShader : EraseShader);
        if (shader == null) return null;
        var m = new Material(shader) { name = name };
        LitMaterial.SetFirstPerson(m, firstPerson);
        return m;
    }

    /// <summary>Moves only the clock of a material a look was applied to.</summary>
    public static void SetTime(Material m, float time) => m.SetFloat(Time, time);

    /// <summary>A painter of the look into <paramref name="target"/> through the UVs of one
    /// submesh; null while the shaders are not loaded or when the mesh has no such submesh.</summary>
    public static ProceduralPainter Painter(Mesh mesh, int submesh, RenderTexture target, ProceduralLook look,
        string label, FxBlend blend)
    {
        if (mesh == null || target == null || look == null || submesh < 0 || submesh >= mesh.subMeshCount) return null;
        var material = CreateMaterial(blend, false, label);
        return material == null ? null : new ProceduralPainter(target, look, material);
    }
}

/// <summary>A programme's values: its parameters and colours and the rider transform. Every change
/// raises <see cref="Version"/>.</summary>
public sealed class ProceduralLook
{
    private readonly float[] _params;
    private readonly Color[] _colours;
    private float _scale, _rotation, _spin, _intensity;

    public ProceduralLook(ProceduralProgram program)
    {
        Program = program ?? throw new ArgumentNullException(nameof(program));
        _params = new float[ProceduralProgram.MaxParams];
        foreach (var p in program.Params) _params[p.Index] = p.Default;
        _colours = new Color[ProceduralProgram.MaxColours];
        foreach (var c in program.Colours) _colours[c.Index] = new Color(c.Default[0], c.Default[1], c.Default[2], c.Default[3]);
        var t = Procedural.Catalog.Transform;
        (_scale, _rotation, _spin, _intensity) = (t[0].Default, t[1].Default, t[2].Default, t[3].Default);
    }

    public ProceduralProgram Program { get; }
    public int Version { get; private set; }

    public float Scale { get => _scale; set => Change(ref _scale, value); }
    public float Rotation { get => _rotation; set => Change(ref _rotation, value); }
    public float Spin { get => _spin; set => Change(ref _spin, value); }
    public float Intensity { get => _intensity; set => Change(ref _intensity, value); }

    public void Set(int index, float value) => Change(ref _params[index], value);

    public void SetColour(int index, Color value)
    {
        if (_colours[index] == value) return;
        _colours[index] = value;
        Version++;
    }

    private void Change(ref float field, float value)
    {
        if (field.Equals(value)) return;
        field = value;
        Version++;
    }

    /// <summary>Puts the whole look and the clock on a material of the procedural shader.</summary>
    public void Apply(Material m, float time)
    {
        m.SetFloat(Procedural.Program, Procedural.Catalog.Programs.ToList().IndexOf(Program));
        for (var i = 0; i < Program.Params.Count; i++) m.SetFloat(Procedural.Params[i], _params[i]);
        for (var i = 0; i < Program.Colours.Count; i++) m.SetColor(Procedural.Colours[i], _colours[i]);
        m.SetFloat(Procedural.Scale, _scale);
        m.SetFloat(Procedural.Rotation, _rotation);
        m.SetFloat(Procedural.Spin, _spin);
        m.SetFloat(Procedural.Intensity, _intensity);
        Procedural.SetTime(m, time);
    }
}

/// <summary>Draws a look into a texture through one submesh's UVs.</summary>
public sealed class ProceduralPainter : IDisposable
{
    private readonly Material _material;

    internal ProceduralPainter(RenderTexture target, ProceduralLook look, Material material)
    {
        Target = target;
        Look = look;
        _material = material;
    }

    public RenderTexture Target { get; }
    public ProceduralLook Look { get; }

    /// <summary>Paints the look at a time over what the target holds.</summary>
    public void Paint(float time)
    {
        if (_material == null) throw new ObjectDisposedException(nameof(ProceduralPainter));
        Look.Apply(_material, time);
        var record = GameHost.EngineScene.PaintedWith.GetOrCreateValue(Target);
        if (!record.Contains(_material)) record.Add(_material);
    }

    public void Dispose()
    {
        if (_material != null) UnityEngine.Object.Destroy(_material);
    }
}

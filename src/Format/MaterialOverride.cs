namespace ForgeSkin.Format;

/// <summary>One game material dressed by the skin, by the material's name. Two names are
/// special: "sight:lens" is the sight lens's look (reticles only), and "attachment:&lt;id&gt;"
/// ties the override to that attachment's model, whose own material carries the textures.</summary>
public sealed class MaterialOverride
{
    public const string AttachmentPrefix = "attachment:";

    public string Material { get; set; } = "";

    /// <summary>The gear part the material is on, for the log only.</summary>
    public string Part { get; set; }

    /// <summary>Null (the game's own), "lit" or "toon".</summary>
    public string Shader { get; set; }

    public Dictionary<TextureChannel, string> Textures { get; set; } = [];

    /// <summary>Texture sets by kill count, ascending.</summary>
    public List<WearStage> Wear { get; set; }

    public MaterialParams Params { get; set; } = new();
    public List<DynamicLayer> Layers { get; set; } = [];

    /// <summary>The toon shader's parameters, by name, one to four numbers each.</summary>
    public Dictionary<string, float[]> Toon { get; set; }

    public string Finish { get; set; }
    public List<string> Livery { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsToon => Shader == "toon";

    /// <summary>The attachment the override is tied to, or null.</summary>
    public string Attached() =>
        Material.StartsWith(AttachmentPrefix, StringComparison.Ordinal) ? Material[AttachmentPrefix.Length..] : null;

    /// <summary>Whether a game shader draws a sight's glass: the reticle shaders.</summary>
    public static bool IsLensShader(string shader) =>
        shader is not null && (shader.Contains("Reticule", StringComparison.OrdinalIgnoreCase)
            || shader.Contains("Sight", StringComparison.OrdinalIgnoreCase)
            || shader.Contains("Lens", StringComparison.OrdinalIgnoreCase));

    /// <summary>A copy with only what a lens takes, its reticles; <paramref name="left"/> names
    /// what was dropped.</summary>
    public MaterialOverride OnLens(out List<string> left)
    {
        left = [];
        foreach (var channel in Textures.Keys.Where(c => !TextureChannels.IsReticle(c))) left.Add(channel + " texture");
        if (Wear is { Count: > 0 }) left.Add("wear");
        if (Layers.Count > 0) left.Add("layers");
        if (Shader is not null || Toon is not null) left.Add("shader");
        if (Params.Tint is not null) left.Add("tint");
        if (Params.Metallic is not null) left.Add("metallic");
        if (Params.Smoothness is not null) left.Add("smoothness");
        if (Params.EmissiveColor is not null || Params.EmissiveIntensity is not null || Params.EmissiveEnabled is not null)
            left.Add("emissive");
        return new MaterialOverride
        {
            Material = Material,
            Part = Part,
            Textures = Textures.Where(t => TextureChannels.IsReticle(t.Key)).ToDictionary(t => t.Key, t => t.Value),
            Params = new MaterialParams { Reticles = Params.Reticles },
        };
    }
}

/// <summary>The textures a material wears from a number of kills on.</summary>
public sealed class WearStage
{
    public int Kills { get; set; }
    public Dictionary<TextureChannel, string> Textures { get; set; } = [];
}

/// <summary>A material's settings; each is left as the game has it when absent.</summary>
public sealed class MaterialParams
{
    /// <summary>Red, green, blue.</summary>
    public float[] EmissiveColor { get; set; }

    /// <summary>Red, green, blue, alpha.</summary>
    public float[] Tint { get; set; }

    public float? Metallic { get; set; }
    public float? Smoothness { get; set; }

    /// <summary>100 is a gain of one.</summary>
    public float? EmissiveIntensity { get; set; }

    public bool? EmissiveEnabled { get; set; }

    /// <summary>Per reticle channel.</summary>
    public Dictionary<TextureChannel, ReticleParams> Reticles { get; set; }

    /// <summary>Whether a game shader draws a display, whose glow is its picture.</summary>
    public static bool IsDisplay(string shader) =>
        shader is not null && shader.Contains("Display", StringComparison.OrdinalIgnoreCase);

    /// <summary>A display's glow colour: the skin's colour at its intensity (100 = gain one),
    /// or the display's own scaled by it; an LDR property is held at one.</summary>
    public static float[] DisplayGlow(float[] color, float intensity, float[] current, bool hdr)
    {
        var glow = new float[3];
        for (var i = 0; i < 3; i++)
        {
            var v = color is not null ? color[i] * intensity * 0.01f : current[i] * intensity;
            glow[i] = Math.Max(0f, hdr ? v : Math.Min(v, 1f));
        }
        return glow;
    }
}

/// <summary>One reticle layer's settings.</summary>
public sealed class ReticleParams
{
    public float[] Color { get; set; }
    public float? Intensity { get; set; }
    public float? Scale { get; set; }
    public float? Offset { get; set; }
    public bool? Visible { get; set; }
}

/// <summary>A flip-book drawn into a region of a material's channel, started by a trigger or
/// from the start.</summary>
public sealed class DynamicLayer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;

    /// <summary>None plays from the start.</summary>
    public Trigger Trigger { get; set; }

    public PlayMode Play { get; set; }

    /// <summary>How long a loopFor play runs.</summary>
    public float PlaySeconds { get; set; }

    public float LowAmmoFraction { get; set; } = 0.2f;
    public float Fps { get; set; } = 12f;
    public TextureChannel Channel { get; set; }

    /// <summary>The baked frames; a layer without one is not baked.</summary>
    public LayerAtlas Atlas { get; set; }
}

/// <summary>A layer's frames in one picture, row by row from the top left, and the region of
/// the target they are drawn into.</summary>
public sealed class LayerAtlas
{
    public string Path { get; set; }
    public int FrameCount { get; set; }
    public int Columns { get; set; }
    public int FrameWidth { get; set; }
    public int FrameHeight { get; set; }

    /// <summary>x, y, width, height in target pixels, y from the top.</summary>
    public int[] TargetRect { get; set; } = [];
}

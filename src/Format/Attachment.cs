namespace ForgeSkin.Format;

/// <summary>A model, screen or charm the skin adds to a gear part.</summary>
public sealed class Attachment
{
    public string Id { get; set; } = "";

    /// <summary>The gear part it hangs on.</summary>
    public string Part { get; set; } = "";

    /// <summary>A path, or failing that a node name, under the part.</summary>
    public string Transform { get; set; }

    public float[] Position { get; set; }
    public float[] Rotation { get; set; }
    public float[] Scale { get; set; }

    /// <summary>A .forgeskinmesh.</summary>
    public string Mesh { get; set; }

    public Screen Screen { get; set; }
    public AttachmentMaterial Material { get; set; }
    public List<AttachmentEffect> Effects { get; set; } = [];
    public Hologram Hologram { get; set; }
    public Charm Charm { get; set; }
    public List<Motion> Motions { get; set; }

    /// <summary>Always turned to the camera.</summary>
    public bool FaceCamera { get; set; }

    public bool Visible { get; set; } = true;
}

/// <summary>An attachment's surface.</summary>
public sealed class AttachmentMaterial
{
    public Dictionary<TextureChannel, string> Textures { get; set; } = [];
    public MaterialParams Params { get; set; } = new();

    /// <summary>Red, green, blue, alpha.</summary>
    public float[] Color { get; set; } = [1f, 1f, 1f, 1f];

    /// <summary>Shows its picture as glow.</summary>
    public bool Unlit { get; set; }
}

/// <summary>What an attachment does on a trigger.</summary>
public sealed class AttachmentEffect
{
    public EffectAction Action { get; set; }
    public Trigger Trigger { get; set; }
    public float Seconds { get; set; } = 0.2f;

    /// <summary>Red, green, blue; required.</summary>
    public float[] Color { get; set; }

    /// <summary>100 is a gain of one.</summary>
    public float Intensity { get; set; } = 100f;
}

/// <summary>Draws the attachment as a hologram.</summary>
public sealed class Hologram
{
    public float Flicker { get; set; }
    public float Opacity { get; set; } = 1f;
    public float Scanlines { get; set; }
    public float EdgeGlow { get; set; }
    public float[] Color2 { get; set; }
}

/// <summary>A tether from the attachment's anchor down to its model, swinging.</summary>
public sealed class Charm
{
    /// <summary>Metres.</summary>
    public float Length { get; set; } = 0.05f;

    public int Segments { get; set; } = 8;
    public float Weight { get; set; } = 1f;
    public float Damping { get; set; } = 0.5f;
    public float Stiffness { get; set; } = 0.2f;

    /// <summary>Metres.</summary>
    public float Thickness { get; set; } = 0.002f;

    public CharmStyle Style { get; set; }
    public bool Collide { get; set; }

    /// <summary>The tether's colour, red, green, blue.</summary>
    public float[] Color { get; set; } = [1f, 1f, 1f];
}

/// <summary>A counter or text panel on an attachment.</summary>
public sealed class Screen
{
    public ScreenSource Source { get; set; }
    public ScreenStyle Style { get; set; }

    /// <summary>0 chooses the count.</summary>
    public int Digits { get; set; }

    public bool PadZero { get; set; }

    /// <summary>Width and height in metres.</summary>
    public float[] Size { get; set; } = [0.04f, 0.02f];

    /// <summary>Red, green, blue, alpha.</summary>
    public float[] PanelColor { get; set; } = [0f, 0f, 0f, 0.8f];

    public float[] BorderColor { get; set; } = [1f, 1f, 1f, 1f];
    public float[] TextColor { get; set; } = [1f, 1f, 1f, 1f];
    public float BorderWidth { get; set; }

    /// <summary>The text colour below the low ammo fraction; absent, none.</summary>
    public float[] LowAmmoColor { get; set; }

    public float LowAmmoFraction { get; set; } = 0.2f;
    public bool LowAmmoGradient { get; set; }
    public float LowAmmoGradientStart { get; set; } = 0.4f;
    public float Glow { get; set; } = 5f;
    public bool GlowInGame { get; set; }

    /// <summary>The glyph meshes of "0123456789 -%", the percent sign optional.</summary>
    public string[] GlyphMeshes { get; set; }

    /// <summary>A glyph's width over its height.</summary>
    public float GlyphAspect { get; set; } = 0.6f;

    /// <summary>A static screen's text.</summary>
    public string TextMesh { get; set; }

    public float TextAspect { get; set; } = 1f;

    /// <summary>The text's height over the screen's.</summary>
    public float TextScale { get; set; } = 0.6f;

    public string BorderMesh { get; set; }
}

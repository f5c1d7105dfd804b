// Stand-in for the framework mod's ForgeVisual.Glow and ColourSpace: how the game's lit shader
// stores a glow (keyword ENABLE_EMISSIVE, colour _EmissiveColor, picture _EmissiveMap) and the
// sRGB/linear conversions behind a glow's brightness. The framework cannot be had here; the
// values land on the stand-in Material, where the host can print them.
using UnityEngine;

namespace ForgeVisual;

public static class ColourSpace
{
    /// <summary>An sRGB-encoded value as linear light.</summary>
    public static float ToLinear(float srgb) =>
        srgb <= 0.04045f ? srgb / 12.92f : MathF.Pow((srgb + 0.055f) / 1.055f, 2.4f);

    /// <summary>Linear light as an sRGB-encoded value; above 1 for HDR values.</summary>
    public static float ToSrgb(float linear) =>
        linear <= 0.0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;

    /// <summary>The value to store for a glow that shows as <paramref name="srgb"/> at the gain
    /// <paramref name="reference"/>: an HDR colour holds linear light scaled by the gain, a plain
    /// colour holds the sRGB encoding of the scaled light.</summary>
    public static float Glow(float srgb, float reference, bool hdr) => hdr
        ? ToLinear(srgb) * reference
        : ToSrgb(ToLinear(srgb) * ToLinear(reference));
}

public static class Glow
{
    public const string Keyword = "ENABLE_EMISSIVE";
    public static readonly int Colour = Shader.PropertyToID("_EmissiveColor");
    public static readonly int Map = Shader.PropertyToID("_EmissiveMap");

    /// <summary>Whether a colour property of the material holds HDR light: the lit shader's
    /// emissive colours do.</summary>
    public static bool IsHdr(Material m, string property) =>
        m != null && property.StartsWith("_Emissi", StringComparison.Ordinal) && m.HasProperty(property);

    /// <summary>The value of a colour property that shows <paramref name="colour"/> (sRGB) at
    /// <paramref name="gain"/>; alpha is kept.</summary>
    public static Color Value(Material m, string property, Color colour, float gain)
    {
        var hdr = IsHdr(m, property);
        return new Color(ColourSpace.Glow(colour.r, gain, hdr), ColourSpace.Glow(colour.g, gain, hdr),
            ColourSpace.Glow(colour.b, gain, hdr), colour.a);
    }

    public static void SetColour(Material m, Color colour) => m.SetColor(Colour, colour);

    /// <summary>Turns the glow off; its colour and picture stay for a later Write.</summary>
    public static void Clear(Material m) => m.DisableKeyword(Keyword);

    /// <summary>Turns the glow on with this colour and picture.</summary>
    public static void Write(Material m, Color colour, Texture map)
    {
        m.EnableKeyword(Keyword);
        m.SetColor(Colour, colour);
        m.SetTexture(Map, map);
    }

    public static void Write(Material m, Color colour, float gain, Texture map) =>
        Write(m, Value(m, "_EmissiveColor", colour, gain), map);
}

namespace ForgeSkin.Format;

/// <summary>A texture slot of a material. In a manifest the names are camel case: albedo,
/// normal, metallicSmoothness, emissive, reticleA to reticleC.</summary>
public enum TextureChannel
{
    Albedo,
    Normal,
    MetallicSmoothness,
    Emissive,
    ReticleA,
    ReticleB,
    ReticleC,
}

/// <summary>What a texture channel is on the gear's shaders.</summary>
public static class TextureChannels
{
    /// <summary>The sight's reticle layers, in shader order.</summary>
    public static readonly IReadOnlyList<TextureChannel> Reticles =
        [TextureChannel.ReticleA, TextureChannel.ReticleB, TextureChannel.ReticleC];

    public static bool IsReticle(TextureChannel channel) =>
        channel is TextureChannel.ReticleA or TextureChannel.ReticleB or TextureChannel.ReticleC;

    /// <summary>Data rather than colour: read without the sRGB curve.</summary>
    public static bool IsLinear(TextureChannel channel) =>
        channel is TextureChannel.Normal or TextureChannel.MetallicSmoothness;

    /// <summary>The suffix a reticle layer's shader properties carry (A, B or C); empty for the
    /// other channels.</summary>
    public static string Layer(TextureChannel channel) => channel switch
    {
        TextureChannel.ReticleA => "A",
        TextureChannel.ReticleB => "B",
        TextureChannel.ReticleC => "C",
        _ => "",
    };

    /// <summary>The shader property the channel's texture goes in.</summary>
    public static string Property(TextureChannel channel) => channel switch
    {
        TextureChannel.Albedo => "_MainTex",
        TextureChannel.Normal => "_BumpMap",
        TextureChannel.MetallicSmoothness => "_MetallicGlossMap",
        TextureChannel.Emissive => "_EmissiveMap",
        _ => "_ReticuleTex" + Layer(channel),
    };

    /// <summary>A packed DDS for a channel, its colour space matching the channel's: sRGB for
    /// colour, linear for data. Anything else is a bad image.</summary>
    public static Dds ReadDds(TextureChannel channel, byte[] data, string path)
    {
        var dds = Dds.Read(data, path);
        if (dds.Srgb == IsLinear(channel))
        {
            throw new SkinFormatException(
                "bad-image", $"{path}: a {(dds.Srgb ? "sRGB" : "linear")} DDS in the {channel} channel, which needs {(IsLinear(channel) ? "linear" : "sRGB")}");
        }
        return dds;
    }
}

/// <summary>What a player colour drives.</summary>
public enum ColorSlotKind
{
    Tint,
    Emissive,
    AttachmentColor,
    ScreenText,
    ScreenPanel,
    ScreenBorder,
    ScreenLowAmmo,
    EffectColor,
}

/// <summary>What an attachment effect does on its trigger.</summary>
public enum EffectAction
{
    /// <summary>The attachment's glow rises and falls.</summary>
    Flash,

    /// <summary>The attachment shows for a while, hidden otherwise.</summary>
    Show,
}

/// <summary>How a dynamic layer plays once started.</summary>
public enum PlayMode
{
    Loop,
    Once,

    /// <summary>Loops for playSeconds.</summary>
    LoopFor,
}

/// <summary>What a screen shows.</summary>
public enum ScreenSource
{
    /// <summary>A fixed text mesh, no counter.</summary>
    Static,
    AmmoClip,
    AmmoReserve,

    /// <summary>Clip and reserve together.</summary>
    AmmoTotal,
    Kills,
    DamageDealt,
    DamageDealtAll,
    DamageTaken,
    Accuracy,
    Health,
    Infection,
}

public static class ScreenSources
{
    /// <summary>Counts the gear's ammunition.</summary>
    public static bool IsAmmo(ScreenSource source) =>
        source is ScreenSource.AmmoClip or ScreenSource.AmmoReserve or ScreenSource.AmmoTotal;

    /// <summary>A share of 100.</summary>
    public static bool IsPercent(ScreenSource source) =>
        source is ScreenSource.Accuracy or ScreenSource.Health or ScreenSource.Infection;

    /// <summary>Has a maximum a bar can fill toward.</summary>
    public static bool Bounded(ScreenSource source) => IsAmmo(source) || IsPercent(source);
}

public enum ScreenStyle
{
    Digits,
    Bar,
}

/// <summary>How a charm's tether is drawn. The numbers are the rope's own style indices.</summary>
public enum CharmStyle
{
    Cord = 0,
    Chain = 1,
    Beads = 2,
}

public enum CodeEffectBlend
{
    Additive,

    /// <summary>Takes the tile away from what is under it.</summary>
    Erase,
}

/// <summary>What a player change of a code effect is to; lower-cased in its key.</summary>
public enum TweakKind
{
    Param,
    Color,
    Transform,
}

/// <summary>A look's change kind, one byte on the wire: only 0 to 3 exist.</summary>
public enum LookChange : byte
{
    PlayerColor = 0,
    Param = 1,
    EffectColor = 2,
    Transform = 3,
}

/// <summary>Whether a peer's look can be put on here.</summary>
public enum LookFit
{
    /// <summary>The skin is not installed.</summary>
    Missing,

    /// <summary>Installed, but another copy than hers.</summary>
    Mismatch,
    Fits,

    /// <summary>One of her changes names nothing the skin has.</summary>
    BadValue,
}

/// <summary>Whose character is shown for a peer.</summary>
public enum CharacterFrom
{
    Theirs,
    Local,
    Original,
}

/// <summary>What a spring chain is, which gives its stock numbers.</summary>
public enum SpringKind
{
    ShortHair,
    LongHair,
    Skirt,
    Tail,
}

/// <summary>A pack that breaks a rule of the format. <see cref="Code"/> names the rule.</summary>
public sealed class SkinFormatException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

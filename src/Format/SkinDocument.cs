using System.Text.Json.Serialization;

namespace ForgeSkin.Format;

/// <summary>A pack's manifest.json: what the skin is for and everything it changes. Materials,
/// attachments, parts and sounds are empty when left out; the other lists are null.</summary>
public sealed class SkinDocument
{
    /// <summary>The manifest's format; only 1 is read.</summary>
    public int Schema { get; set; }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public SkinTarget Target { get; set; } = new();

    /// <summary>Present exactly on a character skin.</summary>
    public CharacterSkin Character { get; set; }

    public List<MaterialOverride> Materials { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];
    public List<PartTransform> Parts { get; set; } = [];
    public List<SkinSound> Sounds { get; set; } = [];
    public List<CodeEffect> CodeEffects { get; set; }
    public SightBlock Sight { get; set; }

    /// <summary>The preview picture, PNG or JPEG.</summary>
    public string Picture { get; set; }

    public List<PlayerColor> PlayerColors { get; set; }
    public List<ColorScheme> ColorSchemes { get; set; }

    /// <summary>Colour motions of the skin's materials, attachments and player colours.</summary>
    public List<Motion> Motions { get; set; }

    public HandShapes Hands { get; set; }
}

/// <summary>What a skin dresses: the character, one gear by its gear id, or one item by its
/// block id. A skin naming no weapon is a skin for every gear, which is no longer worn.</summary>
public sealed class SkinTarget
{
    /// <summary>The weapon's name, or "character".</summary>
    public string Weapon { get; set; }

    public uint? GearId { get; set; }
    public uint? ItemId { get; set; }

    public static string GearKey(uint id) => "gear:" + id;
    public static string ItemKey(uint id) => "item:" + id;

    /// <summary>The slot key the skin is picked under: "character", "gear:N" or "item:N";
    /// null for a skin for every gear.</summary>
    public string Key() =>
        Weapon is null ? null
        : Weapon == CharacterSkin.Target ? CharacterSkin.Target
        : GearId is { } gear ? GearKey(gear)
        : ItemId is { } item ? ItemKey(item)
        : null;
}

/// <summary>The gun's sight: a lens in the look of a sight part, and/or that part's aim
/// zoom.</summary>
public sealed class SightBlock
{
    public SightLens Lens { get; set; }

    /// <summary>The sight part whose aim zoom the gun borrows.</summary>
    public uint? Zoom { get; set; }

    /// <summary>The sight part whose lens look is copied.</summary>
    public uint? Style { get; set; }
}

/// <summary>Where the lens goes: on an attachment's model, on a part's node, or as a pane of
/// a size under a part's node.</summary>
public sealed class SightLens
{
    public string Attachment { get; set; }
    public string Part { get; set; }
    public string Path { get; set; }
    public float[] Size { get; set; }
    public float[] Position { get; set; }
    public float[] Rotation { get; set; }
}

/// <summary>A gear part's node moved, hidden or given another model.</summary>
public sealed class PartTransform
{
    public string Part { get; set; } = "";

    /// <summary>The node under the part; the part itself when absent.</summary>
    public string Path { get; set; }

    public float[] Position { get; set; }
    public float[] Rotation { get; set; }
    public float[] Scale { get; set; }

    /// <summary>A .forgeskinmesh replacing the node's own model.</summary>
    public string Mesh { get; set; }

    /// <summary>Only an explicit false hides the node.</summary>
    public bool? Visible { get; set; }
}

/// <summary>A sound played on a trigger, one of a weighted group.</summary>
public sealed class SkinSound
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Ogg Vorbis.</summary>
    public string File { get; set; }

    public Trigger Trigger { get; set; }
    public float Volume { get; set; } = 1f;

    /// <summary>The chance against the other sounds of its trigger.</summary>
    public float Weight { get; set; } = 1f;

    public float LowAmmoFraction { get; set; } = 0.2f;

    /// <summary>On a kill only: the enemy it is played for.</summary>
    public uint? EnemyId { get; set; }
}

/// <summary>The hands on the gun: the game's hand shapes by name, and the fingers turned
/// (fingers.left and fingers.right, fifteen rows of three Euler angles each).</summary>
public sealed class HandShapes
{
    public string Left { get; set; }
    public string Right { get; set; }
    public HandFingers Fingers { get; set; }

    [JsonIgnore]
    public float[][] LeftFingers => Fingers?.Left;

    [JsonIgnore]
    public float[][] RightFingers => Fingers?.Right;
}

public sealed class HandFingers
{
    public float[][] Left { get; set; }
    public float[][] Right { get; set; }
}

/// <summary>A colour the player picks, driving one or more colours of the skin.</summary>
public sealed class PlayerColor
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The skin's own colour, red, green and blue.</summary>
    public float[] Default { get; set; } = [1f, 1f, 1f];

    public List<ColorSlot> Slots { get; set; } = [];

    /// <summary>Writes a picked colour into every slot of a copy of the skin. An alpha the
    /// slot already has is kept.</summary>
    public void Paint(SkinDocument copy, float[] rgb)
    {
        static float[] With(float[] old, float[] rgb, int length) =>
            length == 3 ? [rgb[0], rgb[1], rgb[2]] : [rgb[0], rgb[1], rgb[2], old is { Length: 4 } ? old[3] : 1f];
        foreach (var slot in Slots)
        {
            if (copy.Character is { } character)
            {
                // A character's colours are its materials' shader properties.
                if (character.Materials.Find(m => m.Name == slot.Target) is not { } surface) continue;
                var property = slot.Kind == ColorSlotKind.Tint ? "_Color" : "_EmissiveColor";
                surface.Params ??= [];
                surface.Params[property] = With(surface.Params.GetValueOrDefault(property), rgb,
                    slot.Kind == ColorSlotKind.Tint ? 4 : 3);
                continue;
            }
            var material = copy.Materials.Find(m => m.Material == slot.Target);
            var owner = copy.Attachments.Find(a => a.Id == slot.Target);
            var screen = owner?.Screen;
            switch (slot.Kind)
            {
                case ColorSlotKind.Tint when material is not null:
                    material.Params.Tint = With(material.Params.Tint, rgb, 4);
                    break;
                case ColorSlotKind.Emissive when material is not null:
                    material.Params.EmissiveColor = With(null, rgb, 3);
                    break;
                case ColorSlotKind.AttachmentColor when owner is not null:
                    owner.Material ??= new();
                    owner.Material.Color = With(owner.Material.Color, rgb, 4);
                    break;
                case ColorSlotKind.ScreenText when screen is not null:
                    screen.TextColor = With(screen.TextColor, rgb, 4);
                    break;
                case ColorSlotKind.ScreenPanel when screen is not null:
                    screen.PanelColor = With(screen.PanelColor, rgb, 4);
                    break;
                case ColorSlotKind.ScreenBorder when screen is not null:
                    screen.BorderColor = With(screen.BorderColor, rgb, 4);
                    break;
                case ColorSlotKind.ScreenLowAmmo when screen is not null:
                    screen.LowAmmoColor = With(screen.LowAmmoColor, rgb, 4);
                    break;
                case ColorSlotKind.EffectColor when owner is not null && slot.Effect >= 0 && slot.Effect < owner.Effects.Count:
                    owner.Effects[slot.Effect].Color = With(null, rgb, 3);
                    break;
            }
        }
    }
}

/// <summary>One colour a player colour drives: what kind, on which material or attachment,
/// and for an effect colour which of the attachment's effects.</summary>
public sealed class ColorSlot
{
    public ColorSlotKind Kind { get; set; }
    public string Target { get; set; } = "";
    public int Effect { get; set; }
}

/// <summary>A named set of player colours the skin ships.</summary>
public sealed class ColorScheme
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>By player colour id, red, green and blue.</summary>
    public Dictionary<string, float[]> Colors { get; set; } = [];
}

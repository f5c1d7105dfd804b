// Stand-in for the framework mod's ForgeUI.GearIcons and ItemModelIcons: the kit draws a gear's
// icon from its spawned parts (the game's icon rig) and keeps it by the gear's checksum, and makes
// an item's icon from its model. The framework cannot be had here; nothing is drawn: an icon is a
// sprite named after the gear, and the kit writes down what the icon showed (each drawn
// renderer with its materials) for the host to print. The host spawns the gear between
// GameHost.KitHost.BeginIcon and FinishIcon, as the kit's icon rig would.
using Gear;
using GameData;
using UnityEngine;

namespace ForgeUI;

public static class GearIcons
{
    private const int Width = 512, Height = 256;

    private static readonly Dictionary<uint, Sprite> Drawn = new();
    internal static readonly Dictionary<uint, string> Shown = new();
    /// <summary>Gear whose icon was asked to be drawn again, oldest first.</summary>
    internal static readonly List<GearIDRange> Queue = new();
    private static readonly List<GameObject> Left = new();
    private static GearIDRange _building;
    private static uint _buildingChecksum;

    public static bool TryGetDrawn(uint checksum, out Sprite icon) =>
        Drawn.TryGetValue(checksum, out icon) && icon != null;

    /// <summary>Asks for the gear's icon to be drawn again; false when there is no gear.</summary>
    public static bool Redraw(GearIDRange range)
    {
        if (range == null) return false;
        var checksum = range.GetChecksum();
        if (!Queue.Exists(r => r.GetChecksum() == checksum)) Queue.Add(range);
        return true;
    }

    /// <summary>True for the parts the icon rig is building now.</summary>
    public static bool IsBuilding(GearPartHolder holder) =>
        _building != null && holder != null && holder.GearIDRange != null
        && holder.GearIDRange.GetChecksum() == _buildingChecksum;

    /// <summary>Keeps an object out of the icon's framing (the rig fits the camera to the rest).</summary>
    public static void Unframed(GameObject go)
    {
        if (go != null) Left.Add(go);
    }

    internal static void Begin(GearIDRange range)
    {
        _building = range;
        _buildingChecksum = range.GetChecksum();
        Left.Clear();
        Queue.RemoveAll(r => r.GetChecksum() == _buildingChecksum);
    }

    /// <summary>Draws the icon from the holder's parts and keeps it; what it shows, as text.</summary>
    internal static string Finish(GearPartHolder holder)
    {
        var range = _building ?? throw new InvalidOperationException("no gear icon is being built");
        _building = null;
        var framed = new List<string>();
        var left = new List<string>();
        if (holder != null)
            foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                var materials = new List<string>();
                foreach (var m in r.sharedMaterials)
                    materials.Add(m == null ? "none" : $"{m.name}" +
                        (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") is { } t && t != null ? $" ({t.name})" : ""));
                var line = $"{r.name}: {string.Join(", ", materials)}";
                (Left.Exists(o => o != null && r.transform.IsChildOf(o.transform)) ? left : framed).Add(line);
            }
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "gear icon " + range.PublicGearName };
        var sprite = Sprite.Create(texture, new Rect(0, 0, Width, Height), new Vector2(0.5f, 0.5f));
        sprite.name = texture.name;
        Drawn[_buildingChecksum] = sprite;
        Left.Clear();
        return Shown[_buildingChecksum] = $"{texture.name}: {string.Join("; ", framed)}" +
            (left.Count > 0 ? $" | out of frame: {string.Join("; ", left)}" : "");
    }
}

public static class ItemModelIcons
{
    private const int Side = 256;

    private static readonly Dictionary<uint, Sprite> Made = new();

    /// <summary>The icon of an item, made from its model on first use; null without an item.</summary>
    public static Sprite Of(ItemDataBlock item)
    {
        if (item == null) return null;
        if (Made.TryGetValue(item.persistentID, out var kept) && kept != null) return kept;
        var texture = new Texture2D(Side, Side, TextureFormat.RGBA32, false) { name = "item icon " + item.publicName };
        var sprite = Sprite.Create(texture, new Rect(0, 0, Side, Side), new Vector2(0.5f, 0.5f));
        sprite.name = texture.name;
        return Made[item.persistentID] = sprite;
    }
}

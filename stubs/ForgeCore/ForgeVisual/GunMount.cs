// Stand-in for the framework mod's ForgeVisual.GunMount, HeldSettings and SightLenses: guns whose
// model another package mounts (with the event raised before it does), the hand shapes a gun is
// held with, settings a held item wears while wielded (aim zoom), and the lens materials of the
// game's sight parts. The framework cannot be had here. A mount is made only by the host
// (GameHost.VisualHost.Mount), as another package would; a sight part's lens loads over one frame
// from the game's data, on the game's lens shader.
using Gear;
using GameData;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A gun whose model another package mounted.</summary>
public sealed class MountedGun
{
    internal MountedGun(GearPartHolder holder, ItemEquippable item) => (Holder, Item) = (holder, item);

    public GearPartHolder Holder { get; }
    public ItemEquippable Item { get; }
}

public static class GunMount
{
    private static readonly Dictionary<nint, MountedGun> Mounts = new();

    /// <summary>Raised before a package mounts a model on a gun.</summary>
    public static event Action<GearPartHolder> Mounting;

    /// <summary>The mount on a gun, or null while nothing mounts its model.</summary>
    public static MountedGun Of(GearPartHolder holder)
    {
        if (holder == null) return null;
        if (Mounts.TryGetValue(holder.Pointer, out var mount) && mount.Holder != null) return mount;
        Mounts.Remove(holder.Pointer);
        return null;
    }

    /// <summary>The item of a mounted gun in hand, or null.</summary>
    public static ItemEquippable HeldItem =>
        Mounts.Values.LastOrDefault(m => m.Holder != null && m.Item != null && m.Item.gameObject.activeInHierarchy)?.Item;

    /// <summary>The animation hand shapes the gun is held with; a null or empty one keeps the
    /// gun's own.</summary>
    public static void SetHandShapes(GearPartHolder holder, string left, string right)
    {
        if (!string.IsNullOrEmpty(left)) holder.m_animLeftHand = left;
        if (!string.IsNullOrEmpty(right)) holder.m_animRightHand = right;
    }

    internal static void Mount(GearPartHolder holder, ItemEquippable item)
    {
        Mounting?.Invoke(holder);
        Mounts[holder.Pointer] = new MountedGun(holder, item);
    }
}

/// <summary>Settings an item wears while it is held, put back by Restore.</summary>
public static class HeldSettings
{
    public sealed record Worn(string Key, Transform Sight, int ItemZoom, int WorldZoom);

    internal static readonly Dictionary<nint, Worn> ByItem = new();

    /// <summary>Wears an aim zoom on an item (0 keeps the item's own), under a key; a null sight
    /// keeps the item's own sight line.</summary>
    public static void Wear(ItemEquippable item, string key, Transform sight, int itemZoom, int worldZoom) =>
        ByItem[item.Pointer] = new Worn(key, sight, itemZoom, worldZoom);

    public static void Restore(ItemEquippable item) => ByItem.Remove(item.Pointer);

    /// <summary>What an item wears now, or null.</summary>
    public static Worn Of(ItemEquippable item) => item != null ? ByItem.GetValueOrDefault(item.Pointer) : null;
}

public enum SightLensState { Loading, Ready, Failed }

/// <summary>The lens of one sight part.</summary>
public sealed class SightLensSet
{
    internal SightLensSet(uint style, int asked) => (Style, Asked) = (style, asked);

    public uint Style { get; }
    public SightLensState State { get; internal set; }
    public string Failure { get; internal set; }
    /// <summary>The part's lens material once Ready.</summary>
    public Material Lens { get; internal set; }
    internal int Asked { get; }
}

public static class SightLenses
{
    /// <summary>The game's lens shader, with its three reticle layers.</summary>
    public const string LensShader = "Game/Sight Lens";

    private static readonly Dictionary<uint, SightLensSet> Sets = new();

    /// <summary>The lens of a sight part: Loading on the frame it is first asked for, then Ready
    /// or Failed.</summary>
    public static SightLensSet Of(uint style)
    {
        if (!Sets.TryGetValue(style, out var set))
        {
            Sets[style] = set = new SightLensSet(style, Time.frameCount);
            if (GameDataBlockBase<GearSightPartDataBlock>.GetBlock(style) == null)
                (set.State, set.Failure) = (SightLensState.Failed, $"sight part {style} is not in the game's data");
            return set;
        }
        if (set.State == SightLensState.Loading && Time.frameCount > set.Asked)
        {
            var shader = Shader.Find(LensShader);
            if (shader == null)
                (set.State, set.Failure) = (SightLensState.Failed, $"the lens shader {LensShader} is not loaded");
            else
            {
                set.Lens = new Material(shader) { name = $"sight part {style} lens", hideFlags = HideFlags.DontUnloadUnusedAsset };
                set.State = SightLensState.Ready;
            }
        }
        return set;
    }

    /// <summary>A copy of a ready lens under a new name.</summary>
    public static Material Copy(SightLensSet lenses, string name)
    {
        if (lenses.State != SightLensState.Ready) throw new InvalidOperationException($"sight part {lenses.Style}'s lens is {lenses.State}");
        return new Material(lenses.Lens) { name = name };
    }

    /// <summary>A flat pane of the size (metres) under a node, facing its -z, showing the lens.</summary>
    public static Renderer Pane(Transform parent, Vector3 position, Quaternion rotation, Vector2 size, Material look, string name)
    {
        var go = new GameObject(name);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.transform.localRotation = rotation;
        float x = size.x / 2, y = size.y / 2;
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-x, -y, 0), new Vector3(x, -y, 0), new Vector3(-x, y, 0), new Vector3(x, y, 0) };
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = look;
        return renderer;
    }
}

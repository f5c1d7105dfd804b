// Stand-in for the game's own gear and item data, as its data blocks and gear ranges would hold it: a few gears
// (guns, a melee weapon, tools) with their parts, each part's renderers and named materials, and the items that lie
// in the level as pickups. Host-only (namespace GameHost): the plug-in never reaches it.
using GameData;
using Gear;
using Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameHost;

public static class GameTable
{
    /// <summary>A part: where it sits on the gear (its slot), its model and the materials of its renderer.</summary>
    public sealed record Part(eGearComponent Slot, uint Comp, string Model, string[] Materials, Vector3 At);

    /// <summary>A gear: its id, name, item, how it is used, its clip and casing, and its parts.</summary>
    public sealed record GearSpec(uint Id, string Name, uint Item, string Kind, InventorySlot Slot, int Clip,
        ShellTypes Shell, Part[] Parts);

    /// <summary>An item with no gear parts (a pickup's world model).</summary>
    public sealed record ItemSpec(uint Id, string Name, InventorySlot Slot, int Clip, string Model, string[] Materials);

    public const string GearShader = "Gear/Standard";
    public const string LensShader = "Gear/SightLens";
    public const string HologramShader = "Cell/Player/Display_Hologram";

    public static readonly GearSpec[] Gears =
    [
        new(101, "Carbine C-9", 11, "auto", InventorySlot.GearStandard, 30, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Receiver, 1001, "receiver_c9", ["gun_body", "gun_grip"], new(0, 0, 0)),
            new(eGearComponent.Front, 1002, "barrel_long", ["gun_metal"], new(0, 0.02f, 0.3f)),
            new(eGearComponent.Stock, 1003, "stock_fixed", ["gun_body"], new(0, -0.02f, -0.25f)),
            new(eGearComponent.Sight, 1004, "sight_holo", ["sight_frame", "sight_lens"], new(0, 0.08f, 0.05f)),
            new(eGearComponent.Mag, 1005, "mag_box30", ["gun_mag"], new(0, -0.1f, 0.08f)),
            new(eGearComponent.Flashlight, 1006, "light_small", ["gun_metal"], new(0.03f, 0, 0.25f)),
        ]),
        new(102, "Pistol P-45", 12, "semi", InventorySlot.GearStandard, 12, ShellTypes.Shell_45_ACP,
        [
            new(eGearComponent.Receiver, 1011, "receiver_p45", ["pistol_body"], new(0, 0, 0)),
            new(eGearComponent.Sight, 1012, "sight_iron", ["pistol_body"], new(0, 0.05f, 0)),
            new(eGearComponent.Mag, 1013, "mag_pistol", ["gun_mag"], new(0, -0.08f, -0.02f)),
        ]),
        new(103, "Shotgun S-12", 13, "shotgun", InventorySlot.GearSpecial, 6, ShellTypes.Shell_12_Gauge,
        [
            new(eGearComponent.Receiver, 1021, "receiver_s12", ["shotgun_body"], new(0, 0, 0)),
            new(eGearComponent.Front, 1022, "barrel_pump", ["gun_metal", "shotgun_wood"], new(0, 0.02f, 0.35f)),
            new(eGearComponent.Stock, 1023, "stock_wood", ["shotgun_wood"], new(0, -0.03f, -0.3f)),
            new(eGearComponent.Mag, 1024, "mag_tube", ["gun_metal"], new(0, -0.02f, 0.3f)),
        ]),
        new(104, "Rifle R-338", 14, "burst", InventorySlot.GearSpecial, 10, ShellTypes.Shell_338,
        [
            new(eGearComponent.Receiver, 1031, "receiver_r338", ["rifle_body", "gun_metal"], new(0, 0, 0)),
            new(eGearComponent.Sight, 1032, "sight_scope", ["sight_frame", "scope_lens"], new(0, 0.09f, 0)),
            new(eGearComponent.Mag, 1033, "mag_box10", ["gun_mag"], new(0, -0.09f, 0.05f)),
        ]),
        new(201, "Sledgehammer", 21, "melee", InventorySlot.GearMelee, 0, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Head, 2001, "head_sledge", ["melee_head"], new(0, 0.6f, 0)),
            new(eGearComponent.Neck, 2002, "neck_long", ["melee_handle"], new(0, 0.3f, 0)),
            new(eGearComponent.Pommel, 2003, "pommel_round", ["melee_handle"], new(0, 0, 0)),
        ]),
        new(301, "Bio Scanner", 31, "scanner", InventorySlot.GearClass, 0, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Delivery, 3001, "scanner_body", ["tool_body"], new(0, 0, 0)),
            new(eGearComponent.Screen, 3002, "scanner_screen", ["screen_holo"], new(0, 0.05f, 0.05f)),
            new(eGearComponent.Handle, 3003, "scanner_grip", ["tool_grip"], new(0, -0.08f, 0)),
        ]),
        new(302, "Foam Launcher", 32, "glue", InventorySlot.GearClass, 20, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Delivery, 3011, "foam_nozzle", ["tool_body"], new(0, 0, 0.2f)),
            new(eGearComponent.Payload, 3012, "foam_tank", ["tool_tank"], new(0, -0.05f, 0)),
        ]),
        new(303, "Mine Deployer", 33, "mine", InventorySlot.GearClass, 3, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Delivery, 3021, "mine_launcher", ["tool_body"], new(0, 0, 0)),
            new(eGearComponent.Payload, 3022, "mine_charge", ["tool_tank"], new(0, 0.04f, 0.1f)),
        ]),
        new(304, "Sentry Gun", 34, "sentry", InventorySlot.GearClass, 200, ShellTypes.Shell_9mm,
        [
            new(eGearComponent.Delivery, 3031, "sentry_turret", ["tool_body"], new(0, 0.3f, 0)),
            new(eGearComponent.Payload, 3032, "sentry_legs", ["tool_grip"], new(0, 0, 0)),
        ]),
    ];

    public static readonly ItemSpec[] Items =
    [
        new(140, "Ammo Pack", InventorySlot.ResourcePack, 4, "ammo_box", ["pack_ammo"]),
        new(141, "Medi Pack", InventorySlot.ResourcePack, 4, "medi_box", ["pack_medi"]),
        new(150, "Glow Stick", InventorySlot.Consumable, 5, "glowstick", ["glow"]),
        new(151, "Grenade", InventorySlot.Consumable, 3, "grenade", ["grenade_body"]),
        new(160, "Tripmine", InventorySlot.Consumable, 1, "tripmine", ["tool_body"]),
    ];

    public static GearSpec Gear(uint id) => Gears.FirstOrDefault(g => g.Id == id);

    public static ItemSpec Item(uint id) => Items.FirstOrDefault(i => i.Id == id);

    public static string OfflineId(uint gearId) => "OfflineGear_ID_" + gearId;

    /// <summary>The game's data loaded: data blocks, the sight parts' zoom, and the gear ranges per slot.</summary>
    internal static void Load()
    {
        foreach (var g in Gears)
        {
            GameDataBlockBase<ItemDataBlock>.AddBlock(new ItemDataBlock
                { persistentID = g.Item, publicName = g.Name, inventorySlot = g.Slot, ClipSize = g.Clip });
            foreach (var p in g.Parts.Where(p => p.Slot == eGearComponent.Sight))
                GameDataBlockBase<GearSightPartDataBlock>.AddBlock(new GearSightPartDataBlock
                {
                    persistentID = p.Comp,
                    SightProperties = new SightProperties { GearFovZoom = p.Model == "sight_scope" ? 30 : 0, WorldFovZoom = p.Model == "sight_scope" ? 45 : 0 },
                });
            if (!GearManager.GearBySlot.TryGetValue(g.Slot, out var list)) GearManager.GearBySlot[g.Slot] = list = new();
            list.Add(Range(g));
        }
        foreach (var i in Items)
            GameDataBlockBase<ItemDataBlock>.AddBlock(new ItemDataBlock
                { persistentID = i.Id, publicName = i.Name, inventorySlot = i.Slot, ClipSize = i.Clip });
    }

    /// <summary>A gear's range as the game builds it from its data: name, offline instance id, component ids.</summary>
    public static GearIDRange Range(GearSpec g)
    {
        var range = new GearIDRange { PublicGearName = g.Name, PlayfabItemInstanceId = OfflineId(g.Id) };
        range.SetCompID(eGearComponent.BaseItem, g.Item);
        foreach (var p in g.Parts) range.SetCompID(p.Slot, p.Comp);
        return range;
    }

    private static readonly Dictionary<string, Material> Materials = new();
    private static readonly Dictionary<string, Mesh> Meshes = new();

    /// <summary>The game's shared material of that name (its shader by the name: lens, blend or the gear shader).</summary>
    public static Material Material(string name)
    {
        if (Materials.TryGetValue(name, out var m) && m) return m;
        string shader = name.Contains("lens") ? LensShader : name.Contains("holo") ? HologramShader : GearShader;
        m = new Material(Shader.Find(shader) ?? LoadShader(shader)) { name = name };
        if (shader == GearShader)
        {
            m.SetTexture("_MainTex", Texture(name + "_albedo", 512));
            m.SetTexture("_BumpMap", Texture(name + "_normal", 512));
            m.SetTexture("_MetallicGlossMap", Texture(name + "_metal", 256));
            m.SetColor("_Color", Color.white);
            m.SetFloat("_Metallic", 0.5f);
            m.SetFloat("_Glossiness", 0.4f);
        }
        else if (shader == LensShader) m.SetTexture("_ReticuleA", Texture(name + "_reticle", 128));
        else m.SetColor("_HoloColor", new Color(0.3f, 0.8f, 1f, 1f));
        return Materials[name] = m;
    }

    /// <summary>A small box standing for a part's model.</summary>
    public static Mesh Mesh(string name)
    {
        if (Meshes.TryGetValue(name, out var mesh) && mesh) return mesh;
        mesh = new Mesh { name = name };
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.05f : 0.05f, (i & 2) == 0 ? -0.05f : 0.05f, (i & 4) == 0 ? -0.1f : 0.1f);
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return Meshes[name] = mesh;
    }

    /// <summary>A GameObject with a model and its materials under a parent.</summary>
    public static GameObject Model(string name, string[] materials, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = Mesh(name);
        go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(Material).ToArray();
        return go;
    }

    private static Texture2D Texture(string name, int size) => new(size, size) { name = name };

    private static Shader LoadShader(string name) => name switch
    {
        LensShader => Engine.LoadShader(name, ("_ReticuleA", ShaderPropertyType.Texture), ("_ReticuleColorA", ShaderPropertyType.Color)),
        HologramShader => Engine.LoadShader(name, ("_MainTex", ShaderPropertyType.Texture), ("_HoloColor", ShaderPropertyType.Color)),
        _ => Engine.LoadShader(name,
            ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_EmissiveMap", ShaderPropertyType.Texture),
            ("_Color", ShaderPropertyType.Color), ("_EmissiveColor", ShaderPropertyType.Color),
            ("_Metallic", ShaderPropertyType.Float), ("_Glossiness", ShaderPropertyType.Float)),
    };
}

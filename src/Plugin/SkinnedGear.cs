/*
 * Puts installed skins on the game's gear and takes them off again, per gear part holder, item,
 * pickup or placed item. Spawn hooks feed Consider, which queues a holder with its item in
 * Pending; ResolvePending waits until a third person item has an owner, then wraps the pair in a
 * SkinnedGear, tracks it in Live and calls Refresh. Refresh always calls Revert before Apply, so
 * each gear holds only what its latest application made: swapped materials, attachments, sounds,
 * layers, code effects, motions, part poses, sight lens and zoom. The static Tick drives
 * everything each frame, and game events (Event, HitSent, Settled, RemoteFire) reach live gear by
 * matching item pointers. FpsRenderingBefore and FpsRenderingSet bracket the game's first person
 * rendering switch, so the gear's own materials stay on the renderers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ForgeSkin.Plugin;

using static ForgeSkinPlugin;

internal sealed partial class SkinnedGear
{
    /// <summary>
    /// Run totals, set to zero when a level starts generating; DamageTaken grows in PollPlayer by
    /// each drop in the local player's health.
    /// </summary>
    public static float DamageAll, DamageTaken;
    /// <summary>The local player's health, 0 to 100.</summary>
    public static float Health;
    /// <summary>The local player's infection, 0 to 100.</summary>
    public static float Infection;
    /// <summary>
    /// Read by PollPlayer each tick; while null nothing is polled, and it is cleared when a level
    /// starts generating.
    /// </summary>
    private static Dam_PlayerDamageBase _playerDamage;
    /// <summary>
    /// -1 means no reading yet, so the first poll after a reset records a health value but counts
    /// no damage.
    /// </summary>
    private static float _lastHealth = -1;

    /// <summary>
    /// Pointers of the local player's wielded item; gear compares _wielded with its own
    /// _itemPointer to know whether it is in hand, and both are zeroed on level generation.
    /// </summary>
    private static nint _wielded, _lastWielded;

    // The local player's inventory, looked up once.
    private static PlayerInventoryBase _inventory;
    /// <summary>
    /// Cleared to zero when a level starts generating, together with the inventory.
    /// </summary>
    private static nint _local;

    /// <summary>
    /// Native method pointer that Wielded calls on _inventory to get the wielded item's pointer.
    /// </summary>
    private static nint _wieldedOverride;
    private static string _wieldedKey;

    /// <summary>
    /// An instance id made of this prefix followed by digits carries the numeric off-line gear id
    /// that Offline parses.
    /// </summary>
    private const string OfflinePrefix = "OfflineGear_ID_";

    /// <summary>
    /// Every gear that currently has a skin or waits for one; Tick walks it backward, so entries
    /// can be removed during the walk.
    /// </summary>
    private static readonly List<SkinnedGear> Live = [];
    /// <summary>
    /// Holder and item pairs queued by Consider, turned into gear by ResolvePending once the item's
    /// owner is known.
    /// </summary>
    private static readonly List<(Gear.GearPartHolder Holder, ItemEquippable Item)> Pending = [];

    // Holders already logged once.
    private static readonly HashSet<nint> Reported = [];
    /// <summary>
    /// Rebuilt once a second from every live gear's shown and wanted skins; it is handed to
    /// Characters.InUse and Skins.Release as the set of skins still in use.
    /// </summary>
    private static readonly HashSet<Skin> InUse = [];
    /// <summary>
    /// Count of gears holding each game material through Hold, by pointer; the unload protection
    /// flag is cleared only when the count for a pointer leaves the table.
    /// </summary>
    private static readonly Dictionary<nint, int> HeldBy = new();
    /// <summary>
    /// Field read from the first person hands in Update and compared with _itemPointer to tell
    /// whether this item is the one held.
    /// </summary>
    private static readonly int HandsWielded;
    /// <summary>
    /// The only triggers heard, and the only triggers sounds and motions are built for, on a
    /// teammate's or bot's gear.
    /// </summary>
    private static readonly HashSet<Format.Trigger> RemoteTriggers;
    /// <summary>
    /// Owner agent pointer to the pointer of the item that owner last equipped, written by a remote
    /// Equip and cleared on level generation.
    /// </summary>
    private static readonly Dictionary<nint, nint> LastHeld = new();
    /// <summary>
    /// Field read as a float from the damage object by PollPlayer, together with HealthMaxField.
    /// </summary>
    private static readonly int HealthField;
    private static readonly int HealthMaxField;
    private static readonly Player.InventorySlot[] ItemSlots;
    /// <summary>
    /// Virtual method resolved once per owner inventory by OwnerWielded into that gear's
    /// _ownerWielded.
    /// </summary>
    private static readonly nint WieldedGetter;
    /// <summary>
    /// The slots RangeOf and GearIdOf search through GearManager.
    /// </summary>
    internal static readonly Player.InventorySlot[] GearSlots;
    /// <summary>
    /// Every pickup spawned in the level with its item id, kept so PickupsChanged can skin a pickup
    /// whose target is installed later.
    /// </summary>
    private static readonly List<(Item Item, uint Id)> Pickups = [];
    /// <summary>
    /// Matched repeatedly by BaseName; each match and everything after it is cut off the name.
    /// </summary>
    private static readonly Regex CopySuffix;
    /// <summary>
    /// Message keys already logged, so a material's missing-property or display note is written
    /// once per skin and material.
    /// </summary>
    private static readonly HashSet<string> Unset = [];
    /// <summary>
    /// Part name in the skin format with the getter returning that part's object; PartObject looks
    /// names up here and Apply collects every part's transform into hideParts.
    /// </summary>
    public static readonly (string Name, Func<Gear.GearPartHolder, GameObject> Get)[] Parts;

    /// <summary>
    /// Unscaled time before which ResolvePending does not run again; it is set 0.25 seconds ahead
    /// on each run.
    /// </summary>
    private static float _nextPending;
    /// <summary>
    /// Unscaled time of the next in-use rebuild and skin release, moved one second ahead each time.
    /// </summary>
    private static float _nextRelease;
    /// <summary>
    /// Makes the stale-entry note in Hold appear once for all gear.
    /// </summary>
    private static bool _staleSaid;

    /// <summary>
    /// Id of the skin AuditLooks last audited on this gear, so a reapplied skin is not audited
    /// twice.
    /// </summary>
    private string _audited;
    /// <summary>
    /// Materials with this shader name that get an albedo picture are rebuilt from a textured
    /// material of the same gear in Look.
    /// </summary>
    private const string BlendHS = "GTFO/BlendHS";

    /// <summary>
    /// Shader property ids resolved once and shared by every gear, by the audit table and by the
    /// layer and glow code.
    /// </summary>
    public static readonly int MainTex = Shader.PropertyToID("_MainTex");
    public static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    public static readonly int MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
    public static readonly int EmissiveMap = Shader.PropertyToID("_EmissiveMap");
    public static readonly int EnableEmissive = Shader.PropertyToID("ENABLE_EMISSIVE");
    public static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
    public static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    public static readonly int Color = Shader.PropertyToID("_Color");
    public static readonly int Metallic = Shader.PropertyToID("_Metallic");
    public static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
    public static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
    public static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
    public const string EmissiveKeyword = "ENABLE_EMISSIVE";
    private static nint _keyOfPointer;

    /// <summary>
    /// True while FpsRenderingSet runs; both first person hooks return at once while it is set, so
    /// any re-entry during the switch is ignored.
    /// </summary>
    private static bool _syncing;

    // The first person rendering the game last asked for; null until it asks once.
    private bool? _fps;

    /// <summary>
    /// The wielded item at the last HitSent, cleared on level generation.
    /// </summary>
    private static nint _hitBy;

    /// <summary>
    /// Pre-cull registration that steps moving charms, made when the first moving charm is built
    /// and shared by every gear.
    /// </summary>
    private static System.IDisposable _charmPass;
    private static int _charmFrame;

    /// <summary>
    /// True while the skins this gear needs are still loading; Tick refreshes waiting gear when
    /// skins arrive or change.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Gear built for an icon render: it gets no code effects, motions or colour motions, and tells
    /// Icons whether it was drawn.
    /// </summary>
    private readonly bool _icon;
    private bool _iconNoted;
    /// <summary>
    /// Null for an item without gear parts and for a pickup or placed item.
    /// </summary>
    private readonly Gear.GearPartHolder _holder;
    /// <summary>
    /// The holder, else the item, else the world item; once the game destroys it, Tick reverts the
    /// gear and drops it from Live.
    /// </summary>
    private readonly Component _root;
    private readonly uint _itemId;
    private readonly bool _world;
    private readonly bool _pickup;
    /// <summary>
    /// The key a pickup or placed item was created with; Refresh uses it in place of a key from the
    /// gear id.
    /// </summary>
    private readonly string _fixedKey;
    private readonly ItemEquippable _item;
    private readonly Gear.EnemyScanner _scanner;
    private readonly bool _firstPerson;
    /// <summary>
    /// Identity used by every lookup by holder, taken when the gear is built so it still matches
    /// while the object goes away.
    /// </summary>
    private readonly nint _holderPointer;
    private readonly string _label;
    /// <summary>
    /// Body boxes for charm collision, built on the first colliding charm and cleared by Revert.
    /// </summary>
    private List<(double[], double[])> _body;
    private readonly nint _itemPointer;
    private int _layerCount;
    /// <summary>
    /// Run counters for this gear, set to zero when a level starts generating.
    /// </summary>
    public int Kills;
    public int Shots;
    public int ShotHits;
    public float Damage;
    /// <summary>
    /// Only a bullet weapon's local Fire events are counted as shots and resolved to hits or
    /// misses.
    /// </summary>
    private readonly bool _gun;
    /// <summary>
    /// The hand shapes the gun had before the skin set its own, restored by Revert while the holder
    /// still exists.
    /// </summary>
    private (string Left, string Right)? _ownHands;
    private bool _flashlight;
    private bool _aiming;
    private Transform _camera;
    private FirstPersonItemHolder _hands;
    private Player.PlayerAmmoStorage _storage;
    private Player.AmmoType _ammoType;
    /// <summary>
    /// Low ammo thresholds are fractions of this clip size; at 0 no clip reading ever counts as
    /// low.
    /// </summary>
    private int _clipSize;
    /// <summary>
    /// Non-zero for a teammate's or bot's gear, which then wears that player's pick.
    /// </summary>
    private readonly ulong _owner;
    private readonly Looks.Worn _dressed;
    /// <summary>
    /// The crew member's worn pick, set in Apply; its picks colour the code effects and its wear
    /// stage picks textures in Look.
    /// </summary>
    private Looks.Worn _mate;
    private readonly Player.PlayerAgent _ownerAgent;
    /// <summary>
    /// Key of LastHeld for this owner, zero when there is no owner agent.
    /// </summary>
    private readonly nint _ownerAgentPointer;
    private bool _sprinting;

    /// <summary>
    /// Builds one CodeFx per visible code effect whose attachment is shown, and returns how many
    /// effects this gear has in total, 0 for icons or a document without effects. An effect naming
    /// a material paints over that material's texture through a canvas; any other effect draws on a
    /// shell over its attachment's mesh. Each built effect is kept for per-frame update and
    /// registered under its trigger. A failing effect is logged and skipped, and the loop goes on
    /// with the next one.
    /// </summary>
    private int AddCodeEffects(Skin skin, ForgeSkin.Format.SkinDocument doc)
    {
        var effects = doc.CodeEffects;
        if (effects == null || effects.Count <= 0 || _icon) return 0;
        foreach (var fx in effects)
        {
            if (!fx.Visible) continue;
            if (fx.Attachment != null)
            {
                var owner = doc.Attachments.Find(a => a.Id == fx.Attachment);
                if (owner != null && !owner.Visible)
                {
                    Info($"{_label}: code effect {fx.Id} ({fx.Name}): " +
                         $"skipped, its attachment {fx.Attachment} is hidden");
                    continue;
                }
            }
            // Apply fills _hiddenBySetting in its attachment loop before it calls this, so effects
            // on attachments turned off in settings are skipped here.
            if (fx.Attachment != null && _hiddenBySetting.Contains(fx.Attachment))
            {
                Info($"{_label}: code effect {fx.Id} ({fx.Name}): " +
                     $"skipped, its attachment {fx.Attachment} is hidden by the player's settings");
                continue;
            }
            try
            {
                // The player's colours travel on the instance.
                var instance = new CodeFx(skin.Doc.Id, fx, _mate?.Picks);
                if (fx.Material != null) PaintOver(skin, instance, fx);
                else DrawOn(instance, fx);
                // Kept in _fx for the held checks and release, and in _animated so the per-frame
                // update drives it.
                _fx.Add(instance);
                _animated.Add(instance);
                On(fx.Trigger, instance, fx.LowAmmoFraction);
                Info($"{_label}: code effect {fx.Id} ({fx.Name}) {fx.Program} on " +
                     $"{fx.Material ?? fx.Attachment}{(fx.Material == null ? "" : " " + fx.Channel)}, " +
                     $"{fx.Blend}, {fx.Trigger}");
            }
            catch (Exception ex) when (ex is InvalidOperationException or Format.SkinFormatException)
            {
                Fail("skin-fx-skipped", $"{_label}: code effect {fx.Id} ({fx.Name}): skipped, {ex.Message}", ex);
            }
        }
        // Counts every effect added so far, not only those from this call.
        return _fx.Count;
    }

    private readonly List<CodeFx> _fx = [];
    private readonly List<FxCanvas> _canvases = [];

    private readonly List<FxShell> _shells = [];

    private void PaintOver(Skin skin, CodeFx fx, Format.CodeEffect e)
    {
        // The look this gear built for the effect's material; without one the effect cannot be
        // painted and the caller logs it as skipped.
        var target = _looks.FirstOrDefault(l => l.Key.Material == e.Material).Value
                     ?? throw new InvalidOperationException($"material {e.Material} is on no renderer of this gear");
        var property = Property(e.Channel);
        // One surface per material and channel, so two effects stack on one render
        // texture.
        var canvas = _canvases.Find(c => c.Material == target && c.Property == property);
        // The first effect on a material and channel builds the canvas; later ones on the same
        // pair are added to it.
        if (canvas == null)
        {
            // Every mesh slot the gear's renderers show the material in, and those renderers.
            var slots = new List<(Mesh Mesh, int Slot)>();
            var renderers = new List<Renderer>();
            var seen = new HashSet<(nint Mesh, int Slot)>();
            // A material index on a renderer is the submesh slot it draws; a slot past the mesh's
            // submesh count draws nothing and is left out, and seen keeps a mesh shared by two
            // renderers from listing the same slot twice.
            foreach (var (renderer, _, current) in _swaps)
            for (var i = 0; i < current.Length; i++)
                if (current[i] == target)
                {
                    var mesh = MeshOf(renderer);
                    if (mesh == null || i >= mesh.subMeshCount) continue;
                    if (seen.Add((mesh.Pointer, i))) slots.Add((mesh, i));
                    if (!renderers.Contains(renderer)) renderers.Add(renderer);
                }
            if (slots.Count == 0)
                throw new InvalidOperationException($"material {e.Material} is on no mesh of this gear");
            // An emissive draw writes the glow, so the glow must be on first.
            if (e.Channel == Format.TextureChannel.Emissive) SetEmissive(target, true);
            // The layer target of the same material and property, if layers already draw there, is
            // passed so effects and layers work on one texture.
            canvas = new FxCanvas(skin, target, e.Channel,
                _targets.Find(t => t.Material == target && t.Property == property), slots, [.. renderers]);
            _canvases.Add(canvas);
        }
        // Additive effects add to the canvas; every other blend value is mapped to erase.
        canvas.Add(fx, e.Blend == Format.CodeEffectBlend.Additive
            ? ForgeVisual.FxBlend.Additive : ForgeVisual.FxBlend.Erase);
    }

    /// <summary>
    /// Draws an effect on a copy of its attachment's model, a child beside the mesh with its own
    /// effect material, scaled up by one percent. Throws when the attachment is not shown, has no
    /// mesh child or the effect shaders are not loaded; AddCodeEffects catches that and skips the
    /// effect.
    /// </summary>
    private void DrawOn(CodeFx fx, Format.CodeEffect e)
    {
        var (root, _, template) = _roots.Find(r => r.Attachment == e.Attachment);
        if (root == null)
            throw new InvalidOperationException($"attachment {e.Attachment} is not shown on this gear");
        var body = Find(root.transform, "mesh")?.GetComponent<MeshRenderer>()
                   ?? throw new InvalidOperationException($"attachment {e.Attachment} has no model");
        var mesh = body.GetComponent<MeshFilter>().sharedMesh;
        var firstPerson = ForgeVisual.LitMaterial.IsFirstPerson(template);
        var look = ForgeVisual.Procedural.CreateMaterial(
            e.Blend == Format.CodeEffectBlend.Additive
                ? ForgeVisual.FxBlend.Additive : ForgeVisual.FxBlend.Erase,
            firstPerson, $"ForgeSkin code effect {e.Id}")
            ?? throw new InvalidOperationException("ForgeCore's shaders are not loaded");
        var shell = Child(body.transform.parent.gameObject, $"code effect {e.Id}",
            mesh, Own(look), 0);
        var shellTransform = shell.transform;
        // Scaled up a little about the mesh's centre, so the shell reads as one more coat and not as z-fighting.
        shellTransform.localPosition = body.transform.localPosition + mesh.bounds.center * (1 - 1.01f);
        shellTransform.localRotation = body.transform.localRotation;
        shellTransform.localScale = body.transform.localScale * 1.01f;
        var renderer = shell.GetComponent<MeshRenderer>();
        // Starts hidden; the shell's update is told each frame whether the gear is held.
        renderer.enabled = false;
        _shells.Add(new FxShell(fx, body, renderer, look));
    }

    /// <summary>
    /// Last held state UpdateCodeEffects acted on; false after a release, so the first held frame
    /// acquires the canvases.
    /// </summary>
    private bool _fxHeld;

    private void UpdateCodeEffects(float time)
    {
        if (_fx.Count == 0) return;

        // The surfaces draw only while the gear is in hand: each canvas releases
        // its textures when it leaves the hand and acquires them again when it comes back.
        var held = FxHeld();
        // Acquire and release happen only on a change of held state, not every frame.
        if (held != _fxHeld)
        {
            _fxHeld = held;
            foreach (var canvas in _canvases)
                if (!held) canvas.Release();
                else if (!canvas.Acquire(_label))
                    Fail("skin-fx-skipped",
                        $"{_label}: code effects on {canvas.Material.name} not drawn, " +
                        "ForgeCore's shaders are not loaded");
            Info($"{_label}: code effects {(held ? "drawing" : "released, not in hand")}");
        }
        // Canvases and shells update every frame, held or not.
        for (var i = 0; i < _canvases.Count; i++) _canvases[i].Update(time);
        for (var i = 0; i < _shells.Count; i++) _shells[i].Update(time, held);
    }

    // Called for a material whose textures were just replaced.
    private void RebaseCodeEffects(Material look)
    {
        // Rebase is called only for canvases on the material whose textures changed, as Worn does
        // after a wear stage.
        foreach (var canvas in _canvases)
            if (canvas.Material == look) canvas.Rebase();
    }

    /// <summary>
    /// Called from Revert; it leaves no canvas, shell or effect behind and resets the held state so
    /// a new application acquires again.
    /// </summary>
    private void ReleaseCodeEffects()
    {
        foreach (var canvas in _canvases) canvas.Release();
        _canvases.Clear();
        _shells.Clear();
        _fx.Clear();
        _fxHeld = false;
    }

    /// <summary>
    /// The generic kill sound, and the kill sounds per enemy id; Hear prefers the enemy's own.
    /// </summary>
    private SoundGroup _killSound;
    private Dictionary<uint, SoundGroup> _killSoundOf;

    /// <summary>The game's range object for the gear of this key, "gear:" plus its game id.</summary>
    public static Gear.GearIDRange RangeOf(string key)
    {
        // Only a key of the form "gear:" plus digits is looked up, so "gear:42" searches for
        // off-line id 42 and any other key returns null.
        if (!key.StartsWith("gear:", StringComparison.Ordinal) ||
            !uint.TryParse(key.AsSpan(5), out var id)) return null;
        // The first gear of any slot whose instance id carries the same off-line id is returned;
        // null when none does.
        foreach (var slot in GearSlots)
        {
            var all = Gear.GearManager.GetAllGearForSlot(slot);
            if (all == null) continue;
            foreach (var g in all)
                if (g != null && Offline(g.PlayfabItemInstanceId) is { } instance && instance == id) return g;
        }
        return null;
    }

    public string Label => _label;
    /// <summary>
    /// A teammate's or bot's gear, or a dressed one: it wears someone else's pick and hears only
    /// RemoteTriggers.
    /// </summary>
    private bool Remote => _owner != 0 || _dressed != null;

    /// <summary>
    /// Builds gear for a part holder, an item or both; it applies nothing until Refresh.
    /// </summary>
    private SkinnedGear(Gear.GearPartHolder holder, ItemEquippable item, uint itemId = 0, bool icon = false,
        ulong owner = 0, Player.PlayerAgent ownerAgent = null, Looks.Worn dressed = null)
    {
        _owner = owner;
        _dressed = dressed;
        _ownerAgent = ownerAgent;
        _ownerAgentPointer = ownerAgent?.Pointer ?? IntPtr.Zero;
        _icon = icon;
        _holder = holder;
        // An item without a holder uses the item itself as root, so pointers and transforms still
        // resolve.
        _root = (Component)holder ?? item;
        _itemId = itemId;
        _item = item;
        _firstPerson = item != null && item.m_isFirstPerson;
        _holderPointer = _root.Pointer;
        _itemPointer = item?.Pointer ?? IntPtr.Zero;
        _clipSize = item?.ClipSize ?? 0;
        // Bullet weapons count shots and hits; an enemy scanner raises Fire from its recharge in
        // PollScan.
        _gun = item != null && ForgeCore.NativeObjects.Is<Gear.BulletWeapon>(item);
        _scanner = item != null && ForgeCore.NativeObjects.Is<Gear.EnemyScanner>(item)
            ? item.TryCast<Gear.EnemyScanner>() : null;
        // Every trigger gets its list before any skin registers handlers.
        for (var i = 0; i < _on.Length; i++) _on[i] = [];
        // For an item the label carries its view, "item" when it has no holder, and the owner; for
        // a holder alone it carries the gear name and icon or menu.
        _label = item != null
            ? $"{item.PublicName} [{View(item)}{(holder == null ? " item" : "")}" +
              $"{(owner != 0 ? " of player " + owner : dressed != null ? " of a stand-in" : "")}]"
            : $"{holder.GearIDRange?.PublicGearName} [{(icon ? "icon" : "menu")}]";
    }

    /// <summary>A pickup lying in the level, or an item the player placed, skinned as the given key.</summary>
    private SkinnedGear(Item world, string key, bool pickup)
    {
        // A world item has no holder and no equippable item, so PartObject finds only its body and
        // Apply stops after the materials.
        _root = world;
        _world = true;
        _pickup = pickup;
        _fixedKey = key;
        _holderPointer = _itemPointer = world.Pointer;
        for (var i = 0; i < _on.Length; i++) _on[i] = [];
        _label = $"{world.PublicName} [{(pickup ? "pickup" : "placed")} {key}]";
    }

    /// <summary>
    /// Placed sentry guns read "placed", other items their first or third person view.
    /// </summary>
    private static string View(ItemEquippable item) =>
        ForgeCore.NativeObjects.Is<SentryGunInstance>(item) ? "placed" : item.m_isFirstPerson ? "1P" : "3P";

    /// <summary>
    /// Hook for spawned gear parts; errors are logged and the holder is left as the game made it.
    /// </summary>
    public static void Spawned(Gear.GearPartHolder holder)
    {
        try
        {
            var item = ForgeCore.Gear.ItemOf(holder);
            // A holder spawning again under a pointer a gear still has drops that gear, reverted,
            // and forgets that it was logged, so it logs again.
            if (Forget(holder.Pointer)) Reported.Remove(holder.Pointer);
            // With readback on, holders without an item are written with their gear id here; items
            // are written in BeforeItemSetup.
            if (item == null && Readback.Directory != null) Readback.Write(holder, GearId(holder));
            // With an item the holder is queued; in menu mode it is skinned at once; while an icon
            // is being built it gets icon gear; otherwise it waits for ItemReady.
            if (item != null) Consider(holder, item);
            else if (holder.MenuMode)
            {
                if (Noting(holder)) Info($"{holder.GearIDRange?.PublicGearName} [menu]: considered");
                Track(holder, null);
            }
            else if (ForgeUI.GearIcons.IsBuilding(holder))
            {
                if (Noting(holder)) Info($"{holder.GearIDRange?.PublicGearName} [icon]: skinned for its icon");
                Track(new SkinnedGear(holder, null, icon: true));
            }
            else if (Noting(holder))
                Info($"{holder.GearIDRange?.PublicGearName}: parts spawned without an item and not in menu mode; waiting for the item");
        }
        catch (Exception ex) { Fail("skin-gear-spawn-failed", $"gear spawn: {ex.Message}", ex); }
    }

    /// <summary>
    /// Writes the item's holder for readback before the game sets the item up; does nothing when
    /// readback is off.
    /// </summary>
    public static void BeforeItemSetup(ItemEquippable item)
    {
        if (Readback.Directory == null) return;
        try
        {
            var holder = item.GearPartHolder;
            if (holder != null) Readback.Write(holder, GearId(holder));
        }
        catch (Exception ex) { Fail("skin-readback-failed", $"readback: {ex.Message}", ex); }
    }

    /// <summary>
    /// Hook for a finished item; its holder goes through the same queue as in Spawned, and errors
    /// are logged.
    /// </summary>
    public static void ItemReady(ItemEquippable item)
    {
        try
        {
            var holder = item.GearPartHolder;
            if (holder != null) Consider(holder, item);
        }
        catch (Exception ex) { Fail("skin-gear-spawn-failed", $"gear spawn complete: {ex.Message}", ex); }
    }

    /// <summary>
    /// A holder already queued or already live is ignored, so Spawned and ItemReady both calling
    /// this give one gear.
    /// </summary>
    private static void Consider(Gear.GearPartHolder holder, ItemEquippable item)
    {
        var pointer = holder.Pointer;
        foreach (var p in Pending)
            if (p.Holder.Pointer == pointer) return;
        foreach (var g in Live)
            if (g._holderPointer == pointer) return;
        // Icon gear needs no owner, so it skips the queue.
        if (ForgeUI.GearIcons.IsBuilding(holder))
        {
            if (Noting(holder)) Info($"{item.PublicName} [icon]: skinned for its icon");
            Track(new SkinnedGear(holder, item, icon: true));
            return;
        }
        if (Noting(holder)) Info($"{item.PublicName} [{View(item)}]: considered");
        Pending.Add((holder, item));
    }

    /// <summary>Whether the holder is to be logged now, marking it logged if it was not.</summary>
    private static bool Noting(Gear.GearPartHolder holder) =>
        ForgeSkinPlugin.Logging && Reported.Add(holder.Pointer);

    /// <summary>
    /// Runs each frame with unscaled time for scheduling and game time for effects. The order
    /// matters: skin changes are resolved and gear refreshed before pending gear is built and
    /// before every live gear updates, so the update sees the new looks.
    /// </summary>
    public static void Tick(float now, float time)
    {
        // A change on disk re-resolves the looks and refreshes every gear it touches;
        // null for the changed set means everything.
        if (Skins.Poll(now))
        {
            // Skins.Changed is null when every skin counts as changed.
            var changed = Skins.Changed;
            Looks.ResolveAll(changed != null);
            Icons.SkinsChanged();
            Picker.Changed();
            // A full change refreshes all gear, teammates' included; a partial one refreshes local
            // gear that is waiting, has no key yet, or whose key is in the changed set.
            foreach (var gear in Live)
                if (changed == null ||
                    !gear.Remote && (gear._waiting || gear._key.Length == 0 || changed.Contains(gear._key)))
                    gear.Refresh(now);
            PickupsChanged();
            Characters.Dirty();
        }
        else if (Skins.Hashed())
        {
            Looks.ResolveAll(true);
        }
        Looks.Tick(now);
        Skins.Pump(now);
        // Skins that finished loading: the gear waiting on them is refreshed.
        if (Skins.Arrived())
        {
            // Only gear still waiting for a load is refreshed; gear already showing its skins
            // keeps them.
            Characters.Dirty();
            foreach (var gear in Live)
                if (gear._waiting) gear.Refresh(now);
        }
        LensesSettled(now);
        // At most once a second, the skins every live gear shows or waits for are gathered, and
        // the rest may be released.
        if (now >= _nextRelease)
        {
            _nextRelease = now + 1;
            InUse.Clear();
            foreach (var gear in Live) { InUse.UnionWith(gear._shown); InUse.UnionWith(gear._wanted); }
            Characters.InUse(InUse);
            Skins.Release(now, InUse);
        }
        Characters.Tick(now);
        // The queue is resolved at most every 0.25 seconds.
        if (Pending.Count > 0 && now >= _nextPending) ResolvePending(now);
        Icons.Tick();
        Wear.Save(now);
        PollWielded(time);
        PollPlayer();
        // Walked backward so removing a destroyed gear does not skip the next one.
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var gear = Live[i];
            // Its holder was destroyed without the free hook firing.
            if (gear._root == null) { gear.Revert(); Live.RemoveAt(i); continue; }
            try { gear.Update(time); }
            catch (Exception ex)
            {
                // A failing update reverts the gear to the game's look but leaves it in Live, so a
                // later Refresh can put the skin back.
                gear.Revert();
                Fail("skin-gear-update-failed", $"{gear._label}: update failed: {ex.Message}; left vanilla", ex);
            }
        }
        Previews.Tick();
    }

    /// <summary>
    /// Tracks whether the player is in a level, and when a level starts generating resets the
    /// per-run state: wielded pointers, inventory, damage, counters and logged holders.
    /// </summary>
    public static void StateChanged(eGameStateName state)
    {
        Characters.Dirty();
        // Generating marks the start of a level; the lobby, no lobby and a failed expedition mark
        // the end of one.
        if (state == eGameStateName.Generating) Skins.InLevel = true;
        else if (state is eGameStateName.NoLobby or eGameStateName.Lobby or eGameStateName.ExpeditionFail)
            Skins.InLevel = false;
        if (state is eGameStateName.Lobby or eGameStateName.InLevel) Skins.CheckResident();
        if (state != eGameStateName.Generating) return;
        LastHeld.Clear();
        Wear.Save(Time.unscaledTime, true);
        _hitBy = _lastWielded = _wielded = IntPtr.Zero;
        _inventory = null;
        _local = IntPtr.Zero;
        _playerDamage = null;
        // A level's gear has new pointers.
        Reported.Clear();
        Pickups.Clear();
        DamageAll = DamageTaken = 0;
        // The counters measure the run.
        foreach (var g in Live) (g.Kills, g.Shots, g.ShotHits) = (0, 0, 0);
        foreach (var g in Live) g.Damage = 0;
        // Drops a shot awaiting its outcome, so no hit or miss from the previous level is counted.
        foreach (var g in Live) g._shotFrame = -1;
    }

    /// <summary>
    /// Reads current and maximum health straight from native fields each tick, turns them into
    /// percentages and adds every drop since the last tick to DamageTaken.
    /// </summary>
    private static void PollPlayer()
    {
        if (_playerDamage == null) return;
        var health = Native.Float(_playerDamage, HealthField);
        var maximum = Native.Float(_playerDamage, HealthMaxField);
        // Healing raises the health as well; only a decrease is a hit taken.
        if (_lastHealth >= 0 && health < _lastHealth) DamageTaken += _lastHealth - health;
        _lastHealth = health;
        // Health 40 of a maximum 80 gives 50; a maximum of 0 or less gives 0.
        Health = maximum > 0 ? health / maximum * 100 : 0;
        // The game's infection is a fraction; 0.25 becomes 25.
        Infection = _playerDamage.Infection * 100;
    }

    /// <summary>
    /// Turns queued pairs into live gear; walked backward so removals keep the loop's indices
    /// valid.
    /// </summary>
    private static void ResolvePending(float now)
    {
        _nextPending = now + 0.25f;
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var (holder, item) = Pending[i];
            if (holder == null || item == null) { Pending.RemoveAt(i); continue; }
            var owner = 0ul;
            Player.PlayerAgent ownerAgent = null;
            // A first person item is the local player's, so it keeps owner 0 and wears the local
            // pick.
            if (!item.m_isFirstPerson)
            {
                ownerAgent = item.Owner;
                var player = ownerAgent?.Owner;
                // An item that has no owner yet keeps waiting.
                if (player == null) continue;
                // A bot or another player's third person item is keyed by its player, so it wears
                // that player's pick; the local player's own third person model keeps owner 0.
                if (player.IsBot || !player.IsLocal) owner = Looks.Key(player);
            }
            Pending.RemoveAt(i);
            // The owner agent is kept only for remote gear, which needs it for OwnerWielded and
            // LastHeld.
            Track(new SkinnedGear(holder, item, owner: owner,
                ownerAgent: owner != 0 ? ownerAgent : null));
        }
    }

    /// <summary>A member joined, left, or had new inventory: refresh every gear of theirs.</summary>
    public static void OwnerChanged(ulong owner)
    {
        var now = ForgeCore.Frame.UnscaledTime;
        // An owner's gear is refreshed when it is waiting, has no key, or the worn pick for its
        // key is no longer the same object it wears.
        foreach (var gear in Live)
            if (gear._owner == owner && (gear._waiting || gear._key.Length == 0 ||
                                         !ReferenceEquals(Looks.WornBy(owner, gear._key), gear._mate)))
                gear.Refresh(now);
        Characters.Dirty();
    }

    /// <summary>
    /// Another package mounts its own model on this holder: the gear goes back to the game's look
    /// but stays in Live; Refresh then needs no skins for it.
    /// </summary>
    public static void Mounting(Gear.GearPartHolder holder)
    {
        foreach (var gear in Live)
            if (gear._holderPointer == holder.Pointer)
            {
                gear.Revert();
                Info($"{gear._label}: left vanilla, another package mounts its model");
            }
    }

    private static void Track(Gear.GearPartHolder holder, ItemEquippable item) =>
        Track(new SkinnedGear(holder, item));

    /// <summary>
    /// The gear is added to Live before its first Refresh, so lookups by pointer during the refresh
    /// already find it.
    /// </summary>
    private static SkinnedGear Track(SkinnedGear gear)
    {
        Live.Add(gear);
        // Only local gear on a holder, not icons, tells Looks that gear spawned.
        if (gear._holder != null && !gear._icon && !gear.Remote) Looks.GearSpawned();
        var now = ForgeCore.Frame.UnscaledTime;
        gear.Refresh(now);
        return gear;
    }

    private static nint Wielded()
    {
        // Zero until the local inventory is known, so nothing counts as wielded before then.
        if (_inventory == null) return IntPtr.Zero;
        return Native.Call(_inventory, _wieldedOverride);
    }

    private PlayerInventoryBase _ownerInventory;
    private nint _ownerWielded;

    /// <summary>
    /// The pointer of the item this gear's owner holds; the inventory and its virtual getter are
    /// looked up on the first call and reused, and zero is returned while the owner has no
    /// inventory.
    /// </summary>
    private nint OwnerWielded()
    {
        if (_ownerInventory == null)
        {
            var inventory = _ownerAgent?.Inventory;
            if (inventory == null) return IntPtr.Zero;
            _ownerInventory = inventory;
            _ownerWielded = Native.Virtual(inventory, WieldedGetter);
        }
        return Native.Call(_ownerInventory, _ownerWielded);
    }

    /// <summary>The game id of an item's gear, 0 for none found.</summary>
    private static uint GearId(Gear.GearPartHolder holder)
    {
        // A holder without a gear range has id 0, which makes a gear key for gear 0.
        var range = holder.GearIDRange;
        return range == null ? 0u : GearIdOf(range);
    }

    internal static uint GearIdOf(Gear.GearIDRange range)
    {
        // A range carrying its own off-line id answers at once; otherwise the gear with the same
        // component ids in any gear slot lends its off-line id.
        if (Offline(range.PlayfabItemInstanceId) is { } own) return own;
        foreach (var slot in GearSlots)
        {
            var all = Gear.GearManager.GetAllGearForSlot(slot);
            if (all == null) continue;
            foreach (var g in all)
                if (g != null &&
                    Offline(g.PlayfabItemInstanceId) is { } instance && SameComps(g, range)) return instance;
        }
        return 0;
    }

    /// <summary>The numeric off-line id in an instance id, null for any other id.</summary>
    internal static uint? Offline(string instance) =>
        instance != null && instance.StartsWith(OfflinePrefix, StringComparison.Ordinal) &&
        uint.TryParse(instance.AsSpan(OfflinePrefix.Length), out var id) ? id : null;

    /// <summary>
    /// Two ranges are the same gear when every component id from index 1 through 54 matches; the
    /// first difference returns false.
    /// </summary>
    private static bool SameComps(Gear.GearIDRange a, Gear.GearIDRange b)
    {
        for (var i = 1; i <= 54; i++)
            if (a.GetCompID((Gear.eGearComponent)(byte)i) != b.GetCompID((Gear.eGearComponent)(byte)i))
                return false;
        return true;
    }

    /// <summary>
    /// Reverts and removes the first gear found on the pointer and reports whether there was one.
    /// </summary>
    private static bool Forget(nint holder)
    {
        for (var i = Live.Count - 1; i >= 0; i--)
            if (Live[i]._holderPointer == holder)
            {
                Live[i].Revert();
                Live.RemoveAt(i);
                return true;
            }
        return false;
    }

    /// <summary>Dresses a crew member's held item with the stand-in's look.</summary>
    public static SkinnedGear Dress(ItemEquippable item, Looks.Worn worn) =>
        Track(new SkinnedGear(item.GearPartHolder, item,
            itemId: item.ItemDataBlock?.persistentID ?? 0, dressed: worn));

    /// <summary>
    /// Reverts the dressed gear and stops tracking it.
    /// </summary>
    public static void Undress(SkinnedGear gear)
    {
        gear.Revert();
        Live.Remove(gear);
    }

    /// <summary>The skin key of an item: its gear id for a gear part holder, its block id otherwise.</summary>
    public static string KeyOf(ItemEquippable item)
    {
        // A holder's key comes from its gear id, an item's from its block id, 0 when it has no
        // block.
        var holder = item.GearPartHolder;
        return holder == null
            ? Format.SkinTarget.ItemKey(item.ItemDataBlock?.persistentID ?? 0)
            : Format.SkinTarget.GearKey(GearId(holder));
    }

    /// <summary>An item the player placed, and the item that placed it: the placed model skinned as it.</summary>
    public static void Placed(ItemEquippable deployer, Item mine)
    {
        // Only items placed by the local player are skinned; a gear left on a reused pointer is
        // dropped first, and errors are logged.
        try
        {
            if (mine == null || !IsLocal(deployer.Owner)) return;
            var key = KeyOf(deployer);
            Forget(mine.Pointer);
            Info($"{mine.PublicName}: placed by {deployer.PublicName} ({key}), skinned as it");
            Track(new SkinnedGear(mine, key, pickup: false));
        }
        catch (Exception ex) { Fail("skin-placed-failed", $"placed item: {ex.Message}", ex); }
    }

    /// <summary>
    /// Every pickup is recorded so it can be skinned later, but a gear is built only while a skin
    /// targets its item key.
    /// </summary>
    public static void ItemSpawned(Item item, uint id, ItemMode mode)
    {
        if (mode != ItemMode.Pickup || item == null) return;
        try
        {
            Pickups.Add((item, id));
            if (Skins.Targets.ContainsKey(Format.SkinTarget.ItemKey(id)))
                Track(new SkinnedGear(item, Format.SkinTarget.ItemKey(id), pickup: true));
        }
        catch (Exception ex) { Fail("skin-placed-failed", $"pickup {id}: {ex.Message}", ex); }
    }

    /// <summary>
    /// Run after skins change: drops pickup gear whose target is gone and skins recorded pickups
    /// whose target appeared.
    /// </summary>
    private static void PickupsChanged()
    {
        // A pickup whose target is no longer installed reverts; the pickups whose
        // target appeared are skinned.
        var keep = new HashSet<nint>();
        for (var i = Live.Count - 1; i >= 0; i--)
        {
            var gear = Live[i];
            // Only pickups change here; placed items keep their gear.
            if (!gear._pickup) continue;
            if (Skins.Targets.ContainsKey(gear._fixedKey)) keep.Add(gear._holderPointer);
            else { gear.Revert(); Live.RemoveAt(i); }
        }
        for (var i = Pickups.Count - 1; i >= 0; i--)
        {
            var (item, id) = Pickups[i];
            // A pickup the game destroyed leaves the record; a live one already skinned is in keep
            // and is not tracked twice.
            if (item == null) Pickups.RemoveAt(i);
            else if (!keep.Contains(item.Pointer) && Skins.Targets.ContainsKey(Format.SkinTarget.ItemKey(id)))
                Track(new SkinnedGear(item, Format.SkinTarget.ItemKey(id), pickup: true));
        }
    }

    /// <summary>
    /// Puts the gear's wanted skins on, or leaves the current look while they load. When ready it
    /// reverts everything and applies again, so a refresh never stacks on an earlier application.
    /// </summary>
    private void Refresh(float now)
    {
        if (_root == null) { Revert(); return; }
        // A placed or picked-up item's target is the key it was created with.
        _key = _fixedKey ?? (_holder != null
            ? Format.SkinTarget.GearKey(GearId(_holder))
            : Format.SkinTarget.ItemKey(_itemId));
        // A gun whose model another package mounts gets no skin.
        List<Skin> needed = ForgeVisual.GunMount.Of(_holder) != null ? [] :
            _dressed != null ? [_dressed.Skin] :
            _owner != 0 ? Looks.Wanted(_owner, _key) : Skins.Wanted(_key);
        // While any needed skin is not ready, the gear keeps whatever it shows now and only
        // records what it waits for; Tick refreshes it again when skins arrive.
        if (!Skins.Ready(needed, now))
        {
            // The waiting message is logged once, when waiting starts.
            if (!_waiting)
                Info($"{_label}: waiting for " +
                     $"{string.Join(", ", needed.Where(s => s.State != SkinState.Ready).Select(s => s.Doc.Id))}" +
                     " to load; keeps its current look");
            // An icon is told it is rendered without the skin, and the later Drawn call is not
            // made, as _iconNoted is already set.
            if (_icon)
            {
                Icons.RenderedWithout(_key);
                _iconNoted = true;
            }
            _waiting = true;
            _wanted = needed;
            return;
        }
        _waiting = false;
        _wanted = [];
        Revert();
        // True only when the skin went on and there were skins to put on; a gear needing none
        // reports false.
        var changed = TryApply() && needed.Count > 0;
        _shown = needed;
        // Icons learn once per gear whether the skin was drawn.
        if (_icon && !_iconNoted) { _iconNoted = true; Icons.Drawn(_key, changed); }
    }

    private bool TryApply()
    {
        // Any exception from Apply reverts the gear to the game's look and is logged; the caller
        // gets false.
        try { Apply(); return true; }
        catch (Exception ex)
        {
            Revert();
            Fail("skin-apply-failed", $"{_label}: {ex.Message}; left vanilla", ex);
            return false;
        }
    }

    /// <summary>Why an attachment is off, in settings terms; null when it shows.</summary>
    internal static string OffBySetting(Format.SkinDocument doc, Format.Attachment a)
    {
        // The lens attachment is never hidden by settings; a charm is checked before moving parts,
        // so an attachment that is both reports charms.
        if (a.Id == doc.Sight?.Lens?.Attachment) return null;
        if (a.Charm != null && !ForgeSkinPlugin.Charms.Value) return "charms";
        if (a.Motions is { Count: > 0 } && !ForgeSkinPlugin.MovingParts.Value) return "moving parts";
        return null;
    }

    /// <summary>
    /// Applies the skin for the gear's key. It finds the skin, paints its document with the owner's
    /// picks, swaps matched materials, and then, except for world items, adds casings, attachments,
    /// sounds, part poses, lens, zoom, hands, code effects and colour motions in that order. A
    /// missing or mismatched skin throws, and TryApply leaves the gear vanilla. Attachments are
    /// attached before code effects and colour motions, which read the attachment roots, glows and
    /// hidden set they leave.
    /// </summary>
    private void Apply()
    {
        var key = _key;
        if (ForgeVisual.GunMount.Of(_holder) != null)
        {
            Info($"{_label}: skipped, another package mounted its model");
            return;
        }
        var overrides = new Dictionary<string, (Skin Skin, Format.MaterialOverride Override)>();
        Skin weapon = null;
        Format.SkinDocument doc = null;
        // A remote gear wears its crew member's pick.
        _mate = _dressed ?? (Remote ? Looks.WornBy(_owner, key) : null);

        // A remote gear's skin is the one its owner wears; a local gear's is the skin selected for
        // its key, null when none is.
        var skinId = Remote
            ? _mate?.Skin.Doc.Id : Skins.Targets.GetValueOrDefault(key);
        if (skinId != null)
        {
            if (!Skins.ById.TryGetValue(skinId, out weapon))
                throw new InvalidOperationException($"active skin {skinId} is not installed");
            // A skin targeting another key is refused, so a stale selection never paints the wrong
            // gear.
            if (weapon.Doc.Target.Key() != key)
                throw new InvalidOperationException($"skin {skinId} targets " +
                                                    $"{weapon.Doc.Target.Key()}, not {key}");
            // A dressed gear paints under ulong.MaxValue in place of an owner key; a teammate's
            // under their key with their picks and version; local gear uses the player's own
            // painting.
            doc = _mate != null
                ? weapon.Painted(_dressed != null ? ulong.MaxValue : _owner, _mate.Picks, _mate.Version)
                : Skins.Painted(weapon);
            // Materials bound to an attachment go to Attach, and the sight lens goes to SightLook,
            // so neither is matched against the gear's renderers.
            foreach (var o in doc.Materials)
                if (o.Attached() == null && o.Material != "sight:lens")
                    overrides[o.Material] = (weapon, o);
        }

        if (overrides.Count == 0)
        {
            // With no material overrides the skin still applies when it has attachments, parts,
            // sounds, hands or a sight; otherwise nothing is done.
            if (doc == null || (doc.Attachments.Count == 0 && doc.Parts.Count == 0 &&
                                doc.Sounds.Count == 0 && doc.Hands == null && doc.Sight == null))
            {
                Info($"{_label}: skipped, no active skin for {key}");
                return;
            }
        }

        ApplyMaterials(overrides);

        // A pickup or a placed item takes the material change only.
        if (_world)
        {
            Note($"{_label}: {key}, skin {weapon?.Doc.Id ?? "-"}, {_swaps.Count} renderers, materials only");
            return;
        }
        // Runs after ApplyMaterials, so the casing callback can reuse the looks it built.
        SkinCasings(overrides);

        var attachments = 0;
        // Built before the attachments, because a lens on an attachment is placed with that
        // attachment.
        var lens = weapon != null ? SightLook(weapon, doc) : null;
        if (weapon != null)
            foreach (var a in doc.Attachments)
            {
                if (!a.Visible) continue;
                // An attachment off by settings is recorded in _hiddenBySetting, which
                // AddCodeEffects and AddColourMotions read later.
                if (OffBySetting(doc, a) is { } off)
                {
                    Info($"{_label}: attachment {a.Id} hidden, {off} off in settings");
                    _hiddenBySetting.Add(a.Id);
                    continue;
                }
                // The attachment gets the material override bound to its id, and the lens only if
                // it is the attachment the sight's lens names.
                Attach(weapon, a, doc.Materials.Find(m => m.Attached() == a.Id),
                    lens: a.Id == doc.Sight?.Lens?.Attachment ? lens : null);
                attachments++;
            }

        var sounds = 0;
        if (weapon != null && _item != null)
        {
            // A model the player is not holding plays no sounds of its own.
            if (_item.m_isFirstPerson || Remote)
                foreach (var group in doc.Sounds.GroupBy(s => (s.Trigger, s.EnemyId)))
                {
                    // Sounds are grouped by trigger and enemy; a remote gear skips groups whose
                    // trigger it never hears, and remote sounds play from the item's transform.
                    if (Remote && !RemoteTriggers.Contains(group.Key.Trigger)) continue;
                    var set = new SoundGroup(group
                        .Select(s => (weapon.Sound(s.File), s.Volume, s.Weight)).ToList(),
                        Remote ? _item.transform : null);
                    // A kill's sound is played by the kill, per enemy where one is named.
                    if (group.Key.Trigger != Format.Trigger.Kill)
                        On(group.Key.Trigger, set, group.Max(s => s.LowAmmoFraction));
                    else if (group.Key.EnemyId is { } id)
                        (_killSoundOf ??= new())[id] = set;
                    else
                        _killSound = set;
                    foreach (var s in group)
                    {
                        sounds++;
                        Info($"{_label}: sound {s.Id} ({s.Name}) {s.File} -> {s.Trigger}" +
                             $"{(s.EnemyId is { } enemy ? " of enemy " + enemy : "")}, " +
                             $"volume {s.Volume}, weight {s.Weight}");
                    }
                }
        }

        var layers = 0;
        // Every part object and every attachment root is passed to each part pose through this
        // set.
        var hideParts = new HashSet<nint>();
        foreach (var (name, _) in Parts)
        {
            var part = PartObject(name);
            if (part != null) hideParts.Add(part.transform.Pointer);
        }
        foreach (var (shell, _, _) in _roots) hideParts.Add(shell.transform.Pointer);
        if (weapon != null)
            foreach (var p in doc.Parts)
            {
                // A part the gear lacks or a path missing under it throws, so the whole skin is
                // left off.
                var part = PartObject(p.Part)
                           ?? throw new InvalidOperationException($"part layout: gear has no part {p.Part}");
                var t = p.Path == null ? part.transform
                    : part.transform.Find(p.Path)
                      ?? throw new InvalidOperationException($"part layout: no {p.Path} under {p.Part}");
                var pose = new PartPose(t, p, hideParts, p.Mesh == null ? null : weapon.Mesh(p.Mesh));
                _poses.Add(pose);
                Info($"{_label}: pose {p.Part}/{p.Path ?? "."} written, now {pose.Describe()}");
                // Counts poses that hide their part, for the summary line.
                if (p.Visible == false) layers++;
            }
        if (lens != null) PlaceLens(doc.Sight.Lens, lens);
        if (doc != null) SightZoom(doc);

        // Hand shapes are set only when the skin names at least one hand; the gun's own shapes are
        // kept for Revert.
        if (weapon != null && _holder != null && doc.Hands is { } h)
        {
            if (!string.IsNullOrEmpty(h.Left) || !string.IsNullOrEmpty(h.Right))
            {
                _ownHands = (_holder.m_animLeftHand, _holder.m_animRightHand);
                ForgeVisual.GunMount.SetHandShapes(_holder, h.Left, h.Right);
                Info($"{_label}: hand shapes left {h.Left ?? "(own)"} right {h.Right ?? "(own)"}, " +
                     $"the gun's own {_ownHands.Value.Left} / {_ownHands.Value.Right}");
            }
            if (_item != null) FingerPose.Set(_item, h, _label);
        }

        var effects = weapon != null ? AddCodeEffects(weapon, doc) : 0;
        var crops = weapon != null ? AddColourMotions(doc) : 0;
        Note($"{_label}: {key}, skin {weapon?.Doc.Id ?? "-"}, " +
             $"{_swaps.Count} renderers, {attachments} attachments, {_screens.Count} screens, {sounds} sounds, " +
             $"{_layerCount} layers, {_poses.Count} part poses ({layers} hidden), " +
             $"{effects} code effects, {_motions.Count - crops} attachment motions, {crops} colour motions");
        foreach (var s in _screens) Info($"{_label}: screen after creation: {s.Describe()}");
        LogAttachments();
        // Only first person gear with a skin is audited, once per skin.
        if (_firstPerson && weapon != null) AuditLooks(weapon);
    }

    /// <summary>Logs, once per skin, every look whose texture slots are empty or destroyed.</summary>
    private void AuditLooks(Skin weapon)
    {
        if (!ForgeSkinPlugin.Logging || _audited == weapon.Doc.Id) return;
        _audited = weapon.Doc.Id;
        var broken = new List<string>();
        foreach (var (over, look) in _looks)
        {
            if (look == null) { broken.Add(over.Material + ": material destroyed"); continue; }
            foreach (var (name, id) in AuditedSlots)
                if (look.HasProperty(id))
                {
                    // `is null` is true when no texture was set; `== null` uses Unity's check and
                    // is also true for a destroyed texture, so the two branches tell those cases
                    // apart.
                    var slot = look.GetTexture(id);
                    if (slot is null) broken.Add(over.Material + " " + name + ": none");
                    else if (slot == null) broken.Add(over.Material + " " + name + ": destroyed");
                }
        }
        Info($"{_label}: look audit, skin {weapon.Doc.Id}, {_looks.Count} looks: " +
             (broken.Count == 0 ? "every slot has a texture" : string.Join("; ", broken)));
    }

    private static readonly (string, int)[] AuditedSlots =
    [("albedo", MainTex), ("normal", BumpMap), ("reflection", MetallicGlossMap), ("emissive", EmissiveMap)];

    /// <summary>
    /// Gives the first person gun's shell casings the skin: the callback maps each casing's source
    /// material by base name to its override and returns a world variant of the look, built here if
    /// ApplyMaterials had not built it.
    /// </summary>
    private void SkinCasings(Dictionary<string, (Skin Skin, Format.MaterialOverride Override)> overrides)
    {
        // Only a local first person gun with material overrides skins casings.
        if (!_gun || _item == null || !_item.m_isFirstPerson || overrides.Count == 0) return;
        Shells.Use(_item, source =>
        {
            // A null return leaves that casing's material as the game has it.
            if (!overrides.TryGetValue(BaseName(source.name), out var o)) return null;
            if (!_looks.TryGetValue(o.Override, out var main))
                _looks[o.Override] = main = Look(o.Skin, o.Override, source);
            return WorldLook(main);
        }, _label);
    }

    /// <summary>
    /// World variants of looks, keyed by the look's pointer, so each look has one copy across
    /// casings and dropped magazines.
    /// </summary>
    private readonly Dictionary<nint, Material> _worldLooks = new();

    /// <summary>
    /// Returns a copy of the look with first person rendering off, owned by this gear and cached
    /// per look pointer.
    /// </summary>
    private Material WorldLook(Material look)
    {
        if (_worldLooks.TryGetValue(look.Pointer, out var world)) return world;
        world = Own(new Material(look) { name = look.name + " world" });
        ForgeVisual.LitMaterial.SetFirstPerson(world, false);
        return _worldLooks[look.Pointer] = world;
    }

    /// <summary>Magazines dropped by reloads, from the gun's dropped-mag pool.</summary>
    private List<Renderer> DroppedMagazines()
    {
        var found = new List<Renderer>();
        // Only a non-icon bullet weapon has a dropped-magazine pool; anything else returns an
        // empty list.
        if (!_gun || _icon || _item?.TryCast<Gear.BulletWeapon>() is not { } gun) return found;
        var pool = gun.m_magDropPool;
        if (pool == null) { Info($"{_label}: no dropped-magazine pool"); return found; }
        // Both free and in-use magazines are collected, so ones lying in the world and ones
        // waiting in the pool all take the skin.
        foreach (var list in new[] { pool.m_freeInstances, pool.m_usedInstances })
            for (var node = list?.First; node != null; node = node.Next)
            {
                var mag = node.Value;
                // The first check skips empty nodes and the second skips magazines the game
                // destroyed; inactive children are included.
                if (mag is not null && mag != null) found.AddRange(mag.GetComponentsInChildren<Renderer>(true));
            }
        Info($"{_label}: dropped-magazine pool has {found.Count} renderers");
        return found;
    }

    /// <summary>
    /// Undoes everything Apply did, in reverse order of its effects on the game's objects, and
    /// empties every per-application list. It runs before each Apply, after failures and when gear
    /// leaves Live, and leaves nothing to revert on a second call.
    /// </summary>
    private void Revert()
    {
        if (_item != null) Shells.Release(_item.Pointer);
        TakeOffZoom();
        _lensStyle = 0;
        ReleaseCodeEffects();
        ReleaseMotions();
        // Poses are reverted newest first, so stacked poses on one transform unwind to the first
        // pose's saved state.
        for (var i = _poses.Count - 1; i >= 0; i--) _poses[i].Revert();
        _poses.Clear();
        if (_ownHands is { } hands && _holder != null && !_holder.WasCollected)
            ForgeVisual.GunMount.SetHandShapes(_holder, hands.Left, hands.Right);
        _ownHands = null;
        FingerPose.Clear(_itemPointer);
        // Renderers we created have a null original and are skipped; their objects go with
        // _created.
        foreach (var (renderer, original, current) in _swaps)
        {
            if (renderer == null || original == null) continue;
            var shown = renderer.sharedMaterials;
            for (var i = 0; i < original.Length; i++)
            {
                // A slot we never changed takes what the renderer shows now, so a change the game
                // made meanwhile is not undone by the restore.
                if (current[i] == original[i])
                {
                    if (i < shown.Length) original[i] = shown[i];
                    continue;
                }
                if (original[i] is not null && original[i] == null)
                    Warn($"{_label}: revert {renderer.name}[{i}]: the game's material was destroyed while ours was shown");
                Info($"{_label}: revert {renderer.name}[{i}]: showing {Describe(i < shown.Length ? shown[i] : null)}, " +
                     $"restoring {Describe(original[i])}");
                // The game's material goes back in the first person state the game last asked for.
                if (_fps is { } fps && !_dropped.Contains(renderer.Pointer) && original[i] != null &&
                    ForgeVisual.LitMaterial.IsFirstPerson(original[i]) != fps)
                {
                    // A copy, not the game's own material, is set to the first person state the
                    // game last asked for; dropped magazines are left as they were.
                    original[i] = new Material(original[i]) { name = original[i].name };
                    ForgeVisual.LitMaterial.SetFirstPerson(original[i], fps);
                }
            }
            renderer.sharedMaterials = original;
        }
        // Game materials are released only after the renderers show them again.
        LetGo();
        foreach (var created in _created)
            if (created != null) Object.Destroy(created);
        _swaps.Clear();
        _dropped.Clear();
        _created.Clear();
        _looks.Clear();
        _worldLooks.Clear();
        _worn.Clear();
        _targets.Clear();
        _pictureGlows.Clear();
        _animated.Clear();
        _charms.Clear();
        _body = null;
        for (var i = 0; i < _on.Length; i++) _on[i].Clear();
        _killSound = null;
        _killSoundOf = null;
        _lowAmmo.Clear();
        _below.Clear();
        // -1 means no reading yet, so the next reading raises no Empty or ammo pickup.
        _lastReserve = _lastClip = -1;
        _layerCount = 0;
        _screens.Clear();
        foreach (var facing in _faceCamera) facing.Dispose();
        _faceCamera.Clear();
        _roots.Clear();
        _hiddenBySetting.Clear();
    }

    /// <summary>Keeps a game material alive while a swap hides it, counted across every gear.</summary>
    private void Hold(Material source)
    {
        // Three cases: a counted material gets another count and, if its protection was lost, is
        // kept again; an unprotected uncounted material starts at 1 and is kept; an uncounted
        // material already protected belongs to someone else and is neither counted nor recorded.
        var pointer = source.Pointer;
        if (HeldBy.TryGetValue(pointer, out var count))
        {
            HeldBy[pointer] = count + 1;
            if ((source.hideFlags & HideFlags.DontUnloadUnusedAsset) == 0)
            {
                ForgeCore.Assets.Keep(source);
                if (!_staleSaid && ForgeSkinPlugin.Logging)
                {
                    _staleSaid = true;
                    Info($"{_label}: held material {Describe(source)} was counted ({count}) but unprotected, a stale entry; kept again");
                }
            }
        }
        else if ((source.hideFlags & HideFlags.DontUnloadUnusedAsset) == 0)
        {
            HeldBy[pointer] = 1;
            ForgeCore.Assets.Keep(source);
        }
        else return;
        // Only materials counted here are recorded, so LetGo undoes only what this gear added.
        _held.Add((source, pointer));
    }

    private void LetGo()
    {
        foreach (var (material, pointer) in _held)
        {
            // Each release lowers the shared count; at the last one the entry goes and the
            // protection flag is cleared on a material that still exists.
            if (HeldBy.TryGetValue(pointer, out var count) && count > 1) HeldBy[pointer] = count - 1;
            else
            {
                HeldBy.Remove(pointer);
                if (material != null) material.hideFlags &= ~HideFlags.DontUnloadUnusedAsset;
            }
        }
        _held.Clear();
    }

    /// <summary>
    /// Swaps every renderer slot whose material matches an override for the skin's look. A first
    /// pass decides the override of each material pointer, a second pass swaps and records the
    /// original arrays in _swaps for Revert. Overrides that matched no renderer are reported,
    /// except on world items and for the ammo shell.
    /// </summary>
    private void ApplyMaterials(Dictionary<string, (Skin Skin, Format.MaterialOverride Override)> overrides)
    {
        if (overrides.Count == 0) return;
        var looks = _looks;
        var slots = new SortedSet<string>(StringComparer.Ordinal);
        // Searches from the item when there is one, so renderers outside the part holder also take
        // the skin.
        var top = _item != null ? _item.transform : _root.transform;
        var renderers = new List<Renderer>(top.GetComponentsInChildren<Renderer>(true));
        // The part holder's own renderers first, then the rest of the item's, then the dropped magazines.
        var own = renderers.FindAll(r => r.transform.IsChildOf(_root.transform));
        renderers.RemoveAll(r => r.transform.IsChildOf(_root.transform));
        renderers.InsertRange(0, own);
        // Renderers at this index and after are dropped magazines, which get world looks.
        var attached = renderers.Count;
        renderers.AddRange(DroppedMagazines());
        // A material is matched by its own name; failing that, a renderer whose mesh
        // carries an override's name takes it for its materials, lenses excepted.
        var byMaterial = new Dictionary<nint, (Skin Skin, Format.MaterialOverride Override)>();
        // A material named like an override takes it; on a renderer whose mesh is named like an
        // override and none of whose materials has the mesh's name, every other non-lens material
        // takes that mesh's override. With mesh "Receiver" and materials "Metal" and "Rubber",
        // both take the "Receiver" override.
        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials;
            var meshName = BaseName(MeshOf(renderer)?.name ?? "");
            var byMesh = overrides.TryGetValue(meshName, out var meshOverride);
            foreach (var m in materials) byMesh &= m == null || BaseName(m.name) != meshName;
            foreach (var m in materials)
            {
                if (m == null) continue;
                if (overrides.TryGetValue(BaseName(m.name), out var o)) byMaterial[m.Pointer] = o;
                else if (byMesh && !Format.MaterialOverride.IsLensShader(m.shader?.name))
                    byMaterial.TryAdd(m.Pointer, meshOverride);
            }
        }
        // Swaps each matched slot; the renderer's array is copied once, on the first swap, and
        // written back whole.
        for (var r = 0; r < renderers.Count; r++)
        {
            var renderer = renderers[r];
            var dropped = r >= attached;
            var materials = renderer.sharedMaterials;
            var meshName = BaseName(MeshOf(renderer)?.name ?? "");
            var path = ForgeSkinPlugin.Logging
                ? (dropped ? "dropped magazine " + PathOf(renderer.transform) : PathOf(renderer.transform, top)) +
                  (renderer.enabled && renderer.gameObject.activeInHierarchy ? "" : " (hidden now)")
                : "";
            Il2CppReferenceArray<Material> swapped = null;
            for (var i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                if (m == null)
                {
                    slots.Add($"{renderer.name}: mesh '{meshName}' slot {i} {Describe(m)}");
                    continue;
                }
                var name = BaseName(m.name);
                slots.Add($"{renderer.name}: mesh '{meshName}' material '{name}'");
                if (!byMaterial.TryGetValue(m.Pointer, out var o))
                {
                    if (ForgeSkinPlugin.Logging)
                        Info($"{_label}: kept {path}[{i}] mesh '{meshName}' {Describe(m)}: no skin target '{name}'");
                    continue;
                }
                // Looks are shared by override, so every slot with the same override shows the
                // same material; the first slot's material is the source it is copied from.
                if (!looks.TryGetValue(o.Override, out var look))
                {
                    looks[o.Override] = look = Look(o.Skin, o.Override, m);
                    if (!dropped && !renderer.transform.IsChildOf(_root.transform))
                        Info($"{_label}: material {name} found outside the part holder at {PathOf(renderer.transform)}");
                }
                if (dropped) look = WorldLook(look);
                // The game's material is held so it is not unloaded while hidden.
                Hold(m);
                swapped ??= renderer.sharedMaterials;
                swapped[i] = look;
                if (ForgeSkinPlugin.Logging)
                    Info($"{_label}: swap {path}[{i}] mesh '{meshName}' {Describe(m)} -> {Describe(look)}" +
                         (o.Override.Material == name ? "" : " (skin target '" + o.Override.Material + "')"));
            }
            if (swapped == null) continue;
            renderer.sharedMaterials = swapped;
            // The original array is stored with the new one; Revert and TakeBack compare them slot
            // by slot.
            _swaps.Add((renderer, materials, swapped));
            if (dropped) _dropped.Add(renderer.Pointer);
        }
        foreach (var (material, target) in overrides)
        {
            var o = target.Override;
            // An override is reported only when no look was built for it.
            if (looks.ContainsKey(o) || _world || o.Part == "ammo_shell") continue;
            Warn($"{_label}: material {material} matched no renderer; part {o.Part ?? "-"} " +
                 $"{(o.Part != null && PartObject(o.Part) is { } part ? "at " + PathOf(part.transform) : "not found")}; " +
                 $"this gear has {slots.Count} slots: {string.Join("; ", slots)}");
        }
    }

    /// <summary>
    /// Names from the transform up to, but not including, top or the scene root: a renderer under
    /// a/b named c gives "a/b/c".
    /// </summary>
    private static string PathOf(Transform t, Transform top = null)
    {
        var path = t.name;
        for (var p = t.parent; p != null && p != top; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>
    /// A skinned renderer's mesh, else the mesh filter's, else null.
    /// </summary>
    private static Mesh MeshOf(Renderer renderer) =>
        renderer.TryCast<SkinnedMeshRenderer>()?.sharedMesh ?? renderer.GetComponent<MeshFilter>()?.sharedMesh;

    /// <summary>A name without the copy suffixes the game appends.</summary>
    private static string BaseName(string name)
    {
        // Cuts at each match again until none is left, so stacked suffixes all go.
        for (var m = CopySuffix.Match(name); m.Success; m = CopySuffix.Match(name)) name = name[..m.Index];
        return name;
    }

    /// <summary>
    /// Builds the look for one override from the slot's game material, copying it or, for BlendHS
    /// with an albedo picture, copying a textured material of the gear with neutral slots. It sets
    /// textures for the wear stage, emission, parameters, reticles and layers, and may replace the
    /// result with a toon material.
    /// </summary>
    private Material Look(Skin skin, Format.MaterialOverride o, Material source)
    {
        var name = "ForgeSkin " + o.Material;
        Material look;
        // BlendHS materials are drawn through another shader only when the skin gives an albedo;
        // without one they keep a plain copy.
        if (source.shader.name == BlendHS && o.Textures.ContainsKey(Format.TextureChannel.Albedo))
        {
            var template = TexturedTemplate()
                           ?? throw new InvalidOperationException(source.name + " (GTFO/BlendHS): the gear has no textured material to draw it with");
            look = Own(new Material(template) { name = name });
            look.SetTexture(MainTex, ForgeVisual.SolidTextures.White);
            look.SetTexture(BumpMap, null);
            look.SetTexture(MetallicGlossMap, ForgeVisual.SolidTextures.Black);
            look.SetTexture(EmissiveMap, null);
            if (look.HasProperty(Color)) look.SetColor(Color, UnityEngine.Color.white);
            ForgeVisual.Glow.SetColour(look, UnityEngine.Color.black);
            ForgeVisual.Glow.Clear(look);
            Info($"{_label}: material {source.name} ({BlendHS}) drawn with {template.shader.name} copied from {template.name}");
        }
        else look = Own(new Material(source) { name = name });
        if (Format.MaterialOverride.IsLensShader(source.shader.name))
        {
            // A lens keeps the game's glass: the override is cut down to what a lens takes and
            // anything left out is reported.
            o = o.OnLens(out var left);
            if (left.Count > 0)
                Fail("skin-sight-skipped", $"skin {skin.Doc.Id}: {o.Material} is a sight lens ({source.shader.name}); " +
                                           $"its {string.Join(", ", left)} left out, the lens keeps the game's glass");
        }
        var textures = o.Textures;
        // With wear stages, a remote gear shows the stage its owner reported, clamped to the last:
        // five stages and a reported stage 9 show stage index 4.
        if (o.Wear is { Count: > 0 } && Remote)
        {
            // A teammate's gear shows the wear stage they reported.
            textures = o.Wear[Math.Min(_mate?.Wear ?? 0, o.Wear.Count - 1)].Textures;
            Info($"{_label}: {o.Material} at the owner's wear stage {_mate?.Wear ?? 0}");
        }
        else if (o.Wear is { Count: > 0 })
        {
            // Local wear is counted per skin and key, so two gears with the same skin and key
            // advance together; the entry lets Worn swap textures later.
            var key = skin.Doc.Id + "|" + _key;
            var stage = Wear.Stage(o.Wear, Wear.Count(key));
            _worn.Add((skin, o, look, key, stage));
            textures = stage.Textures;
            Info($"{_label}: {o.Material} wears with kills: {Wear.Count(key)} kills, stage at {stage.Kills}");
        }
        // Reticle channels are left to Reticles, which checks the shader for them.
        foreach (var (channel, file) in textures)
            if (!Format.TextureChannels.IsReticle(channel))
                look.SetTexture(Property(channel), skin.Texture(file, Format.TextureChannels.IsLinear(channel)));
        // A given emissive picture turns the glow on unless the parameters turn emission off
        // explicitly.
        if (o.Textures.ContainsKey(Format.TextureChannel.Emissive) && o.Params.EmissiveEnabled != false)
            SetEmissive(look, true);
        Params(skin, look, o.Params);
        Reticles(skin, look, o);
        AddLayers(skin, look, o.Layers, source.name);
        if (!o.IsToon) return look;
        // The toon material replaces the lit one on the renderers, so a wear entry recorded above
        // is pointed at it.
        var shown = Toonify(look, o);
        // Wear is drawn on the material the renderers show.
        var worn = _worn.FindIndex(w => w.Look == look);
        if (worn >= 0) _worn[worn] = _worn[worn] with { Look = shown };
        return shown;
    }

    /// <summary>
    /// Returns a toon copy of the lit look, or the lit look itself when toon mode is off or the
    /// toon shader is missing; layers stay on the lit material only.
    /// </summary>
    private Material Toonify(Material lit, Format.MaterialOverride o)
    {
        if (ForgeSkinPlugin.Toon.Value == ToonMode.Off) return lit;
        var toon = ForgeVisual.Toon.From(lit, default(ForgeVisual.ToonLighting));
        if (toon == null)
        {
            Fail("skin-apply-failed", _label + ": " + o.Material + ": ForgeCore's toon shader is not loaded; it draws lit");
            return lit;
        }
        Own(toon);
        toon.name = lit.name;
        var unknown = ForgeVisual.Toon.Apply(toon, o.Toon);
        if (unknown.Count > 0)
            Warn($"{_label}: {o.Material}: toon parameters the shader does not have: {string.Join(", ", unknown)}");
        if (o.Layers.Count > 0)
            Info($"{_label}: {o.Material}: {o.Layers.Count} layers are not drawn on a toon material");
        return toon;
    }

    /// <summary>
    /// Adds each visible layer; one that fails on a bad definition or texture is logged and the
    /// rest still go on.
    /// </summary>
    private void AddLayers(Skin skin, Material look, List<Format.DynamicLayer> layers, string on)
    {
        foreach (var layer in layers)
        {
            if (!layer.Visible)
            {
                Info($"{_label}: layer {layer.Id} ({layer.Name}) on {on}: skipped, hidden");
                continue;
            }
            try { AddLayer(skin, look, layer); }
            catch (Exception ex) when (ex is InvalidOperationException or Format.SkinFormatException)
            {
                Fail("skin-layer-skipped", $"{_label}: layer {layer.Id} ({layer.Name}) on {on}: skipped, {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Applies the override's emission, metallic, smoothness and tint to the material, skipping any
    /// property the shader lacks and logging those once per skin and material.
    /// </summary>
    private void Params(Skin skin, Material m, Format.MaterialParams p)
    {
        List<string> missing = null;
        void Missing(string what) => (missing ??= []).Add(what);
        var display = Format.MaterialParams.IsDisplay(m.shader.name);
        // A display screen's glow is the game's picture, so turning emission off is ignored and
        // noted once.
        if (p.EmissiveEnabled == false && display)
        {
            if (Unset.Add(skin.Doc.Id + "|" + m.name + "|display"))
                Info($"{_label}: material {m.name} is a display screen ({m.shader.name}); its glow is the game's picture and stays on");
        }
        else if (p.EmissiveEnabled is { } enabled) SetEmissive(m, enabled);
        if (p.EmissiveColor != null || p.EmissiveIntensity.HasValue)
        {
            if (!m.HasProperty(EmissiveColor)) Missing("emissive colour");
            else if (display)
            {
                var current = m.GetColor(EmissiveColor);
                var glow = Format.MaterialParams.DisplayGlow(p.EmissiveColor, p.EmissiveIntensity ?? 1,
                    new[] { current.r, current.g, current.b }, ForgeVisual.Glow.IsHdr(m, "_EmissiveColor"));
                ForgeVisual.Glow.SetColour(m, new Color(glow[0], glow[1], glow[2], current.a));
            }
            else
                ForgeVisual.Glow.SetColour(m, p.EmissiveColor == null
                    ? m.GetColor(EmissiveColor) * (p.EmissiveIntensity ?? 1)
                    : ForgeVisual.Glow.Value(m, "_EmissiveColor",
                        new Color(p.EmissiveColor[0], p.EmissiveColor[1], p.EmissiveColor[2]),
                        0.01f * (p.EmissiveIntensity ?? 1)));
        }
        if (p.Metallic is { } metallic)
        {
            if (m.HasProperty(Metallic)) m.SetFloat(Metallic, metallic);
            else Missing("metallic");
        }
        if (p.Smoothness is { } smoothness)
        {
            // _Glossiness is preferred when the shader has it, else _Smoothness.
            var id = m.HasProperty(Glossiness) ? Glossiness : Smoothness;
            if (m.HasProperty(id)) m.SetFloat(id, smoothness);
            else Missing("smoothness");
        }
        if (p.Tint is { } tint)
        {
            if (m.HasProperty(Color)) m.SetColor(Color, new Color(tint[0], tint[1], tint[2], tint[3]));
            else Missing("tint");
        }
        if (missing != null && Unset.Add(skin.Doc.Id + "|" + m.name))
            Info($"{_label}: material {m.name} ({m.shader.name}) has no {string.Join(", ", missing)}; left as the game draws it");
    }

    /// <summary>
    /// Sets every reticle channel the override names: its texture, clamped, and its colour, scale
    /// and offset, each on the shader property with that channel's suffix. Properties the shader
    /// lacks are gathered and reported once per call.
    /// </summary>
    private void Reticles(Skin skin, Material m, Format.MaterialOverride o)
    {
        List<string> missing = null;
        int Has(string property)
        {
            // Returns 0 for a missing property, which the callers treat as no property.
            var found = Shader.PropertyToID(property);
            if (m.HasProperty(found)) return found;
            (missing ??= []).Add(property);
            return 0;
        }
        foreach (var channel in Format.TextureChannels.Reticles)
        {
            var hasTexture = o.Textures.TryGetValue(channel, out var file);
            var reticle = o.Params.Reticles?.GetValueOrDefault(channel);
            if (!hasTexture && reticle == null) continue;
            var suffix = Format.TextureChannels.Layer(channel);
            if (hasTexture)
            {
                var id = Has(Format.TextureChannels.Property(channel));
                if (id != 0)
                {
                    var texture = skin.Texture(file, Format.TextureChannels.IsLinear(channel));
                    texture.wrapMode = TextureWrapMode.Clamp;
                    m.SetTexture(id, texture);
                }
            }
            if (reticle == null) continue;
            var colorName = "_ReticuleColor" + suffix;
            if (reticle.Color != null || reticle.Intensity.HasValue || reticle.Visible == false)
            {
                var id = Has(colorName);
                if (id != 0)
                {
                    var current = m.GetColor(id);
                    var intensity = reticle.Intensity ?? 1;
                    // Hidden sets the colour to black keeping alpha; a colour uses the given value
                    // at the intensity; intensity alone scales the current colour, so 2 turns
                    // (0.5, 0.1, 0, 1) into (1, 0.2, 0, 1).
                    m.SetColor(id, reticle.Visible == false
                        ? new Color(0, 0, 0, current.a)
                        : reticle.Color != null
                            ? ForgeVisual.Glow.Value(m, colorName,
                                new Color(reticle.Color[0], reticle.Color[1], reticle.Color[2], current.a), intensity)
                            : new Color(current.r * intensity, current.g * intensity, current.b * intensity, current.a));
                }
            }
            if (reticle.Scale is { } scale)
            {
                var id = Has("_ReticuleScale" + suffix);
                if (id != 0) m.SetFloat(id, scale);
            }
            if (reticle.Offset is { } offset)
            {
                var id = Has("_ReticuleOffset" + suffix);
                if (id != 0) m.SetFloat(id, offset);
            }
        }
        if (missing != null)
            Fail("skin-reticle-skipped", $"{_label}: material {o.Material} has no {string.Join(", ", missing)}; " +
                                         "the skin's reticle there is left out");
    }

    /// <summary>
    /// Off clears the glow; on writes it from the material's own emissive colour and glow map, and
    /// does nothing on a shader without an emissive colour.
    /// </summary>
    public static void SetEmissive(Material m, bool on)
    {
        if (!on)
        {
            ForgeVisual.Glow.Clear(m);
            return;
        }
        if (m.HasProperty(EmissiveColor))
            ForgeVisual.Glow.Write(m, m.GetColor(EmissiveColor), m.GetTexture(EmissiveMap));
    }

    /// <summary>
    /// Writes the glow with the given colour and gain, keeping the material's glow map; a shader
    /// without an emissive colour is left alone.
    /// </summary>
    public static void SetEmission(Material m, Color colour, float gain)
    {
        if (m.HasProperty(EmissiveColor))
            ForgeVisual.Glow.Write(m, colour, gain, m.GetTexture(EmissiveMap));
    }

    internal static int Property(Format.TextureChannel channel) =>
        Shader.PropertyToID(Format.TextureChannels.Property(channel));

    /// <summary>Registers an object this gear created, destroyed on revert.</summary>
    public T Own<T>(T o) where T : Object
    {
        // Objects other than game objects are kept from unloading; materials take the first person
        // state the game last asked for.
        if (typeof(T) != typeof(GameObject)) ForgeCore.Assets.Keep(o);
        if (_fps is { } fps && o is Material material) ForgeVisual.LitMaterial.SetFirstPerson(material, fps);
        _created.Add(o);
        return o;
    }

    /// <summary>
    /// Builds one animated layer: frames from a texture atlas are copied into a rectangle of the
    /// material's channel texture. Bounds are checked first, so a bad rect or a small atlas throws
    /// before anything is created.
    /// </summary>
    private void AddLayer(Skin skin, Material material, Format.DynamicLayer layer)
    {
        if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
            throw new InvalidOperationException("layer " + layer.Id + ": this GPU cannot copy textures");
        var atlas = layer.Atlas;
        var frames = skin.Texture(atlas.Path, Format.TextureChannels.IsLinear(layer.Channel));
        var target = Target(material, layer.Channel);
        var texture = target.Texture;
        var rect = atlas.TargetRect;
        if (rect[0] < 0 || rect[1] < 0 || rect[0] + rect[2] > texture.width || rect[1] + rect[3] > texture.height)
            throw new InvalidOperationException($"layer {layer.Id}: target rect outside the {texture.width}x{texture.height} texture");
        // Rows round up: 10 frames in 4 columns need 3 rows.
        var rows = (atlas.FrameCount + atlas.Columns - 1) / atlas.Columns;
        if (atlas.Columns * atlas.FrameWidth > frames.width || rows * atlas.FrameHeight > frames.height)
            throw new InvalidOperationException($"layer {layer.Id}: atlas {frames.width}x{frames.height} smaller than its frames");
        if (layer.Channel == Format.TextureChannel.Emissive) SetEmissive(material, true);
        // The flip turns a rect from the top into a copy origin from the bottom: in a 1024 high
        // texture, rect y 100 and height 64 copy at y 860.
        var x = rect[0];
        // The rect counts rows from the top, texture copies from the bottom.
        var y = texture.height - rect[1] - rect[3];
        // A triggered layer keeps what it covers, to put back when it ends.
        RenderTexture under = null;
        // The area under a triggered layer is saved first, so ending the layer can restore it.
        if (layer.Trigger != Format.Trigger.None)
        {
            under = Own(new RenderTexture(rect[2], rect[3], 0, RenderTextureFormat.ARGB32,
                Format.TextureChannels.IsLinear(layer.Channel) ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB)
                { name = layer.Id + " base" });
            under.Create();
            Graphics.CopyTexture(texture, 0, 0, x, y, rect[2], rect[3], under, 0, 0, 0, 0);
        }
        RenderTexture scaled = null;
        // A frame size differing from the rect needs a scaled copy before it is written.
        if (atlas.FrameWidth != rect[2] || atlas.FrameHeight != rect[3])
        {
            scaled = Own(new RenderTexture(rect[2], rect[3], 0, RenderTextureFormat.ARGB32,
                Format.TextureChannels.IsLinear(layer.Channel) ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB)
                { name = layer.Id + " scaled" });
            scaled.Create();
        }
        var animation = new Layer(frames, target, under, scaled, layer, x, y);
        // A layer that plays from the start counts its time from now.
        if (layer.Trigger == Format.Trigger.None) animation.Start(ForgeCore.Frame.GameTime);
        _animated.Add(animation);
        // Layers without a trigger run from now; triggered ones wait for their event.
        On(layer.Trigger, animation, layer.LowAmmoFraction);
        _layerCount++;
        Info($"{_label}: layer {layer.Id} {frames.width}x{frames.height} {frames.format}, {atlas.FrameCount} frames of " +
             $"{atlas.FrameWidth}x{atlas.FrameHeight} -> {material.name} {layer.Channel} {texture.width}x{texture.height} " +
             $"at [{string.Join(", ", rect)}], {layer.Trigger} {layer.Play}");
    }

    /// <summary>The render texture the layers of a material's channel draw on, made on first use from the channel's texture.</summary>
    private LayerTarget Target(Material material, Format.TextureChannel channel)
    {
        // An unlit attachment shows its picture through the glow map.
        var property = channel == Format.TextureChannel.Albedo && _pictureGlows.Contains(material.Pointer)
            ? EmissiveMap : Property(channel);
        // One target per material and property, shared by every layer, code effect and wear stage
        // drawing there.
        foreach (var t in _targets)
            if (t.Material == material && t.Property == property) return t;
        // A normal layer needs a real normal map; other channels start from black, or white for
        // albedo, at 1024 by 1024 when the material has none.
        var current = material.GetTexture(property);
        if (current == null && channel == Format.TextureChannel.Normal)
            throw new InvalidOperationException(material.name + " has no normal map to draw a layer on");
        var linear = Format.TextureChannels.IsLinear(channel);
        var texture = Own(new RenderTexture(current is not null ? current.width : 1024,
            current is not null ? current.height : 1024, 0, RenderTextureFormat.ARGB32,
            linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB)
            { useMipMap = true, autoGenerateMips = false, name = material.name + " layers" });
        texture.Create();
        Graphics.Blit(current ?? (channel != Format.TextureChannel.Albedo ? Texture2D.blackTexture : Texture2D.whiteTexture),
            texture);
        // Mips are built once here; later draws mark the target dirty and Update rebuilds them
        // once a frame.
        texture.GenerateMips();
        material.SetTexture(property, texture);
        var target = new LayerTarget(material, property, texture);
        _targets.Add(target);
        Info($"{_label}: layers on {material.name} {channel} draw on a {texture.width}x{texture.height} copy of " +
             $"{(current == null ? "nothing" : $"{current.name} {current.width}x{current.height}, {current.mipmapCount} mips")}" +
             $"; texture quality limit {QualitySettings.masterTextureLimit}");
        return target;
    }

    /// <summary>
    /// Hangs one attachment under its part: a root object at the document's position, rotation and
    /// scale, carrying a mesh, a screen and a charm as the attachment has them, plus flicker,
    /// motions and triggered effects. The anchor is a direct path under the part, else any
    /// descendant of that name; a missing part, anchor or template material throws.
    /// </summary>
    private void Attach(Skin skin, Format.Attachment a, Format.MaterialOverride paint, Material lens = null)
    {
        var part = PartObject(a.Part)
                   ?? throw new InvalidOperationException("attachment " + a.Id + ": gear has no part " + a.Part);
        var anchor = a.Transform == null
            ? part.transform
            : part.transform.Find(a.Transform) ?? Find(part.transform, a.Transform)
              ?? throw new InvalidOperationException($"attachment {a.Id}: no transform {a.Transform} under {a.Part}");
        var template = Template(part)
                       ?? throw new InvalidOperationException($"attachment {a.Id}: part {a.Part} has no material to match");
        // The root is owned, so Revert destroys it with everything under it.
        var root = Own(new GameObject("ForgeSkin " + a.Id));
        _roots.Add((root, a.Id, template));
        if (_icon) ForgeUI.GearIcons.Unframed(root);
        // The root takes its anchor's layer, so it draws with the part.
        root.layer = anchor.gameObject.layer;
        var t = root.transform;
        t.SetParent(anchor, false);
        t.localPosition = new Vector3(a.Position[0], a.Position[1], a.Position[2]);
        t.localRotation = Quaternion.Euler(a.Rotation[0], a.Rotation[1], a.Rotation[2]);
        t.localScale = new Vector3(a.Scale[0], a.Scale[1], a.Scale[2]);
        if (a.FaceCamera) _faceCamera.Add(ForgeVisual.CameraFacing.Follow(t, ForgeVisual.Facing.Billboard, null));
        // The camera is looked up only for charms and only when the cached one is gone.
        if (a.Charm != null && ForgeCore.NativeObjects.Gone(_camera))
            _camera = Player.PlayerManager.GetLocalPlayerAgent()?.FPSCamera?.transform;
        // A charm's model hangs from a pendant that the rope moves.
        var holder = root;
        if (a.Charm != null)
        {
            holder = new GameObject("pendant") { layer = root.layer };
            holder.transform.SetParent(t, false);
        }
        var glowing = new List<Material>();
        Mesh model = null;
        if (a.Mesh != null)
        {
            // The lens replaces the surface when this attachment carries the sight's lens; painted
            // layers apply only to a surface built here.
            var look = lens ?? Surface(skin, a.Material ?? new Format.AttachmentMaterial(), template, a.Hologram);
            Child(holder, "mesh", model = skin.Mesh(a.Mesh), look, 0);
            glowing.Add(look);
            if (paint != null && lens == null) AddLayers(skin, look, paint.Layers, a.Id);
        }
        if (a.Screen != null)
        {
            var screen = new AmmoScreen(this, skin, a.Screen, template, holder, a.Hologram);
            _screens.Add(screen);
            glowing.AddRange(screen.Surfaces);
        }
        if (a.Charm is { } charm) Charm(skin, a, charm, template, root, holder.transform, model);
        if (a.Hologram is { } hologram && hologram.Flicker > 0)
            _animated.Add(new Flicker(root.GetComponentsInChildren<Renderer>(true).ToArray(), hologram.Flicker));
        // Only materials with an emissive colour can flash or take colour motions.
        glowing.RemoveAll(m => !m.HasProperty(EmissiveColor));
        AddMotions(a, t, glowing);
        foreach (var effect in a.Effects)
        {
            // Show toggles all of the attachment's renderers; any other action flashes its glowing
            // surfaces.
            ITriggered cue;
            if (effect.Action == Format.EffectAction.Show)
                cue = new Show(root.GetComponentsInChildren<Renderer>(true).ToArray(), effect);
            else
            {
                // A flash on a surface without a glow map starts from no glow.
                foreach (var m in glowing)
                    if (m.GetTexture(EmissiveMap) == null) SetEmission(m, UnityEngine.Color.black, 0);
                cue = new Flash(glowing.ToArray(), effect);
            }
            _animated.Add(cue);
            // Effects pass 0.2 as the low-ammo fraction, used only when their trigger is low ammo.
            On(effect.Trigger, cue, 0.2f);
        }
    }

    /// <summary>
    /// Builds a charm's rope mesh hanging from the root and moving the pendant; its geometry comes
    /// from a CharmRope, colliding with the gear's body boxes when the charm asks for it.
    /// </summary>
    private void Charm(Skin skin, Format.Attachment a, Format.Charm charm, Material template, GameObject root,
        Transform pendant, Mesh model)
    {
        var scale = Math.Abs(a.Scale[1]);
        // The drop is how far the model's centre hangs below its origin, scaled, clamped to 0.004
        // to 0.1: a centre at y -0.05 with scale 1 gives 0.05.
        var drop = model != null ? -model.bounds.center.y * scale : 0;
        var rope = new Format.CharmRope(charm, Math.Clamp(drop, 0.004f, 0.1f));
        var anchor = root.transform;
        var frame = new double[16];
        CharmLook.Read(anchor.localToWorldMatrix, frame);
        if (charm.Collide)
        {
            var body = new double[16];
            CharmLook.Read(_root.transform.localToWorldMatrix, body);
            // Body boxes are built once per application and reused by every colliding charm.
            foreach (var box in _body ??= BodyBoxes()) rope.AddBox(frame, body, box.Item1, box.Item2);
        }
        var mesh = Own(new Mesh { name = "ForgeSkin charm " + a.Id });
        mesh.MarkDynamic();
        var material = new Format.AttachmentMaterial
        {
            Color = new[] { charm.Color[0], charm.Color[1], charm.Color[2], 1f },
            Params = new Format.MaterialParams
            {
                Metallic = (float)Format.CharmRope.Metallic(charm.Style),
                Smoothness = (float)Format.CharmRope.Smoothness(charm.Style),
            },
        };
        Child(root, "rope", mesh, Surface(skin, material, template, a.Hologram), 0);
        var look = new CharmLook(rope, anchor, frame, pendant, mesh);
        // Bounds as large as the rope's reach, so the swinging rope is not culled.
        var reach = (charm.Length + 0.25f) * 2 /
                    Math.Max(0.001f, Math.Min(Math.Abs(a.Scale[0]), Math.Min(scale, Math.Abs(a.Scale[2]))));
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(reach, reach, reach));
        // Only a first person charm is stepped each frame; others keep their first shape.
        var moves = _item != null && _item.m_isFirstPerson;
        if (moves)
        {
            _charms.Add(look);
            _charmPass ??= ForgeCore.Frame.OnPreCull("ForgeSkin", StepCharms);
        }
        Info($"{_label}: charm {a.Id} {charm.Style}, {charm.Segments} segments, {rope.VertexCount} vertices, " +
             $"{rope.Boxes} body boxes, {(moves ? "moves while wielded" : "hangs still")}");
    }

    /// <summary>
    /// Renderer, the game's material array before the swap, and ours; Original is null for
    /// renderers this gear created.
    /// </summary>
    private readonly List<(Renderer Renderer, Il2CppReferenceArray<Material> Original, Il2CppReferenceArray<Material> Current)> _swaps = [];
    /// <summary>
    /// Dropped magazine renderers, whose restored materials keep their first person state on
    /// revert.
    /// </summary>
    private readonly HashSet<nint> _dropped = [];
    /// <summary>
    /// Everything Own registered, destroyed by Revert.
    /// </summary>
    private readonly List<Object> _created = [];
    private readonly List<(Material Source, nint Pointer)> _held = [];
    private readonly List<LayerTarget> _targets = [];
    /// <summary>
    /// Materials whose picture is in the glow map, so albedo layers on them draw into the emissive
    /// map.
    /// </summary>
    private readonly HashSet<nint> _pictureGlows = [];

    // Everything a trigger event starts, updated each frame.
    private readonly List<ITriggered> _animated = [];
    private readonly List<CharmLook> _charms = [];
    // Trigger -> what it starts.
    private readonly List<ITriggered>[] _on = new List<ITriggered>[TriggerCount];
    // Low ammo cues start once when the clip falls below their fraction, and re-arm when it climbs back.
    private readonly List<(ITriggered Cue, float Threshold)> _lowAmmo = [];
    /// <summary>
    /// Parallel to _lowAmmo; starting true means a clip already low when the skin goes on starts no
    /// cue until it rises and falls again.
    /// </summary>
    private readonly List<bool> _below = [];

    private static readonly int TriggerCount = Enum.GetValues<Format.Trigger>().Length;
    /// <summary>
    /// Each trigger's event is logged once per gear.
    /// </summary>
    private readonly bool[] _logged = new bool[TriggerCount];

    // A Fire awaiting its outcome by the next frame's end.
    private int _shotFrame = -1, _hitFrame = -1;

    /// <summary>
    /// Skins this gear shows and skins it waits for; both feed InUse.
    /// </summary>
    private List<Skin> _shown = [];
    private List<Skin> _wanted = [];
    private readonly List<PartPose> _poses = [];
    private readonly List<(GameObject Root, string Attachment, Material Template)> _roots = [];
    private readonly HashSet<string> _hiddenBySetting = new(StringComparer.Ordinal);
    /// <summary>
    /// One look per override, shared by every slot and casing using it.
    /// </summary>
    private readonly Dictionary<Format.MaterialOverride, Material> _looks = new();
    /// <summary>
    /// Wear entries: skin, override, the look the renderers show, the kill-count key, and the stage
    /// now shown.
    /// </summary>
    private readonly List<(Skin Skin, Format.MaterialOverride Override, Material Look, string Key, Format.WearStage Shown)> _worn = [];
    /// <summary>
    /// Empty until the first Refresh sets the key.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// Attachment and colour motions, updated only while the gear is held.
    /// </summary>
    private readonly List<ITriggered> _motions = [];

    /// <summary>
    /// Marks every live gear of the locally wielded item as hit this frame, so its pending shot
    /// resolves as a hit.
    /// </summary>
    public static void HitSent()
    {
        var item = Wielded();
        if (item == IntPtr.Zero) return;
        _hitBy = item;
        var frame = CurrentFrame;
        for (var i = 0; i < Live.Count; i++) if (Live[i]._itemPointer == item) Live[i]._hitFrame = frame;
    }

    private readonly List<AmmoScreen> _screens = [];
    private readonly List<IDisposable> _faceCamera = [];
    private int _lastClip = -1;
    private int _lastReserve = -1;

    /// <summary>
    /// None registers nothing; low ammo cues keep their fraction and start unarmed; every other
    /// trigger appends to its list.
    /// </summary>
    private void On(Format.Trigger trigger, ITriggered handler, float lowAmmoFraction)
    {
        if (trigger == Format.Trigger.None) return;
        if (trigger == Format.Trigger.LowAmmo)
        {
            _lowAmmo.Add((handler, lowAmmoFraction));
            _below.Add(true);
        }
        else _on[(int)trigger].Add(handler);
    }

    /// <summary>The skins a held item is painted with now.</summary>
    public static IEnumerable<Skin> ShownOn(nint item)
    {
        // Only local, non-icon gear answers; an item with none shows no skins.
        foreach (var gear in Live)
            if (gear._itemPointer == item && !gear.Remote && !gear._icon) return gear._shown;
        return [];
    }

    /// <summary>A kill settled: the credited gear's wear stages advance.</summary>
    public static void Settled(bool killed)
    {
        // A kill credited to an item advances wear for every local gear of that item that has wear
        // stages.
        if (!killed) return;
        try
        {
            var item = Credited;
            for (var i = 0; i < Live.Count; i++)
                if (Live[i]._itemPointer == item && !Live[i].Remote && Live[i]._worn.Count > 0)
                    Worn(Live[i]);
        }
        catch (Exception ex) { Fail("skin-event-failed", "settled kill: " + ex.Message, ex); }
    }

    /// <summary>
    /// Delivers a game event to every live gear of the item pointer, first and third person alike,
    /// at game time; errors are logged.
    /// </summary>
    public static void Event(nint item, Format.Trigger trigger, float damage = 0, uint? enemy = null)
    {
        try
        {
            var time = Time.time;
            for (var i = 0; i < Live.Count; i++)
                if (Live[i]._itemPointer == item) Live[i].Hear(trigger, time, damage, enemy);
        }
        catch (Exception ex) { Fail("skin-event-failed", $"event {trigger}: {ex.Message}", ex); }
    }

    public static void RemoteFire(nint item) => RemoteEvent(item, Format.Trigger.Fire);

    /// <summary>
    /// Delivers a teammate's event only to remote gear of that item, at the frame's game time.
    /// </summary>
    private static void RemoteEvent(nint item, Format.Trigger trigger)
    {
        if (item == IntPtr.Zero) return;
        try
        {
            for (var i = 0; i < Live.Count; i++)
                if (Live[i].Remote && Live[i]._itemPointer == item)
                    Live[i].Hear(trigger, ForgeCore.Frame.GameTime, 0, null);
        }
        catch (Exception ex) { Fail("skin-event-failed", $"teammate's {trigger}: {ex.Message}", ex); }
    }

    private int _unequipFrame = -1, _fireFrame = -1;
    private int _zoomItem, _zoomWorld;
    private bool _zoomWorn;

    /// <summary>
    /// Counts kills, damage, shots and hits, handles equip and unequip, then starts everything
    /// registered for the trigger and, for a kill, its sound.
    /// </summary>
    private void Hear(Format.Trigger trigger, float time, float damage, uint? enemy)
    {
        // An item without gear parts has no equip handling.
        if (_holder == null && trigger is Format.Trigger.Equip or Format.Trigger.Unequip) return;
        // Remote gear hears only RemoteTriggers, takes at most one Fire per frame, and records
        // what its owner equipped.
        var frame = CurrentFrame;
        if (Remote)
        {
            if (!RemoteTriggers.Contains(trigger)) return;
            // One Fire per frame.
            if (trigger == Format.Trigger.Fire && _fireFrame == frame) return;
            if (trigger == Format.Trigger.Fire) _fireFrame = frame;
            if (trigger == Format.Trigger.Equip) LastHeld[_ownerAgentPointer] = _itemPointer;
        }
        if (trigger == Format.Trigger.Kill) Kills++;
        // Damage counts for kills and hits only.
        if (trigger is Format.Trigger.Kill or Format.Trigger.Hit) Damage += damage;
        if (trigger == Format.Trigger.Fire && _gun && !Remote)
        {
            // A second Fire before the first's outcome resolves the first.
            if (_shotFrame >= 0) ResolveShot(time);
            // A local gun remembers the shot's frame; Update or the next Fire resolves it.
            _shotFrame = frame;
        }
        if (trigger == Format.Trigger.Equip) Equipped();
        if (trigger == Format.Trigger.Unequip)
        {
            // An unequip reported twice in a frame counts once.
            if (_unequipFrame == frame) return;
            // The second unequip in the same frame returns before raising anything.
            _unequipFrame = frame;
            TakeOffZoom();
        }
        Raise(trigger, _on[(int)trigger], time);
        // A kill's sound is its enemy's if the skin has one, the generic one otherwise.
        if (trigger == Format.Trigger.Kill)
            (enemy is { } id && _killSoundOf is { } map && map.TryGetValue(id, out var own)
                ? own : _killSound)?.Start(time);
    }

    /// <summary>
    /// Adds one kill to each wear key of the killing gear, then rechecks every live gear's wear,
    /// since gear with the same skin and key share a count. A stage that changed swaps its textures
    /// on the look and its world copy, or draws into the layer target that already holds that
    /// channel.
    /// </summary>
    private static void Worn(SkinnedGear killer)
    {
        foreach (var key in killer._worn.Select(w => w.Key).Distinct()) Wear.Add(key);
        foreach (var gear in Live)
            for (var i = 0; i < gear._worn.Count; i++)
            {
                var (skin, over, look, key, shown) = gear._worn[i];
                var stage = Wear.Stage(over.Wear, Wear.Count(key));
                // The stage objects are compared by reference, so an unchanged stage costs
                // nothing.
                if (ReferenceEquals(stage, shown)) continue;
                gear._worldLooks.TryGetValue(look.Pointer, out var world);
                foreach (var (channel, picture) in stage.Textures)
                {
                    var texture = skin.Texture(picture, Format.TextureChannels.IsLinear(channel));
                    // A channel that layers draw on keeps their render texture, and the stage is drawn into it.
                    if (gear._targets.Find(t => t.Material == look && t.Property == Property(channel)) is { } drawn)
                    {
                        // Drawn into the target's render texture so the layers on it stay; Update
                        // rebuilds its mips.
                        Graphics.Blit(texture, drawn.Texture);
                        drawn.Dirty = true;
                        continue;
                    }
                    look.SetTexture(Property(channel), texture);
                    world?.SetTexture(Property(channel), texture);
                }
                // Code effects painting on this look are rebased onto its new textures.
                gear.RebaseCodeEffects(look);
                gear._worn[i] = (skin, over, look, key, stage);
                Info($"{gear._label}: {over.Material} worn to the stage at {stage.Kills} kills");
            }
    }

    private static int CurrentFrame => Time.frameCount;

    /// <summary>
    /// A shot is a hit when a hit came in on its frame or later: shot frame 100 and hit frame 101
    /// count as a hit; otherwise Miss is raised.
    /// </summary>
    private void ResolveShot(float time)
    {
        var hit = _hitFrame >= _shotFrame;
        _shotFrame = -1;
        Shots++;
        if (hit) ShotHits++;
        else Raise(Format.Trigger.Miss, _on[(int)Format.Trigger.Miss], time);
    }

    /// <summary>
    /// Starts each handler of the trigger at the given time, logging the handler count the first
    /// time the trigger fires on this gear.
    /// </summary>
    private void Raise(Format.Trigger trigger, List<ITriggered> handlers, float time)
    {
        if (!_logged[(int)trigger])
        {
            _logged[(int)trigger] = true;
            Info($"{_label}: event {trigger} -> {handlers.Count} effects");
        }
        for (var i = 0; i < handlers.Count; i++) handlers[i].Start(time);
    }

    // The parts the gear holds, by the names the format uses; an item without gear parts has only its body.
    private GameObject PartObject(string id) =>
        _holder != null ? Part(_holder, id) : id == "body" ? _root.gameObject : null;

    /// <summary>
    /// Returns null for a name not in Parts.
    /// </summary>
    private static GameObject Part(Gear.GearPartHolder holder, string id)
    {
        foreach (var (name, get) in Parts)
            if (name == id) return get(holder);
        return null;
    }

    /// <summary>
    /// Depth-first search that returns the parent itself when it bears the name, else the first
    /// match below.
    /// </summary>
    private static Transform Find(Transform parent, string name)
    {
        if (parent.name == name) return parent;
        for (var i = 0; i < parent.childCount; i++)
            if (Find(parent.GetChild(i), name) is { } t) return t;
        return null;
    }

    /// <summary>
    /// The first ancestor, the transform included, that is one of the roots; a skin-made object met
    /// on the way gives zero.
    /// </summary>
    private static nint Owner(Transform t, HashSet<nint> roots)
    {
        for (var cur = t; cur != null; cur = cur.parent)
        {
            // A skin's own children carry its name.
            if (cur.name.StartsWith("ForgeSkin ", StringComparison.Ordinal)) return IntPtr.Zero;
            if (roots.Contains(cur.Pointer)) return cur.Pointer;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// "none" when no material is set, "a destroyed material" when Unity's check fails, else name
    /// and instance id.
    /// </summary>
    private static string Describe(Material m) => m is null ? "none" : m == null
        ? "a destroyed material" : $"{m.name}#{m.GetInstanceID()}";

    /// <summary>
    /// The first material of the gear, outside BlendHS and the skin's own looks, that has both an
    /// albedo and an emissive colour; null when none does.
    /// </summary>
    private Material TexturedTemplate()
    {
        var root = _item != null ? _item.transform : _root.transform;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            foreach (var m in renderer.sharedMaterials)
                if (m != null && m.shader.name != BlendHS && !m.name.StartsWith("ForgeSkin ", StringComparison.Ordinal) &&
                    m.HasProperty(MainTex) && m.HasProperty(EmissiveColor)) return m;
        return null;
    }

    /// <summary>
    /// Prefers a material on an enabled renderer with albedo and emissive colour, else the first
    /// material found; null for a part without materials.
    /// </summary>
    private static Material Template(GameObject part)
    {
        Material first = null;
        foreach (var renderer in part.GetComponentsInChildren<Renderer>(true))
        {
            var m = renderer.sharedMaterial;
            if (m == null) continue;
            first ??= m;
            if (renderer.enabled && m.HasProperty(MainTex) && m.HasProperty(EmissiveColor)) return m;
        }
        return first;
    }

    /// <summary>
    /// Reapplies the attachment roots' layers on every gear of the item.
    /// </summary>
    public static void LayerSet(nint item)
    {
        foreach (var gear in Live)
            if (gear._itemPointer == item) gear.SyncLayers();
    }

    /// <summary>
    /// Builds an attachment's material from the template: a hologram surface, an unlit surface
    /// whose picture is in the glow map, or a lit one with the spec's colour, pictures and
    /// parameters.
    /// </summary>
    private Material Surface(Skin skin, Format.AttachmentMaterial spec, Material template, Format.Hologram hologram)
    {
        var color = new Color(spec.Color[0], spec.Color[1], spec.Color[2], spec.Color[3]);
        Texture Picture(Format.TextureChannel c) =>
            spec.Textures.TryGetValue(c, out var file) ? skin.Texture(file, Format.TextureChannels.IsLinear(c)) : null;
        if (hologram != null)
        {
            var holo = Holograms.Surface(this, template, Picture(Format.TextureChannel.Albedo),
                color, Holograms.Glow * (spec.Params.EmissiveIntensity ?? 1) * hologram.Opacity);
            _pictureGlows.Add(holo.Pointer);
            return holo;
        }
        var material = Own(new Material(template) { name = "ForgeSkin attachment" });
        material.SetTexture(BumpMap, Picture(Format.TextureChannel.Normal));
        material.SetTexture(MetallicGlossMap, Picture(Format.TextureChannel.MetallicSmoothness) ?? ForgeVisual.SolidTextures.Black);
        if (spec.Unlit)
        {
            // Unlit surfaces show through the glow: black albedo in play, picture or solid colour
            // on icons; the picture, or white, goes to the glow map at gain 0.01.
            material.SetTexture(MainTex, _icon ? Picture(Format.TextureChannel.Albedo) ?? Solid(color) : ForgeVisual.SolidTextures.Black);
            material.SetTexture(EmissiveMap, Picture(Format.TextureChannel.Albedo) ?? ForgeVisual.SolidTextures.White);
            SetEmission(material, color, 0.01f);
            if (!_icon) _pictureGlows.Add(material.Pointer);
            return material;
        }
        var albedo = Picture(Format.TextureChannel.Albedo);
        // A shader without a colour property gets the colour as a one-pixel albedo when the spec
        // has no picture.
        if (material.HasProperty(Color)) material.SetColor(Color, color);
        else albedo ??= Solid(color);
        material.SetTexture(MainTex, albedo ?? ForgeVisual.SolidTextures.White);
        var emissive = Picture(Format.TextureChannel.Emissive);
        material.SetTexture(EmissiveMap, emissive);
        SetEmissive(material, emissive != null);
        Params(skin, material, spec.Params);
        return material;
    }

    // A one-pixel picture of the colour, for a shader that has no colour property.
    private Texture2D Solid(Color color)
    {
        var texture = Own(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "ForgeSkin colour" });
        texture.SetPixel(0, 0, color);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }

    /// <summary>
    /// Builds a child with mesh and material, no shadows, and records its renderer in _swaps with
    /// no original, so first person switches reach its material and Revert leaves its slots alone.
    /// </summary>
    public MeshFilter Child(GameObject parent, string name, Mesh mesh, Material material, float z)
    {
        var child = new GameObject(name) { layer = parent.layer };
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = new Vector3(0, 0, z);
        var filter = child.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        _swaps.Add((renderer, null, renderer.sharedMaterials));
        return filter;
    }

    /// <summary>
    /// Per-frame work for one gear, run by Tick with game time.
    /// </summary>
    private void Update(float time)
    {
        // A shot with no hit by the end of the next frame is a miss.
        if (_shotFrame >= 0 && CurrentFrame > _shotFrame + 1) ResolveShot(time);
        // The clip is read only while the first person item is wielded.
        if (_item != null && !_icon && !Remote &&
            (_screens.Count > 0 || _lowAmmo.Count > 0 || _on[(int)Format.Trigger.Empty].Count > 0) &&
            (_itemPointer == _wielded || !_firstPerson))
        {
            // Clip reading runs only for local non-icon items with screens, low ammo or Empty
            // handlers, and for first person items only while wielded; Empty fires when the clip
            // goes from above 0 to 0.
            var clip = _item.GetCurrentClip();
            if (clip == 0 && _lastClip > 0) Raise(Format.Trigger.Empty, _on[(int)Format.Trigger.Empty], time);
            _lastClip = clip;
            for (var i = 0; i < _screens.Count; i++) _screens[i].Update(clip);
            for (var i = 0; i < _lowAmmo.Count; i++)
            {
                // Low below the fraction of the clip size: clip size 30 and fraction 0.25 make any
                // clip under 7.5 low.
                var below = _clipSize > 0 && clip < _clipSize * _lowAmmo[i].Threshold;
                if (below && !_below[i])
                {
                    if (!_logged[(int)Format.Trigger.LowAmmo])
                    {
                        _logged[(int)Format.Trigger.LowAmmo] = true;
                        Info($"{_label}: event {Format.Trigger.LowAmmo} -> {_lowAmmo.Count} effects");
                    }
                    _lowAmmo[i].Cue.Start(time);
                }
                else if (!below && _below[i]) (_lowAmmo[i].Cue as MotionCue)?.Ended();
                _below[i] = below;
            }
        }
        // An ammo pickup is the reserve growing.
        if (_on[(int)Format.Trigger.AmmoPickup].Count > 0)
        {
            // The reserve is read every frame while ammo pickup handlers exist; a rise since the
            // last reading raises the trigger.
            var storage = _storage ?? Storage(out _, out _);
            if (storage != null)
            {
                var reserve = storage.GetBulletsInPack(_ammoType);
                if (_lastReserve >= 0 && reserve > _lastReserve)
                    Raise(Format.Trigger.AmmoPickup, _on[(int)Format.Trigger.AmmoPickup], time);
                _lastReserve = reserve;
            }
        }
        // Aiming ends when the hands stop aiming or no longer wield this item.
        if (_item != null && _firstPerson && _on[(int)Format.Trigger.AimEnd].Count > 0)
        {
            if (_hands == null) _hands = _item.FPItemHolder;
            // Aiming counts only while the hands aim and hold this item; a change from aiming to
            // not raises AimEnd.
            var on = _hands != null && _hands.ItemAimTrigger && Native.Field(_hands, HandsWielded) == _itemPointer;
            if (_aiming && !on) Raise(Format.Trigger.AimEnd, _on[(int)Format.Trigger.AimEnd], time);
            _aiming = on;
        }
        PollSprint(time);
        PollScan(time);
        // Layers, flashes, flickers and code effect instances update in the order they were added.
        for (var i = 0; i < _animated.Count; i++) _animated[i].Update(time);
        UpdateMotions(time);
        UpdateCodeEffects(time);
        // One mip chain per modified target, however many layers wrote it this frame.
        for (var i = 0; i < _targets.Count; i++)
        {
            // Mips are rebuilt once per dirty target however many draws marked it this frame.
            var target = _targets[i];
            if (!target.Dirty) continue;
            target.Dirty = false;
            target.Texture.GenerateMips();
        }
    }

    /// <summary>
    /// Registers a motion cue for each trigger in the table; remote gear skips triggers it never
    /// hears.
    /// </summary>
    private void Listen(Format.MotionTable table)
    {
        foreach (var (trigger, seconds) in table.Cues())
            if (!Remote || RemoteTriggers.Contains(trigger))
                On(trigger, new MotionCue(table, trigger, seconds), seconds);
    }

    private readonly Dictionary<string, Material[]> _attachmentGlows = new();

    /// <summary>Records an attachment's glowing surfaces for colour motions and starts its own motions.</summary>
    private void AddMotions(Format.Attachment a, Transform root, List<Material> glowing)
    {
        _attachmentGlows[a.Id] = [.. glowing];
        if (a.Motions is not { Count: > 0 } motions || _icon) return;
        var table = new Format.MotionTable(motions, Time.time);
        _motions.Add(new AttachmentMotion(table, root));
        Listen(table);
        Info($"{_label}: attachment {a.Id} motions: " +
             string.Join(", ", motions.Select(m => $"{m.Action} on {m.Trigger}" + (m.Hold ? " held" : "") + $" {m.Play}")));
    }

    /// <summary>
    /// Builds colour motions from the document grouped by target, resolving each target to glowing
    /// materials: an emissive material, an attachment's glows, or a player colour's emissive slots.
    /// Targets that resolve to nothing are reported and skipped; the count of motions built is
    /// returned.
    /// </summary>
    private int AddColourMotions(Format.SkinDocument doc)
    {
        if (doc.Motions is not { Count: > 0 }) return 0;
        if (_icon) return 0;
        var painted = 0;
        foreach (var (of, target, motions) in Format.Motions.ByTarget(doc.Motions))
        {
            var resolved = new List<Material>();
            switch (of)
            {
                case Format.MotionColourOf.Emissive:
                    Emissive(target);
                    break;
                case Format.MotionColourOf.Attachment
                    when _hiddenBySetting.Contains(target):
                    Info($"{_label}: colour motion on attachment {target}: skipped, hidden by the " +
                         "player's settings");
                    break;
                case Format.MotionColourOf.Attachment:
                    if (_attachmentGlows.TryGetValue(target, out var glows) && glows.Length > 0)
                        resolved.AddRange(glows);
                    else Why("attachment " + target + " is hidden or has no glowing surface");
                    break;
                case Format.MotionColourOf.Player:
                    // Only an emissive slot can take a colour motion; the others are reported.
                    foreach (var slot in doc.PlayerColors?.Find(c => c.Id == target)?.Slots ?? [])
                        if (slot.Kind == Format.ColorSlotKind.Emissive) Emissive(slot.Target);
                        else Why(slot.Kind switch
                        {
                            Format.ColorSlotKind.Tint => "the tint of " + slot.Target +
                                " is multiplied into its picture (the gear shader has no colour property)",
                            Format.ColorSlotKind.AttachmentColor => "the colour of attachment " + slot.Target +
                                " is its picture or a one-texel picture",
                            Format.ColorSlotKind.EffectColor => "the flash colour of attachment " + slot.Target +
                                " is set when the flash is built",
                            _ => $"the {slot.Kind} of {slot.Target} is drawn into the screen's pictures",
                        });
                    break;
            }
            void Emissive(string name)
            {
                // Looks are found by override material name; one not built, or without a glow
                // colour, is reported.
                var look = _looks.FirstOrDefault(l => l.Key.Material == name).Value;
                if (look == null) { Why("material " + name + " is on no renderer of this gear"); return; }
                if (!look.HasProperty(EmissiveColor))
                {
                    Why($"material {name} ({look.shader.name}) has no glow colour");
                    return;
                }
                resolved.Add(look);
            }
            void Why(string why) => Fail("skin-motion-colour-skipped",
                $"skin {doc.Id}: colour motion on {of} {target}: {why}; it keeps its colour");
            if (resolved.Count == 0) continue;
            var table = new Format.MotionTable(motions, Time.time);
            // Duplicates are removed, so a material named twice is driven once.
            _motions.Add(new ColourMotion(table, [.. resolved.Distinct()]));
            Listen(table);
            painted++;
            Info($"{_label}: colour motion on {of} {target}: {motions.Count} rows on {resolved.Count} materials");
        }
        return painted;
    }

    private void UpdateMotions(float time)
    {
        // Motions do not advance while the gear is not held.
        if (_motions.Count == 0 || !FxHeld()) return;
        for (var i = 0; i < _motions.Count; i++) _motions[i].Update(time);
    }

    private void ReleaseMotions()
    {
        _motions.Clear();
        _attachmentGlows.Clear();
    }

    private bool _scanRecharging;

    private const string ZoomKey = "ForgeSkin.Sight";
    private const string LensName = "ForgeSkin sight:lens";
    private uint _lensStyle;

    // A scanner's recharge starting while it is wielded is a scan, raised as Fire.
    private void PollScan(float time)
    {
        // Only a local first person scanner with Fire handlers is polled; a recharge that starts
        // while wielded raises Fire once.
        if (_scanner == null || !_firstPerson || Remote || _on[(int)Format.Trigger.Fire].Count == 0) return;
        var recharging = _scanner.m_recharging;
        var wielded = _itemPointer == _wielded;
        if (recharging && !_scanRecharging && wielded)
            Raise(Format.Trigger.Fire, _on[(int)Format.Trigger.Fire], time);
        _scanRecharging = recharging;
    }

    // The lens of the sight part named by the skin's style, copied; while that part
    // loads, the gear is refreshed once it is in.
    private Material SightLook(Skin skin, Format.SkinDocument doc)
    {
        // A sight style's lens is copied once it has loaded; while loading, _lensStyle makes
        // LensesSettled refresh the gear, and a failed load is reported and gives no lens.
        var sight = doc.Sight;
        if (sight is not { Lens: not null, Style: { } style }) return null;
        var lenses = ForgeVisual.SightLenses.Of(style);
        if (lenses.State == ForgeVisual.SightLensState.Loading)
        {
            _lensStyle = style;
            Info($"{_label}: sight lens in the style of sight part {style} is loading; " +
                 "the skin goes on again when it is in");
            return null;
        }
        if (lenses.State == ForgeVisual.SightLensState.Failed)
        {
            Fail("skin-sight-skipped", $"{_label}: sight part {style} lends no lens ({lenses.Failure}); " +
                                       "the skin's lens is left out");
            return null;
        }
        var look = Own(ForgeVisual.SightLenses.Copy(lenses, LensName));
        var over = doc.Materials.Find(m => m.Material == "sight:lens");
        // The lens override's reticles are drawn onto the copy.
        if (over != null) Reticles(skin, look, over);
        return look;
    }

    private void PlaceLens(Format.SightLens lens, Material look)
    {
        // A lens on an attachment was placed with the attachment.
        if (lens.Attachment != null) return;
        // The lens goes under the named part and path; a missing node is reported and the lens
        // left out.
        var part = PartObject(lens.Part);
        var node = part == null ? null
            : lens.Path == null ? part.transform : part.transform.Find(lens.Path);
        if (node == null)
        {
            const string bad = "skin-sight-skipped";
            Fail(bad, $"{_label}: sight lens: no node {lens.Part}/{lens.Path ?? "."}; the skin's lens is left out");
            return;
        }
        if (lens.Size is { } size)
        {
            // A pane of the given size placed under the node.
            var (position, rotation) = (lens.Position ?? new float[3], lens.Rotation ?? new float[3]);
            // A sized lens becomes a pane under the node, owned and recorded as an attachment root
            // and a created renderer.
            var pane = ForgeVisual.SightLenses.Pane(node, new(position[0], position[1], position[2]),
                Quaternion.Euler(rotation[0], rotation[1], rotation[2]), new(size[0], size[1]),
                look, LensName);
            var shell = Own(pane.gameObject);
            _roots.Add((shell, "sight lens", look));
            _swaps.Add((pane, null, pane.sharedMaterials));
            if (_icon) ForgeUI.GearIcons.Unframed(shell);
            Info($"{_label}: sight lens pane {size[0]} x {size[1]} m under {lens.Part}/{lens.Path ?? "."}");
            return;
        }
        // Otherwise the node's own model takes the lens in every slot.
        var renderer = node.GetComponent<Renderer>();
        // Without a size the node's own renderer takes the lens in every slot, which needs a mesh
        // there.
        if (renderer == null || MeshOf(renderer) == null)
        {
            const string bad = "skin-sight-skipped";
            Fail(bad, $"{_label}: sight lens: {lens.Part}/{lens.Path ?? "."} has no model of its " +
                                  "own; the skin's lens is left out");
            return;
        }
        // An existing swap entry is reused so Revert restores the game's materials; game materials
        // still shown are held before being covered.
        var index = _swaps.FindIndex(s => s.Renderer == renderer);
        var original = index >= 0 ? _swaps[index].Original : renderer.sharedMaterials;
        var current = index >= 0 ? _swaps[index].Current : renderer.sharedMaterials;
        for (var i = 0; i < current.Length; i++)
        {
            if (original != null && current[i] == original[i] && current[i] != null)
                Hold(current[i]);
            current[i] = look;
        }
        renderer.sharedMaterials = current;
        if (index < 0) _swaps.Add((renderer, original, current));
        Info($"{_label}: sight lens on {lens.Part}/{lens.Path ?? "."} ({current.Length} slots)");
    }

    /// <summary>The aim zoom of the sight part the skin names, worn by the local first person gun while wielded.</summary>
    private void SightZoom(Format.SkinDocument doc)
    {
        // Zoom comes only from the named sight part, only for the local first person gun on a
        // holder, and is worn now if the gun is wielded.
        _zoomItem = _zoomWorld = 0;
        if (doc.Sight?.Zoom is not { } id || _item == null || _holder == null || _icon || Remote ||
            !_item.m_isFirstPerson) return;
        var zoom = GameData.GameDataBlockBase<GameData.GearSightPartDataBlock>.GetBlock(id)?.SightProperties;
        if (zoom == null || zoom.GearFovZoom <= 0 && zoom.WorldFovZoom <= 0)
        {
            Fail("skin-sight-skipped", $"{_label}: sight part {id} " +
                                       $"{(zoom == null ? "is not in the game" : "has no zoom of its own")}; " +
                                       "the gun keeps its own zoom");
            return;
        }
        _zoomItem = Math.Max(0, zoom.GearFovZoom);
        _zoomWorld = Math.Max(0, zoom.WorldFovZoom);
        Info($"{_label}: aim zoom of sight part {id}: item {_zoomItem}, world {_zoomWorld}");
        if (_itemPointer == _wielded) WearZoom();
    }

    private void WearZoom()
    {
        // Nothing is worn when both zooms are 0.
        if ((_zoomItem == 0 && _zoomWorld == 0) || _item == null) return;
        ForgeVisual.HeldSettings.Wear(_item, ZoomKey, null, _zoomItem, _zoomWorld);
        _zoomWorn = true;
    }

    private void TakeOffZoom()
    {
        // Restores the held settings once per wear, and only while the item still exists.
        if (!_zoomWorn) return;
        _zoomWorn = false;
        if (_item != null && !_item.WasCollected) ForgeVisual.HeldSettings.Restore(_item);
    }

    /// <summary>
    /// Refresh runs Revert, which clears _lensStyle, so each gear is refreshed once after its lens
    /// stops loading.
    /// </summary>
    private static void LensesSettled(float now)
    {
        // A gear waiting on a sight part's lens is refreshed once the part is no longer loading.
        foreach (var gear in Live)
            if (gear._lensStyle != 0 &&
                ForgeVisual.SightLenses.Of(gear._lensStyle).State != ForgeVisual.SightLensState.Loading)
                gear.Refresh(now);
    }

    public static void FpsRenderingBefore(GameObject go)
    {
        // Records what our swapped renderers show before the game switches first
        // person rendering, so TakeBack can tell what the game changed.
        if (_syncing || Live.Count == 0) return;
        // Only gear whose root contains the switched object or sits under it records its
        // renderers.
        _before.Clear();
        var target = go.transform;
        foreach (var gear in Live)
        {
            if (gear._root == null) continue;
            if (!(gear._root.transform.IsChildOf(target) || target.IsChildOf(gear._root.transform))) continue;
            gear.Snapshot(target);
        }
    }

    private static readonly List<(Renderer Renderer, Il2CppReferenceArray<Material> Before)> _before = [];

    /// <summary>
    /// Records what our swapped renderers under the target show now.
    /// </summary>
    private void Snapshot(Transform target)
    {
        foreach (var (renderer, _, _) in _swaps)
            if (renderer != null && renderer.transform.IsChildOf(target)) _before.Add((renderer, renderer.sharedMaterials));
    }

    /// <summary>
    /// After the game switches first person rendering on an object, each related gear takes the new
    /// state and takes back slots the game replaced; attachments hung outside the object are
    /// switched the same way. The snapshot is cleared afterwards.
    /// </summary>
    public static void FpsRenderingSet(GameObject go, bool enable)
    {
        if (_syncing || Live.Count == 0) return;
        _syncing = true;
        try
        {
            var target = go.transform;
            foreach (var gear in Live)
            {
                if (gear._root == null) continue;
                if (!(gear._root.transform.IsChildOf(target) || target.IsChildOf(gear._root.transform))) continue;
                // Remembered so later looks and revert copies take the same state.
                gear._fps = enable;
                gear.TakeBack(target, enable);
                foreach (var (shell, _, _) in gear._roots)
                {
                    if (shell == null || shell.transform.IsChildOf(target)) continue;
                    // Attachments hung outside the switched object are switched with it.
                    gear.Snapshot(shell.transform);
                    Player.PlayerBackpackManager.SetFPSRendering(shell, enable);
                    gear.TakeBack(shell.transform, enable);
                }
            }
        }
        catch (Exception ex) { Fail("skin-fps-sync-failed", $"first-person rendering sync: {ex.Message}", ex); }
        finally { _syncing = false; _before.Clear(); }
    }

    /// <summary>After the game switched first person rendering: our materials take the new state, and a
    /// copy the game put in place of one of ours is destroyed and ours put back.</summary>
    private void TakeBack(Transform target, bool enable)
    {
        foreach (var (renderer, original, current) in _swaps)
        {
            if (renderer == null || !renderer.transform.IsChildOf(target)) continue;
            var shown = renderer.sharedMaterials;
            Il2CppReferenceArray<Material> before = null;
            foreach (var (other, mats) in _before) if (other == renderer) before = mats;
            var changed = false;
            for (var i = 0; i < current.Length; i++)
            {
                // Slots still showing the game's material are left to the game.
                if (original != null && current[i] == original[i]) continue;
                ForgeVisual.LitMaterial.SetFirstPerson(current[i], enable);
                if (i >= shown.Length || shown[i] == current[i]) continue;
                var theirs = shown[i];
                if (before == null || i >= before.Length || !ReferenceEquals(before[i], current[i]))
                    Fail("skin-material-yielded",
                        $"{_label}: {renderer.name}[{i}] holds {Describe(theirs)}, which the game's " +
                        "call did not take from ours; it is left in place");
                else
                {
                    Info($"{_label}: fps rendering {enable}: {renderer.name}[{i}] was given {Describe(theirs)}, ours {Describe(current[i])} put back");
                    if (theirs != null) Object.Destroy(theirs);
                    shown[i] = current[i];
                    changed = true;
                }
            }
            if (changed) renderer.sharedMaterials = shown;
        }
    }

    /// <summary>
    /// Each attachment root is set to its anchor's layer, recursively.
    /// </summary>
    private void SyncLayers()
    {
        foreach (var (shell, _, _) in _roots)
            if (shell != null && shell.transform.parent != null)
                ForgeVisual.Models.SetLayer(shell.transform, shell.transform.parent.gameObject.layer);
    }

    private bool _equipped;

    /// <summary>
    /// Every equip rewrites the part poses and wears the sight's zoom; the first one
    /// also logs the poses and attachments.
    /// </summary>
    private void Equipped()
    {
        // Layers are synced and poses written on every equip; the first equip also logs.
        SyncLayers();
        var first = !_equipped;
        _equipped = true;
        // The game can reset parts as it shows them, so the poses are written again.
        foreach (var pose in _poses)
        {
            if (first)
                Info($"{_label}: pose at first wield before rewrite {pose.Describe()}");
            pose.Write();
        }
        if (first) LogAttachments();
        // The zoom is worn on each equip and taken off on unequip.
        WearZoom();
    }

    /// <summary>
    /// Logs each attachment root's place in camera space, how squarely it faces the camera, its
    /// bounds, renderers, layers and template; position and facing are 0 without a camera.
    /// </summary>
    private void LogAttachments()
    {
        var camera = !ForgeCore.NativeObjects.Gone(_camera) ? _camera : Player.PlayerManager.GetLocalPlayerAgent()?.FPSCamera?.transform;
        foreach (var (shell, id, template) in _roots)
        {
            if (shell == null) continue;
            var bounds = new Bounds(shell.transform.position, Vector3.zero);
            var count = 0;
            foreach (var r in shell.GetComponentsInChildren<Renderer>(true)) { bounds.Encapsulate(r.bounds); count++; }
            var local = camera != null ? camera.InverseTransformPoint(shell.transform.position) : Vector3.zero;
            // 1 when the root's back axis points straight at the camera, -1 when its front does.
            var facing = camera != null ? Vector3.Dot(-shell.transform.forward, (camera.position - shell.transform.position).normalized) : 0f;
            Info($"{_label}: attachment {id} at camera-local {Vec(local)}, facing camera {facing.ToString("0.00", CultureInfo.InvariantCulture)}, bounds size {Vec(bounds.size)}, {count} renderers, layer {shell.layer} (anchor {shell.transform.parent?.gameObject.layer}), " +
                 $"active {shell.activeInHierarchy}, " +
                 $"scale {Vec(shell.transform.lossyScale)}, template {template.name} / {template.shader.name}, fps {template.IsKeywordEnabled("ENABLE_FPS_RENDERING")}");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeSkin.Plugin;

using static ForgeSkinPlugin;

internal sealed partial class SkinnedGear
{
    static SkinnedGear()
    {
        // The four gear slots of a backpack, in the order the look on the wire lists them.
        GearSlots =
        [
            Player.InventorySlot.GearStandard, Player.InventorySlot.GearSpecial,
            Player.InventorySlot.GearClass, Player.InventorySlot.GearMelee,
        ];
        // The part objects of a gear, by the names the format uses.
        Parts =
        [
            ("receiver", h => h.ReceiverPart), ("front", h => h.FrontPart), ("stock", h => h.StockPart),
            ("sight", h => h.SightPart), ("mag", h => h.MagPart), ("flashlight", h => h.FlashlightPart),
            ("handle", h => h.HandlePart), ("head", h => h.HeadPart), ("neck", h => h.NeckPart),
            ("pommel", h => h.PommelPart), ("delivery", h => h.DeliveryPart), ("payload", h => h.PayloadPart),
            ("screen", h => h.ScreenPart),
        ];
        // What the engine appends to a copied object's name: "Gun (Instance) (Instance)" is "Gun",
        // and so are "Gun(Clone)" and the mesh copy "Gun Instance".
        CopySuffix = new Regex(@"(\s*\((Instance|Clone)\)|\s+Instance)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // The events a teammate's gear can be told of: their shots, the item they take out or put
        // away, and their going down and coming back.
        RemoteTriggers =
        [
            Format.Trigger.Fire, Format.Trigger.Equip, Format.Trigger.Unequip,
            Format.Trigger.Downed, Format.Trigger.Revived,
        ];
        // Read straight from the engine's objects every frame.
        HandsWielded = Offset<FirstPersonItemHolder>("WieldedItem");
        HealthField = Offset<Dam_PlayerDamageBase>("Health");
        HealthMaxField = Offset<Dam_PlayerDamageBase>("HealthMax");
        WieldedGetter = Native.Method(typeof(PlayerInventoryBase)
            .GetProperty(nameof(PlayerInventoryBase.WieldedItem))!.GetMethod!);
    }

    // A field's byte offset in the engine's object of class T.
    private static int Offset<T>(string field) =>
        (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(Il2CppClassPointerStore<T>.NativeClassPtr, field));

    /// <summary>The item the last hit this player sent came from; kills and hits are credited to it.</summary>
    private static nint Credited => _hitBy;

    /// <summary>Whether the agent is the local player.</summary>
    public static bool IsLocal(Player.PlayerAgent agent) =>
        agent != null && (agent.Pointer == _local || agent.Owner is { IsLocal: true });

    /// <summary>Finds the local player's inventory once it is there (again), then reads the item in their hands.</summary>
    private static void PollWielded(float time)
    {
        if (ForgeCore.NativeObjects.Gone(_inventory))
        {
            var agent = Player.PlayerManager.GetLocalPlayerAgent();
            if (agent?.Inventory == null) return;
            _local = agent.Pointer;
            _inventory = agent.Inventory;
            // The override of the wielded getter for the inventory's own class, resolved once.
            _wieldedOverride = Native.Virtual(_inventory, WieldedGetter);
            _playerDamage = agent.Damage;
            // The new damage base's first reading is no hit taken.
            _lastHealth = -1;
        }
        var wielded = Wielded();
        if (wielded == _wielded) return;
        _wielded = wielded;
        if (Logging) Info($"wielding {WieldedKey() ?? "an item no gear tracks"}");
    }

    /// <summary>The skin key of the item in the local player's hands, worked out once per item.</summary>
    private static string WieldedKey()
    {
        if (_keyOfPointer == _wielded && _wieldedKey != null) return _wieldedKey;
        _keyOfPointer = _wielded;
        _wieldedKey = null;
        foreach (var gear in Live)
            if (gear._itemPointer == _wielded && !gear.Remote && gear._key.Length > 0)
                return _wieldedKey = gear._key;
        return null;
    }

    /// <summary>Whether the gear is in hand now: its code effects draw and its motions and charm move
    /// only then.</summary>
    private bool FxHeld()
    {
        // An icon or an item in the level never is; a stand-in's item is held while it is dressed; a
        // menu model is on show.
        if (_icon || _world) return false;
        if (_dressed != null || _item == null) return true;
        if (Remote)
        {
            // The teammate's inventory answers; without one, the last item they took out.
            var held = OwnerWielded();
            if (held == IntPtr.Zero) LastHeld.TryGetValue(_ownerAgentPointer, out held);
            return held == _itemPointer;
        }
        // The local player's third person model holds a copy of the first person item, with the
        // same key.
        return _firstPerson ? _itemPointer == _wielded : _key.Length > 0 && _key == WieldedKey();
    }

    /// <summary>Whether the local player runs with this first person gear in hand.</summary>
    private void PollSprint(float time)
    {
        if (!_firstPerson || Remote || _icon) return;
        var sprinting = _itemPointer == _wielded && ForgeCore.Players.Local is { } agent &&
                        ForgeCore.Players.Motion(agent) == ForgeCore.PlayerMotion.Running;
        if (sprinting == _sprinting) return;
        _sprinting = sprinting;
        Info($"{_label}: {(sprinting ? "sprinting" : "no longer sprinting")}");
    }

    /// <summary>The game switched an item's flashlight.</summary>
    public static void Flashlight(nint item, bool on)
    {
        foreach (var gear in Live)
            if (gear._itemPointer == item && gear._flashlight != on)
            {
                gear._flashlight = on;
                Info($"{gear._label}: flashlight {(on ? "on" : "off")}");
            }
    }

    /// <summary>The ammo storage this gear's rounds come from, with its ammo type and clip size; null
    /// while its owner has no backpack.</summary>
    public Player.PlayerAmmoStorage Storage(out Player.AmmoType type, out int clipSize)
    {
        if (_storage == null && _item != null)
        {
            // The local player's reserves for local gear, the owner's for a teammate's.
            Player.PlayerBackpack backpack = null;
            if (!Remote) backpack = Player.PlayerBackpackManager.LocalBackpack;
            else if (_item.Owner?.Owner is { } owner) Player.PlayerBackpackManager.TryGetBackpack(owner, ref backpack);
            if (backpack?.AmmoStorage != null)
            {
                _storage = backpack.AmmoStorage;
                _ammoType = Player.PlayerAmmoStorage.GetAmmoTypeFromSlot(
                    _item.ItemDataBlock?.inventorySlot ?? Player.InventorySlot.None);
                // The clip size is set up with the item, after the gear was first seen.
                _clipSize = _item.ClipSize;
            }
        }
        type = _ammoType;
        clipSize = _clipSize;
        return _storage;
    }

    /// <summary>The gear's parts as boxes in its root's space, one box around each part's drawn
    /// models, for a charm's rope to hang clear of.</summary>
    private List<(double[] Min, double[] Max)> BodyBoxes()
    {
        var root = _root.transform;
        var roots = new HashSet<nint>();
        if (_holder == null) roots.Add(root.Pointer);
        else
            foreach (var (name, _) in Parts)
                if (PartObject(name) is { } part) roots.Add(part.transform.Pointer);
        var boxes = new Dictionary<nint, (Vector3 Min, Vector3 Max)>();
        var order = new List<nint>();
        // Put away, the gear is inactive: its models are measured from their meshes, which are there either way.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Our own attachments, hidden models and renderers under no part are left out.
            var owner = Owner(renderer.transform, roots);
            if (owner == IntPtr.Zero || !renderer.enabled || MeshOf(renderer) is not { } mesh) continue;
            var bounds = mesh.bounds;
            for (var i = 0; i < 8; i++)
            {
                var corner = root.InverseTransformPoint(renderer.transform.TransformPoint(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                if (!boxes.TryGetValue(owner, out var box))
                {
                    order.Add(owner);
                    box = (corner, corner);
                }
                boxes[owner] = (Vector3.Min(box.Min, corner), Vector3.Max(box.Max, corner));
            }
        }
        var list = new List<(double[] Min, double[] Max)>();
        foreach (var owner in order)
        {
            var (min, max) = boxes[owner];
            list.Add((new double[] { min.x, min.y, min.z }, new double[] { max.x, max.y, max.z }));
        }
        return list;
    }

    /// <summary>Swings the charms of every gear in hand, once a frame however many cameras draw it.</summary>
    private static void StepCharms()
    {
        var frame = Time.frameCount;
        if (frame == _charmFrame) return;
        _charmFrame = frame;
        var time = ForgeCore.Frame.GameTime;
        foreach (var gear in Live)
        {
            if (gear._charms.Count == 0 || gear._root == null || !gear.FxHeld()) continue;
            if (ForgeCore.NativeObjects.Gone(gear._camera))
                gear._camera = Player.PlayerManager.GetLocalPlayerAgent()?.FPSCamera?.transform;
            // The rope is carried along with the player's view, so only the gun's swing against it
            // moves the charm.
            var body = gear._camera != null ? gear._camera.position : gear._root.transform.position;
            foreach (var charm in gear._charms) charm.Update(time, body);
        }
    }

    /// <summary>This player's hit as announced: the credited item hears a kill or a hit.</summary>
    public static void Predicted(bool kill, float damage, uint? enemy) =>
        Event(Credited, kill ? Format.Trigger.Kill : Format.Trigger.Hit, damage, enemy);

    /// <summary>The hit as applied differs from its announcement: a kill or hit the announcement missed
    /// is heard now; the rest only corrects the counters.</summary>
    public static void Corrected(float damageDelta, int killDelta, bool showKill, bool showHit, uint? enemy)
    {
        var item = Credited;
        if (showKill || showHit)
        {
            Event(item, showKill ? Format.Trigger.Kill : Format.Trigger.Hit, damageDelta, enemy);
            if (showKill) killDelta--;
            damageDelta = 0;
        }
        if (killDelta == 0 && damageDelta == 0) return;
        foreach (var gear in Live)
            if (gear._itemPointer == item)
            {
                gear.Kills += killDelta;
                gear.Damage += damageDelta;
            }
    }

    /// <summary>The local player went down or was revived: their gear hears it.</summary>
    public static void PlayerState(Format.Trigger trigger)
    {
        try
        {
            var time = Time.time;
            for (var i = 0; i < Live.Count; i++)
                if (!Live[i].Remote && !Live[i]._icon && Live[i]._item != null) Live[i].Hear(trigger, time, 0, null);
        }
        catch (Exception ex) { Fail("skin-event-failed", $"player {trigger}: {ex.Message}", ex); }
    }

    /// <summary>A teammate went down or was revived: the gear they carry hears it.</summary>
    public static void RemoteState(Player.PlayerAgent agent, Format.Trigger trigger)
    {
        // The local player's own state arrives through PlayerState.
        if (agent == null || IsLocal(agent)) return;
        try
        {
            var pointer = agent.Pointer;
            for (var i = 0; i < Live.Count; i++)
                if (Live[i].Remote && Live[i]._ownerAgentPointer == pointer)
                    Live[i].Hear(trigger, ForgeCore.Frame.GameTime, 0, null);
        }
        catch (Exception ex) { Fail("skin-event-failed", $"teammate's {trigger}: {ex.Message}", ex); }
    }
}

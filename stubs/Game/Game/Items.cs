// Stand-in for the game's item types in its global namespace: Item, ItemEquippable (an item held in hand, with
// its clip, owner, gear parts and data block), ItemMode, ISyncedItem, the casing data, placed sentries.
// Methods the plug-in or the framework patch are real, non-inlined methods that do the game's part.
using System.Runtime.CompilerServices;
using Gear;
using GameData;
using Player;
using UnityEngine;

public enum ItemMode { Pickup }

/// <summary>An item as the network syncs it. The game's interface; here the base of Item, so the item itself is
/// handed where the game hands its synced item.</summary>
public class ISyncedItem : MonoBehaviour
{
}

public class Item : ISyncedItem
{
    public string PublicName;
    public ItemDataBlock ItemDataBlock;

    /// <summary>The game makes an item from its data block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(ItemDataBlock data)
    {
        ItemDataBlock = data;
        PublicName = data?.publicName ?? "";
    }
}

public sealed class ShellCasingData : Il2CppSystem.Object
{
    public ShellTypes ShellCasingType;
}

public class ItemEquippable : Item
{
    public GearPartHolder GearPartHolder;
    public bool m_isFirstPerson;
    public PlayerAgent Owner;
    public FirstPersonItemHolder FPItemHolder;
    public int ClipSize;
    public int m_clip;
    public bool m_isReloading;
    public ShellCasingData ShellCasingData;

    public virtual bool IsReloading => m_isReloading;

    public int GetCurrentClip() => m_clip;

    /// <summary>The game's part once the gear parts are built: the item takes its clip size and layer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnGearSpawnComplete()
    {
        if (ItemDataBlock != null) ClipSize = ItemDataBlock.ClipSize;
        m_clip = ClipSize;
        SetItemLayer(m_isFirstPerson ? FirstPersonItemHolder.FirstPersonLayer : 0);
    }

    /// <summary>The same for a teammate's synced (third-person) copy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnSyncedGearSpawnComplete()
    {
        if (ItemDataBlock != null) ClipSize = ItemDataBlock.ClipSize;
        m_clip = ClipSize;
        SetItemLayer(0);
    }

    /// <summary>The player asks to reload: a reload starts unless one runs or the clip is full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryTriggerReloadAnimationSequence()
    {
        if (m_isReloading || m_clip >= ClipSize) return false;
        m_isReloading = true;
        return true;
    }

    /// <summary>The reload finished: the clip is full again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnReloaded()
    {
        m_isReloading = false;
        m_clip = ClipSize;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetFlashlightEnabled(bool enabled) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetItemLayer(int layer)
    {
        foreach (var t in gameObject.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnWield()
    {
        gameObject.SetActive(true);
        TriggerEquipAnimationSequence();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnUnWield()
    {
        m_isReloading = false;
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TriggerFireAnimationSequence() { if (FPItemHolder != null) FPItemHolder.m_sequence = "fire"; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TriggerEquipAnimationSequence() { if (FPItemHolder != null) FPItemHolder.m_sequence = "equip"; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TriggerAimAnimationSequence() { if (FPItemHolder != null) FPItemHolder.m_sequence = "aim"; }
}

/// <summary>A sentry gun standing where it was placed.</summary>
public class SentryGunInstance : Item
{
}

/// <summary>Spawns the level's items (pickups, placed items) and announces each.</summary>
public static class ItemSpawnManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnItemSpawned(Item item, uint id, ItemMode mode) => item.gameObject.SetActive(true);
}

/// <summary>Takes the level back to its last checkpoint.</summary>
public static class CheckpointManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReloadCheckpoint() { }
}

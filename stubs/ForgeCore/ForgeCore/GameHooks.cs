// Stand-in for ForgeCore's catalogue of game hook points (GameHooks): each member is a Bracket on one method of
// the stand-in game, with the call value the handlers get.
using Agents;
using Gear;
using Player;

namespace ForgeCore;

/// <summary>An item spawned in the level.</summary>
public readonly record struct ItemSpawn(Item Item, uint Id, ItemMode Mode);

/// <summary>Damage a player's damage base receives.</summary>
public readonly record struct PlayerHit(Dam_PlayerDamageBase Receiver, float Damage);


public static class GameHooks
{
    private static Bracket<T> On<T>(string module, string type, string method, Func<object?, object?[], T> call) =>
        new("GameHooks." + module, type, method, call);

    private static Bracket<T> Self<T>(string module, string type, string method) where T : class =>
        On(module, type, method, (instance, _) => (T)instance!);

    public static readonly Bracket<GearPartHolder> GearPartsSpawned =
        Self<GearPartHolder>(nameof(GearPartsSpawned), "GearPartHolder", "OnAllPartsSpawned");

    public static readonly Bracket<(object Target, PlayerAgent? Sender, float Damage)> EnemyHitSent =
        On(nameof(EnemyHitSent), "Dam_EnemyDamageBase", "BulletDamage", EnemyCall);

    /// <summary>The same game call seen from the receiving enemy; Combat's source.</summary>
    public static readonly Bracket<(object Target, PlayerAgent? Sender, float Damage)> EnemyDamageReceived =
        On(nameof(EnemyDamageReceived), "Dam_EnemyDamageBase", "BulletDamage", EnemyCall);

    public static readonly Bracket<ItemEquippable> ReloadTriggered =
        Self<ItemEquippable>(nameof(ReloadTriggered), "ItemEquippable", "TryTriggerReloadAnimationSequence");

    public static readonly Bracket<ItemEquippable> ReloadDone =
        Self<ItemEquippable>(nameof(ReloadDone), "ItemEquippable", "OnReloaded");

    public static readonly Bracket<BWA_Auto> AutoDryFired = Self<BWA_Auto>(nameof(AutoDryFired), "BWA_Auto", "OnDryFire");

    public static readonly Bracket<BWA_Semi> SemiDryFired = Self<BWA_Semi>(nameof(SemiDryFired), "BWA_Semi", "OnDryFire");

    public static readonly Bracket<ItemEquippable> ItemUnwielded =
        Self<ItemEquippable>(nameof(ItemUnwielded), "ItemEquippable", "OnUnWield");

    public static readonly Bracket<BulletWeapon> BulletWeaponUnwielded =
        Self<BulletWeapon>(nameof(BulletWeaponUnwielded), "BulletWeapon", "OnUnWield");

    public static readonly Bracket<(ItemEquippable Item, bool On)> FlashlightSet =
        On(nameof(FlashlightSet), "ItemEquippable", "SetFlashlightEnabled", (i, a) => ((ItemEquippable)i!, (bool)a[0]!));

    public static readonly Bracket<ItemEquippable> GlueBurstFired = Self<ItemEquippable>(nameof(GlueBurstFired), "GlueGun", "FireBurst");

    public static readonly Bracket<ItemEquippable> ThrowableThrown = Self<ItemEquippable>(nameof(ThrowableThrown), "ThrowingWeapon", "Throw");

    public static readonly Bracket<ItemEquippable> ResourcePackApplied =
        Self<ItemEquippable>(nameof(ResourcePackApplied), "ResourcePackFirstPerson", "ApplyPack");

    public static readonly Bracket<ItemEquippable> GearSpawnCompleted =
        Self<ItemEquippable>(nameof(GearSpawnCompleted), "ItemEquippable", "OnGearSpawnComplete");

    public static readonly Bracket<ItemEquippable> SyncedGearSpawnCompleted =
        Self<ItemEquippable>(nameof(SyncedGearSpawnCompleted), "ItemEquippable", "OnSyncedGearSpawnComplete");

    public static readonly Bracket<PLOC_Base> PlayerRevived = Self<PLOC_Base>(nameof(PlayerRevived), "PLOC_Downed", "CommonExit");

    public static readonly Bracket<Dam_SyncedDamageBase> HealthSetReceived =
        Self<Dam_SyncedDamageBase>(nameof(HealthSetReceived), "Dam_SyncedDamageBase", "ReceiveSetHealth");

    public static readonly Bracket<ItemSpawn> ItemSpawned =
        On(nameof(ItemSpawned), "ItemSpawnManager", "OnItemSpawned", (_, a) => new ItemSpawn((Item)a[0]!, (uint)a[1]!, (ItemMode)a[2]!));

    public static readonly Bracket<object?> PlayerManagerSpawned = On<object?>(nameof(PlayerManagerSpawned), "PlayerManager", "OnSpawned", (i, _) => i);

    public static readonly Bracket<FirstPersonItemHolder> FirstPersonHolderLateUpdate =
        Self<FirstPersonItemHolder>(nameof(FirstPersonHolderLateUpdate), "FirstPersonItemHolder", "LateUpdate");

    public static readonly Bracket<FPS_Render> FirstPersonRender = Self<FPS_Render>(nameof(FirstPersonRender), "FPS_Render", "OnPreCull");

    public static readonly Bracket<PlayerHit> PlayerReceived =
        On(nameof(PlayerReceived), "Dam_PlayerDamageBase", "ReceiveDamage", (i, a) => new PlayerHit((Dam_PlayerDamageBase)i!, (float)a[0]!));

    internal static readonly Bracket<object?> CheckpointReloaded = On<object?>(nameof(CheckpointReloaded), "CheckpointManager", "ReloadCheckpoint", (i, _) => i);

    // A bullet hit on an enemy: the enemy's damage base, the player who shot, the damage.
    private static (object Target, PlayerAgent? Sender, float Damage) EnemyCall(object? instance, object?[] args) =>
        (instance!, args[1] as PlayerAgent, (float)args[0]!);

    /// <summary>Teammates' guns firing (their synced copies).</summary>
    public static class Fire
    {
        public static readonly Bracket<BulletWeapon> BulletWeaponSynced = Self<BulletWeapon>("Fire." + nameof(BulletWeaponSynced), "BulletWeaponSynced", "Fire");

        public static readonly Bracket<BulletWeapon> ShotgunSynced = Self<BulletWeapon>("Fire." + nameof(ShotgunSynced), "ShotgunSynced", "Fire");
    }
}

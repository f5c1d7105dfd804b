/*
 * Routes game and engine events to SkinnedGear, and a few to Looks, Characters and Inspect, so
 * skinned gear can react to firing, reloading, equipping, aiming, placing, dry fire, flashlight
 * use, player state and gear spawning. SharedHooks.Subscribe registers callbacks on ForgeCore hook
 * brackets and game events. Each bracket registration goes through On, which reports a failure
 * through ForgeSkinPlugin.Fail instead of throwing, so the registrations after it still run. The
 * Harmony patch classes below add postfixes, and for one class a prefix too, to game methods. Most
 * of them pass the instance's native pointer and a Trigger to SkinnedGear.Event.
 */
namespace ForgeSkin.Plugin;
using System;
using System.Linq;
using Agents;
using ForgeCore;
using ForgeSkin;
using Format;
using Gear;
using HarmonyLib;
using Player;
using UnityEngine;

internal static class SharedHooks {

    /// <summary>
    /// The Combat and GameEvents handlers are added with +=, so calling this more than once would
    /// stack duplicate handlers on those events.
    /// </summary>
    public static void Subscribe() {
        // Spawned parts are forwarded only when the holder really is a GearPartHolder native
        // object.
        On(GameHooks.GearPartsSpawned, () => GameHooks.GearPartsSpawned.After((holder, _) => {
            if (NativeObjects.Is<GearPartHolder>(holder)) { SkinnedGear.Spawned(holder); }
        }));
        // One try covers all three Combat subscriptions, so if an earlier one throws, the later
        // ones are never added and a single failure is reported.
        try {
        // The predicted start announces whether the hit may kill.
        Combat.OwnHitPredicted += hit => SkinnedGear.Predicted(hit.Kill,
            hit.Confirmable ? hit.Damage : 0f, hit.EnemyType == 0u ? null : hit.EnemyType);
        // As with the prediction, an enemy type of 0 is passed on as null. The correction carries
        // deltas, not totals.
        Combat.OwnHitCorrected += change => SkinnedGear.Corrected(change.DamageDelta, change.KillDelta,
            change.ShowKill, change.ShowHit, change.EnemyType == 0u ? null : change.EnemyType);
        // The settle step forwards only whether the hit killed; its other two values are ignored.
        Combat.OwnHitSettled += (_, killed, _) => SkinnedGear.Settled(killed);
        } catch (Exception error) { ForgeSkinPlugin.Fail("skin-hook-unavailable", "hook GameHooks.EnemyDamageReceived not installed", error); }
        // EnemyHitSent signals this player's hit before it is sent
        On(GameHooks.EnemyHitSent, () => GameHooks.EnemyHitSent.Before(call => {
            // Only hits whose sender passes IsLocal count as this player's hit.
            if (SkinnedGear.IsLocal(call.Item2)) { SkinnedGear.HitSent(); }
        }));
        // Every player's hit, bots and teammates included, adds what the enemy's health really lost.
        On(GameHooks.EnemyDamageReceived, () => GameHooks.EnemyDamageReceived.Around(
            call => ((Dam_EnemyDamageBase)call.Target).Health,
            (call, before, ran) => {
                // The before-point reads the enemy's health and the after-point subtracts its
                // current health. The loss is clamped at zero, so a rise in health never lowers
                // the total. Example: 100 then 70 adds 30, and 50 then 60 adds 0. Nothing is added
                // when the original call did not run.
                if (ran) { SkinnedGear.DamageAll += Math.Max(0f, before - ((Dam_EnemyDamageBase)call.Target).Health); }
            }
        ));
        // A reload carries its intent with it: the reloading state before the
        // call is handed on to the after-point.
        On(GameHooks.ReloadTriggered, () => GameHooks.ReloadTriggered.Around(
            item => item.IsReloading,
            (item, was, ran) => {
                // ReloadStart fires only on a false-to-true change of IsReloading across the call.
                // A call made while already reloading, or one that did not start a reload, sends
                // nothing.
                if (ran && !was && item.IsReloading) { SkinnedGear.Event(item.Pointer, Trigger.ReloadStart, 0, null); }
            }
        ));
        // ReloadEnd is sent after every completed reload call, with no state check.
        On(GameHooks.ReloadDone, () => GameHooks.ReloadDone.After((item, _) =>
            SkinnedGear.Event(item.Pointer, Trigger.ReloadEnd, 0, null)));
        On(GameHooks.AutoDryFired, () => GameHooks.AutoDryFired.After(
            (BWA_Auto action, bool _) => {
                if (action.Is<BWA_Auto>()) {
                    // A missing weapon sends IntPtr.Zero as the pointer rather than throwing.
                    SkinnedGear.Event(action.m_weapon?.Pointer ?? IntPtr.Zero, Trigger.DryFire, 0, null);
                }
            }
        ));
        // Semi carries burst too
        On(GameHooks.SemiDryFired, () => GameHooks.SemiDryFired.After(
            (BWA_Semi action, bool _) => {
                // The semi hook also fires for burst actions, so both type checks are accepted
                // here.
                if (action.Is<BWA_Semi>() || action.Is<BWA_Burst>()) {
                    SkinnedGear.Event(action.m_weapon?.Pointer ?? IntPtr.Zero, Trigger.DryFire, 0, null);
                }
            }
        ));
        On(GameHooks.ItemUnwielded, () => GameHooks.ItemUnwielded.After((item, _) =>
            SkinnedGear.Event(item.Pointer, Trigger.Unequip, 0, null)));
        // Firearms swap through BulletWeapon's own wield overrides
        On(GameHooks.BulletWeaponUnwielded, () => GameHooks.BulletWeaponUnwielded.After((item, _) =>
            SkinnedGear.Event(item.Pointer, Trigger.Unequip, 0, null)));
        // The item's pointer is forwarded along with the call's second value unchanged.
        On(GameHooks.FlashlightSet, () => GameHooks.FlashlightSet.After(
            (call, _) => SkinnedGear.Flashlight(call.Item1.Pointer, call.Item2)));
        On(GameHooks.GlueBurstFired, () => GameHooks.GlueBurstFired.After(
            (glue, _) => SkinnedGear.Event(glue.Pointer, Trigger.Fire, 0, null)));
        On(GameHooks.ThrowableThrown, () => GameHooks.ThrowableThrown.After(
            (thrown, _) => SkinnedGear.Event(thrown.Pointer, Trigger.Fire, 0, null)));
        On(GameHooks.ResourcePackApplied, () => GameHooks.ResourcePackApplied.After(
            (pack, _) => SkinnedGear.Event(pack.Pointer, Trigger.Fire, 0, null)));
        // The same Before/After pair is registered for local and synced spawn completion. Setup
        // runs before the original call and readiness after it.
        On(GameHooks.GearSpawnCompleted, () => GameHooks.GearSpawnCompleted.Before(BeforeItemSetup));
        On(GameHooks.GearSpawnCompleted, () => GameHooks.GearSpawnCompleted.After((item, _) => ItemReady(item)));
        On(GameHooks.SyncedGearSpawnCompleted, () => GameHooks.SyncedGearSpawnCompleted.Before(BeforeItemSetup));
        On(GameHooks.SyncedGearSpawnCompleted, () => GameHooks.SyncedGearSpawnCompleted.After((item, _) => ItemReady(item)));
        // A local down comes from a game event, but a revive comes from the hook below.
        GameEvents.LocalPlayerDown += () => SkinnedGear.PlayerState(Trigger.Downed);
        On(GameHooks.PlayerRevived, () => GameHooks.PlayerRevived.After((state, ran) => {
            // A revive counts only when the original ran and the state object is a downed state
            // whose owner is the local player.
            if (ran && NativeObjects.Is<PLOC_Downed>((PLOC_Base)state)
                && SkinnedGear.IsLocal(((PLOC_Downed)state).m_owner)) {
                SkinnedGear.PlayerState(Trigger.Revived);
            }
        }));
        // Synced fire from other players' bullet weapons and shotguns goes to RemoteFire, not to
        // Event.
        On(GameHooks.Fire.BulletWeaponSynced, () => GameHooks.Fire.BulletWeaponSynced.After(
            (gun, _) => SkinnedGear.RemoteFire(gun.Pointer)));
        On(GameHooks.Fire.ShotgunSynced, () => GameHooks.Fire.ShotgunSynced.After((gun, _) =>
            SkinnedGear.RemoteFire(gun.Pointer)));
        // A player's downed and saved states come from its health changes
        On(GameHooks.HealthSetReceived, () => GameHooks.HealthSetReceived.Around(
            receiver => receiver.Is<Dam_PlayerDamageBase>() ? receiver.Health : float.NaN,
            (receiver, before, ran) => {
                // The before-point returns NaN for receivers that are not player damage bases.
                // This NaN acts as the marker that skips them here.
                if (!ran || float.IsNaN(before)) { return; }
                var after = receiver.Health;
                // Only a crossing of zero health counts. Example: 10 then 0 gives Downed, 0 then
                // 25 gives Revived, and 40 then 20 sends nothing.
                if ((before > 0) != (after > 0)) {
                    // If TryCast fails, the owner is passed on as null.
                    SkinnedGear.RemoteState(receiver.TryCast<Dam_PlayerDamageBase>()?.Owner,
                        after > 0 ? Trigger.Revived : Trigger.Downed);
                }
            }
        ));
        On(GameHooks.ItemSpawned, () => GameHooks.ItemSpawned.After(
            (call, _) => SkinnedGear.ItemSpawned(call.Item, call.Id, call.Mode)));
        GameEvents.StateChanged += () => {
            // The state name is read once, and both receivers get the same value, Looks first.
            var state = GameStateManager.CurrentStateName;
            Looks.StateChanged(state);
            SkinnedGear.StateChanged(state);
        };
        On(GameHooks.PlayerManagerSpawned, () => GameHooks.PlayerManagerSpawned.After(
            (_, _) => Characters.Dirty()));
    }

    /// <summary>
    /// These two methods are public so that OverriddenGearSpawnCompleteHook can reuse the same type
    /// check and forwarding.
    /// </summary>
    public static void BeforeItemSetup(ItemEquippable item) {
        if (item.Is<ItemEquippable>()) { SkinnedGear.BeforeItemSetup(item); }
    }

    public static void ItemReady(ItemEquippable item) {
        if (item.Is<ItemEquippable>()) { SkinnedGear.ItemReady(item); }
    }

    /// <summary>
    /// TCall is only used to reach hook.Module for the failure message. The IDisposable returned by
    /// subscribe is discarded.
    /// </summary>
    static void On<TCall>(ForgeCore.Bracket<TCall> hook, Func<IDisposable> subscribe) {
        try { subscribe(); } catch (Exception error) {
            ForgeSkinPlugin.Fail("skin-hook-unavailable", $"hook {hook.Module} not installed", error);
        }
    }

}

[HarmonyPatch(typeof(ItemEquippable), "TriggerFireAnimationSequence")]
internal static class FireHook {
    static void Postfix(ItemEquippable __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Fire, 0, null);
}

// The compact player row is rebuilt when a settings save lands; the row's
// model and attachments follow
[HarmonyPatch(typeof(CellMenu.CM_PlayerLobbyBar), nameof(CellMenu.CM_PlayerLobbyBar.UpdatePlayer))]
internal static class LobbyBarHook {
    /// <summary>
    /// Only marks the character data dirty; no player argument is read.
    /// </summary>
    static void Postfix() => Characters.Dirty();
}

// Unwield is inherited, so one patch per overriding class.
[HarmonyPatch]
internal static class UnwieldHook {
    /// <summary>
    /// DeclaredMethod gives null when a class does not declare the method itself. Nulls and methods
    /// that ForgeCore.Hooks reports as unsupported are dropped, so Harmony patches only what
    /// remains.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] {
            AccessTools.DeclaredMethod(typeof(MeleeWeaponFirstPerson), "OnUnWield"),
            AccessTools.DeclaredMethod(typeof(EnemyScanner), "OnUnWield"),
            AccessTools.DeclaredMethod(typeof(GlueGun), "OnUnWield"),
            AccessTools.DeclaredMethod(typeof(MineDeployerFirstPerson), "OnUnWield"),
            AccessTools.DeclaredMethod(typeof(SentryGunFirstPerson), "OnUnWield")
        }.Where(m => m != null && ForgeCore.Hooks.Unsupported(m) == null);

    /// <summary>
    /// The Unequip event is sent first, then Inspect is told about the unwield.
    /// </summary>
    static void Postfix(ItemEquippable __instance) {
        SkinnedGear.Event(__instance.Pointer, Trigger.Unequip, 0, null);
        Inspect.Unwielded(__instance.Pointer);
    }
}

[HarmonyPatch(typeof(MeleeWeaponFirstPerson), "DoTriggerAttack")]
internal static class MeleeAttackHook {
    static void Postfix(MeleeWeaponFirstPerson __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Fire, 0, null);
}

[HarmonyPatch(typeof(MineDeployerFirstPerson), nameof(MineDeployerFirstPerson.PlaceMine))]
internal static class MinePlacedHook {
    static void Postfix(MineDeployerFirstPerson __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Fire, 0, null);
}

[HarmonyPatch]
internal static class MineSpawnedCallbackHook {
    /// <summary>
    /// With a single candidate, the filter can leave the patch with no targets at all.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] {
            AccessTools.DeclaredMethod(typeof(MineDeployerFirstPerson), "OnStickyMineSpawned")
        }.Where(m => m != null && ForgeCore.Hooks.Unsupported(m) == null);

    /// <summary>
    /// __0 is the spawned item. When it is not an Item, null is passed on to SkinnedGear.
    /// </summary>
    static void Postfix(MineDeployerFirstPerson __instance, ISyncedItem __0) {
        // SkinnedGear gets the deployer and the spawned object as an Item, or null when the object
        // is missing or is not an Item.
        if (__instance.Is<MineDeployerFirstPerson>()) {
            SkinnedGear.Placed(__instance, __0?.TryCast<Item>());
        }
    }
}

[HarmonyPatch(typeof(SentryGunFirstPerson), nameof(SentryGunFirstPerson.PlaceOnGround))]
internal static class SentryPlacedHook {
    static void Postfix(SentryGunFirstPerson __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Fire, 0, null);
}

[HarmonyPatch]
internal static class ItemUsedHook {
    /// <summary>
    /// Using a lock melter, a syringe or inserting a carried item is reported as Fire.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] {
            AccessTools.DeclaredMethod(typeof(LockMelterFirstPerson), "UseLockMelter"),
            AccessTools.DeclaredMethod(typeof(SyringeFirstPerson), "ApplySyringe"),
            AccessTools.DeclaredMethod(typeof(CarryItemEquippableFirstPerson), "InsertItem")
        }.Where(m => m != null && ForgeCore.Hooks.Unsupported(m) == null);

    static void Postfix(ItemEquippable __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Fire, 0, null);
}

[HarmonyPatch(typeof(ItemEquippable), "TriggerEquipAnimationSequence")]
internal static class EquipHook {
    static void Postfix(ItemEquippable __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Equip, 0, null);
}

[HarmonyPatch(typeof(ItemEquippable), "TriggerAimAnimationSequence")]
internal static class AimHook {
    static void Postfix(ItemEquippable __instance) =>
            SkinnedGear.Event(__instance.Pointer, Trigger.Aim, 0, null);
}

// Some equipment builds its GearPart tree by its own override instead of the
// base call, so its setup announcement never runs
[HarmonyPatch]
internal static class OverriddenGearSpawnCompleteHook {
    /// <summary>
    /// These overrides bypass the base announcement, so the prefix and postfix repeat the
    /// before-setup and ready steps that the bracket hooks give other gear.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] {
            AccessTools.DeclaredMethod(typeof(MineDeployerFirstPerson), "OnGearSpawnComplete"),
            AccessTools.DeclaredMethod(typeof(SentryGunFirstPerson), "OnGearSpawnComplete"),
            AccessTools.DeclaredMethod(typeof(EnemyScanner), "OnGearSpawnComplete")
        }.Where(m => m != null && ForgeCore.Hooks.Unsupported(m) == null);

    static void Prefix(ItemEquippable __instance) =>
            SharedHooks.BeforeItemSetup(__instance);

    static void Postfix(ItemEquippable __instance) =>
            SharedHooks.ItemReady(__instance);
}

[HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.SetItemLayer))]
internal static class ItemLayerHook {
    /// <summary>
    /// Every layer change on equippable gear is forwarded by pointer.
    /// </summary>
    static void Postfix(ItemEquippable __instance) =>
            SkinnedGear.LayerSet(__instance.Pointer);
}

[HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.SetFPSRendering))]
internal static class FpsRenderingHook {
    /// <summary>
    /// Harmony matches the go and enable parameters by name to the original method's arguments. The
    /// prefix lets SkinnedGear act before rendering changes, and the postfix receives the new
    /// value.
    /// </summary>
    static void Prefix(UnityEngine.GameObject go) {
        if (go.Is<GameObject>()) { SkinnedGear.FpsRenderingBefore(go); }
    }

    static void Postfix(UnityEngine.GameObject go, bool enable) {
        if (go.Is<GameObject>()) { SkinnedGear.FpsRenderingSet(go, enable); }
    }
}

// Stand-in for the game's player namespace (Player) and its agent base (Agents): player agents with their owner,
// inventory, backpack, ammo, first-person hands and body, damage and locomotion states (PLOC_*).
// Methods the plug-in or the framework patch are real, non-inlined methods that do the game's part.
using System.Runtime.CompilerServices;
using Gear;
using SNetwork;
using UnityEngine;

namespace Agents
{
    /// <summary>Any agent of the level.</summary>
    public class Agent : MonoBehaviour
    {
        public Vector3 Position => transform.position;
    }
}

namespace Player
{
    public enum InventorySlot { None, GearStandard, GearSpecial, GearMelee, GearClass, ResourcePack, Consumable }

    public enum AmmoType { Standard, Special, Class, ResourcePackRel, CurrentConsumable, None }

    public class PlayerAgent : Agents.Agent
    {
        public SNet_Player Owner;
        public PlayerInventoryBase Inventory;
        public FirstPersonItemHolder FPItemHolder;
        public Animator AnimatorBody;
        public Dam_PlayerDamageBase Damage;
        public FPSCamera FPSCamera;
        public PlayerLocomotion Locomotion;

        public Vector3 EyePosition => Position + new Vector3(0f, 1.6f, 0f);
    }

    public static class PlayerManager
    {
        public static readonly List<PlayerAgent> PlayerAgentsInLevel = new();

        public static PlayerAgent GetLocalPlayerAgent()
        {
            foreach (var agent in PlayerAgentsInLevel)
                if (agent != null && agent.Owner != null && agent.Owner.IsLocal) return agent;
            return null;
        }

        /// <summary>The game's part once the level's player manager is up: agents are spawned after it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawned() => PlayerAgentsInLevel.RemoveAll(a => a == null);
    }

    /// <summary>A backpack's slot: the gear range the player chose for it.</summary>
    public sealed class BackpackItem : Il2CppSystem.Object
    {
        public GearIDRange GearIDRange;
    }

    public sealed class PlayerBackpack : Il2CppSystem.Object
    {
        public readonly Dictionary<InventorySlot, BackpackItem> Slots = new();
        public PlayerAmmoStorage AmmoStorage = new();

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) =>
            Slots.TryGetValue(slot, out item) && item != null;
    }

    public static class PlayerBackpackManager
    {
        public static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

        public static PlayerBackpack LocalBackpack =>
            SNet.LocalPlayer != null && Backpacks.TryGetValue(SNet.LocalPlayer.Lookup, out var b) ? b : null;

        public static bool TryGetBackpack(SNet_Player player, ref PlayerBackpack backpack)
        {
            if (player == null || !Backpacks.TryGetValue(player.Lookup, out var found)) return false;
            backpack = found;
            return true;
        }

        /// <summary>The game switches an object between first-person and world drawing: its layer, and its
        /// materials' first-person keyword.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFPSRendering(GameObject go, bool enable)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = enable ? FirstPersonItemHolder.FirstPersonLayer : 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                if (enable) m.EnableKeyword("ENABLE_FPS_RENDERING");
                else m.DisableKeyword("ENABLE_FPS_RENDERING");
            }
        }
    }

    public sealed class PlayerAmmoStorage : Il2CppSystem.Object
    {
        public readonly Dictionary<AmmoType, int> InPack = new();
        public readonly Dictionary<AmmoType, int> MaxCap = new();

        public int GetBulletsInPack(AmmoType type) => InPack.GetValueOrDefault(type);

        public int GetBulletMaxCap(AmmoType type) => MaxCap.GetValueOrDefault(type);

        public static AmmoType GetAmmoTypeFromSlot(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => AmmoType.Standard,
            InventorySlot.GearSpecial => AmmoType.Special,
            InventorySlot.GearClass => AmmoType.Class,
            InventorySlot.ResourcePack => AmmoType.ResourcePackRel,
            InventorySlot.Consumable => AmmoType.CurrentConsumable,
            _ => AmmoType.None,
        };

        /// <summary>An ammo pickup: the pack grows, up to its cap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupAmmo(AmmoType type, int bullets) =>
            InPack[type] = Math.Min(GetBulletMaxCap(type), GetBulletsInPack(type) + bullets);
    }

    /// <summary>The third-person model's sync data: the ghost renderers the game moves for other clients.</summary>
    public class PlayerSyncModelData : MonoBehaviour
    {
        public Renderer[] m_ghostRenderers = Array.Empty<Renderer>();
    }

    public class PlayerLocomotion : MonoBehaviour
    {
        public PLOC_Base m_currentState;

        /// <summary>The game leaves the current state and enters the next.</summary>
        public void ChangeState(PLOC_Base next)
        {
            m_currentState?.CommonExit();
            m_currentState = next;
            next.CommonEnter();
        }
    }

    public class PLOC_Base : Il2CppSystem.Object
    {
        public PlayerAgent m_owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CommonEnter() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CommonExit() { }
    }

    public class PLOC_Stand : PLOC_Base { }

    public class PLOC_Crouch : PLOC_Base { }

    public class PLOC_Run : PLOC_Base { }

    public class PLOC_Jump : PLOC_Base { }

    public class PLOC_Fall : PLOC_Base { }

    public class PLOC_ClimbLadder : PLOC_Base { }

    /// <summary>Downed: entered at zero health, left when revived.</summary>
    public class PLOC_Downed : PLOC_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CommonEnter() => m_owner.FPItemHolder.ItemIsBusy = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CommonExit() => m_owner.FPItemHolder.ItemIsBusy = false;
    }
}

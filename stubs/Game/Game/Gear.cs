// Stand-in for the game's gear namespace (Gear): gear ranges (a gear's name, checksum and component ids), the gear
// manager, the part holder (parts as child GameObjects), and the gear item classes (guns, their fire archetypes,
// melee weapons, tools). Methods the plug-in or the framework patch are real, non-inlined methods that do the
// game's part.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

namespace Gear
{
    public enum eGearComponent : byte
    {
        BaseItem, Category, FireMode, Receiver, Front, Stock, Sight, Mag, Flashlight, Handle, Head, Neck, Pommel,
        Delivery, Payload, Screen, Count,
    }

    /// <summary>One gear as the game keeps it: its name, instance id and component ids.</summary>
    public sealed class GearIDRange : Il2CppSystem.Object
    {
        private readonly uint[] _comps = new uint[(int)eGearComponent.Count];

        public string PublicGearName = "";
        public string PlayfabItemInstanceId = "";

        public uint GetCompID(eGearComponent comp) => (int)comp < _comps.Length ? _comps[(int)comp] : 0u;

        public void SetCompID(eGearComponent comp, uint id) => _comps[(int)comp] = id;

        /// <summary>A checksum over the component ids, as the game sums a gear for its icon and sync.</summary>
        public uint GetChecksum()
        {
            uint sum = 17;
            foreach (uint c in _comps) sum = unchecked(sum * 31 + c);
            return sum;
        }
    }

    public class GearManager : MonoBehaviour
    {
        public static GearManager Current;

        public static readonly Dictionary<InventorySlot, List<GearIDRange>> GearBySlot = new();

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> GetAllGearForSlot(InventorySlot slot) =>
            GearBySlot.TryGetValue(slot, out var all) ? all.ToArray() : Array.Empty<GearIDRange>();
    }

    /// <summary>Holds a gear's parts, each a child GameObject with its own renderers.</summary>
    public class GearPartHolder : MonoBehaviour
    {
        public GearIDRange GearIDRange;
        public bool MenuMode;
        public string m_animLeftHand = "";
        public string m_animRightHand = "";
        public GameObject ReceiverPart, FrontPart, StockPart, SightPart, MagPart, FlashlightPart, HandlePart;
        public GameObject HeadPart, NeckPart, PommelPart, DeliveryPart, PayloadPart, ScreenPart;
        public Transform m_aMag;

        /// <summary>The game's part once every part is built: the magazine's align point is found.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned()
        {
            m_aMag = MagPart != null ? MagPart.transform : null;
        }
    }

    /// <summary>A pool of dropped magazines: the ones lying in the level and the ones waiting.</summary>
    public sealed class MagDropPool : Il2CppSystem.Object
    {
        public LinkedList<GameObject> m_freeInstances = new();
        public LinkedList<GameObject> m_usedInstances = new();

        public GameObject Drop()
        {
            var node = m_freeInstances.First ?? m_usedInstances.First;
            if (node == null) return null;
            node.List.Remove(node);
            m_usedInstances.AddLast(node);
            node.Value.SetActive(true);
            return node.Value;
        }
    }

    public class BulletWeapon : ItemEquippable
    {
        public MagDropPool m_magDropPool;
        public BulletWeaponArchetype m_archeType;

        /// <summary>One shot: the clip drops by one, the fire sequence plays, a casing is thrown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire()
        {
            m_clip--;
            TriggerFireAnimationSequence();
            EjectCasing();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectCasing()
        {
            if (ShellCasingData != null) WeaponShellManager.EjectShell(ShellCasingData.ShellCasingType, transform.position);
        }

        /// <summary>A reload starts: the old magazine drops.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryTriggerReloadAnimationSequence()
        {
            if (!base.TryTriggerReloadAnimationSequence()) return false;
            m_magDropPool?.Drop();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield()
        {
            m_isReloading = false;
            gameObject.SetActive(false);
        }
    }

    public class Shotgun : BulletWeapon
    {
    }

    /// <summary>A teammate's gun as this client sees it: it fires when the network says so.</summary>
    public class BulletWeaponSynced : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire()
        {
            m_clip--;
            EjectCasing();
        }
    }

    public class ShotgunSynced : Shotgun
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire()
        {
            m_clip--;
            EjectCasing();
        }
    }

    /// <summary>How a gun fires when the trigger is held: automatic, semi or burst.</summary>
    public abstract class BulletWeaponArchetype : Il2CppSystem.Object
    {
        public BulletWeapon m_weapon;

        /// <summary>The trigger pulled on an empty clip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnDryFire() { }

        /// <summary>The trigger pulled: a shot if the clip holds one, else a dry fire.</summary>
        public void Fire()
        {
            if (m_weapon.m_clip > 0) m_weapon.Fire();
            else OnDryFire();
        }
    }

    public class BWA_Auto : BulletWeaponArchetype
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnDryFire() { }
    }

    public class BWA_Semi : BulletWeaponArchetype
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnDryFire() { }
    }

    public class BWA_Burst : BWA_Semi
    {
    }

    public enum eMeleeWeaponState { Idle, Attacking }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public eMeleeWeaponState CurrentStateName;

        /// <summary>A swing starts; the weapon is attacking until the swing ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoTriggerAttack()
        {
            CurrentStateName = eMeleeWeaponState.Attacking;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield()
        {
            CurrentStateName = eMeleeWeaponState.Idle;
            base.OnUnWield();
        }
    }

    public class MeleeWeaponThirdPerson : ItemEquippable
    {
    }

    /// <summary>The bio tracker: a scan starts its recharge, which lasts a few seconds of game time.</summary>
    public class EnemyScanner : ItemEquippable
    {
        public float m_rechargedAt;

        public bool m_recharging => Time.time < m_rechargedAt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Scan()
        {
            if (m_recharging) return;
            m_rechargedAt = Time.time + 3f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGearSpawnComplete() => SetItemLayer(m_isFirstPerson ? FirstPersonItemHolder.FirstPersonLayer : 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield() => base.OnUnWield();
    }

    /// <summary>The foam launcher: each burst uses pressure.</summary>
    public class GlueGun : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBurst()
        {
            if (m_clip <= 0) return;
            m_clip--;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield() => base.OnUnWield();
    }

    /// <summary>The mine deployer: placing a mine spawns a mine item in the level.</summary>
    public class MineDeployerFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceMine()
        {
            m_clip--;
        }

        /// <summary>The mine placed by this deployer has spawned (the network's item).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStickyMineSpawned(ISyncedItem item) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGearSpawnComplete() => SetItemLayer(m_isFirstPerson ? FirstPersonItemHolder.FirstPersonLayer : 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield() => base.OnUnWield();
    }

    /// <summary>The sentry in hand: placing it sets down a SentryGunInstance.</summary>
    public class SentryGunFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceOnGround() => gameObject.SetActive(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGearSpawnComplete() => SetItemLayer(m_isFirstPerson ? FirstPersonItemHolder.FirstPersonLayer : 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnWield() => base.OnUnWield();
    }

    public class LockMelterFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseLockMelter() => m_clip--;
    }

    public class SyringeFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySyringe() => m_clip--;
    }

    public class CarryItemEquippableFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertItem() => gameObject.SetActive(false);
    }

    /// <summary>A thrown item (grenade-like consumables): throwing uses one.</summary>
    public class ThrowingWeapon : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw()
        {
            m_clip--;
        }
    }

    /// <summary>A medi or ammo pack applied to a player.</summary>
    public class ResourcePackFirstPerson : ItemEquippable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPack()
        {
            m_clip--;
        }
    }
}

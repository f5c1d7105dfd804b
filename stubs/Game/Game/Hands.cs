// Stand-in for the game's player-side types in its global namespace: the first-person item holder (hands),
// the inventory, the first-person body and camera, the player's damage, the game state, FPS_Render.
// Methods the plug-in or the framework patch are real, non-inlined methods that do the game's part.
using System.Runtime.CompilerServices;
using Player;
using RootMotion.FinalIK;
using UnityEngine;

/// <summary>The first-person hands: what they wield, whether they aim, are busy or play a sequence.</summary>
public class FirstPersonItemHolder : MonoBehaviour
{
    public const int FirstPersonLayer = 1;

    public bool ItemAimTrigger;
    public bool ItemIsBusy;
    public string m_sequence;
    public Camera m_ItemLayerCamera;
    public PlayerFPSBody FPSArms;

    /// <summary>Kept as a native field (the wielded item's pointer), as the engine holds it.</summary>
    public ItemEquippable WieldedItem
    {
        get => Il2CppInterop.Runtime.InteropTypes.NativeHeap.Owner(NativeField<IntPtr>(nameof(WieldedItem))) as ItemEquippable;
        set => SetNativeField(nameof(WieldedItem), value is null ? IntPtr.Zero : value.Pointer);
    }

    public bool IsPlayingAnimationSequence => !string.IsNullOrEmpty(m_sequence);

    /// <summary>The game's late update of the hands: a played sequence ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() => m_sequence = null;
}

/// <summary>The player's inventory: one item per slot, one of them wielded.</summary>
public class PlayerInventoryBase : MonoBehaviour
{
    public PlayerAgent Owner;
    public readonly Dictionary<InventorySlot, ItemEquippable> m_items = new();
    public InventorySlot m_wieldedSlot;

    public virtual ItemEquippable WieldedItem => m_items.GetValueOrDefault(m_wieldedSlot);

    /// <summary>The game swaps the held item: the old one is put away, the new one taken out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoWieldItem(InventorySlot slot)
    {
        var old = WieldedItem;
        if (old != null) old.OnUnWield();
        m_wieldedSlot = slot;
        var item = WieldedItem;
        if (Owner != null && Owner.FPItemHolder != null) Owner.FPItemHolder.WieldedItem = item;
        if (item != null) item.OnWield();
    }
}

/// <summary>The first-person arms: their animator and the hand IK chains with their targets.</summary>
public class PlayerFPSBody : MonoBehaviour
{
    public Animator m_anim;
    public Transform m_rightHandIKTarget;
    public Transform m_leftHandIKTarget;
    public LimbIK m_rightHandIK;
    public LimbIK m_leftHandIK;
}

/// <summary>The player's camera; the item animation offsets move the held item.</summary>
public class FPSCamera : MonoBehaviour
{
    public Vector3 ItemAnimationPosition;
    public Vector3 ItemAnimationRotation;
    public MonoBehaviour postProcessing;
}

/// <summary>The main camera's first-person pass: the item camera's view-projection, set for the shaders.</summary>
public class FPS_Render : MonoBehaviour
{
    public FPSCamera m_fpsCamera;
    public Camera m_itemCamera;
    public Matrix4x4 m_fpsMatrix = Matrix4x4.identity;
    public Matrix4x4 m_fpsMatrixJittered = Matrix4x4.identity;

    /// <summary>Before the camera draws: this frame's first-person matrices (no jitter here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPreCull()
    {
        m_fpsMatrix = m_itemCamera.projectionMatrix * m_itemCamera.worldToCameraMatrix;
        m_fpsMatrixJittered = m_fpsMatrix;
        Shader.SetGlobalMatrix(Shader.PropertyToID("_FPS_VP"), m_fpsMatrixJittered);
        Shader.SetGlobalMatrix(Shader.PropertyToID("_FPS_NonJitteredVP"), m_fpsMatrix);
    }
}

/// <summary>Damage of anything with synced health.</summary>
public class Dam_SyncedDamageBase : MonoBehaviour
{
    public Dam_SyncedDamageBase() => Health = HealthMax = 25f;

    /// <summary>Kept as native fields, as the engine holds them.</summary>
    public float Health
    {
        get => NativeField<float>(nameof(Health));
        set => SetNativeField(nameof(Health), value);
    }

    public float HealthMax
    {
        get => NativeField<float>(nameof(HealthMax));
        set => SetNativeField(nameof(HealthMax), value);
    }

    /// <summary>The game applies a health value the network sent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveSetHealth(float health) => Health = Math.Clamp(health, 0f, HealthMax);
}

public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public PlayerAgent Owner;
    public float Infection;

    /// <summary>The player takes damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveDamage(float damage) => Health = Math.Max(0f, Health - damage);
}

/// <summary>An enemy's health; a player's bullet lowers it.</summary>
public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public uint EnemyTypeId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float damage, PlayerAgent source) => Health = Math.Max(0f, Health - damage);
}

public enum eGameStateName
{
    Startup, NoLobby, Lobby, Generating, ReadyToStartLevel, InLevel, ExpeditionFail, ExpeditionSuccess, AfterLevel,
}

public class GameStateManager : MonoBehaviour
{
    public static GameStateManager Current;

    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Startup;

    /// <summary>The game moves to another state (lobby, level generating, in level, ...).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeState(eGameStateName state) => CurrentStateName = state;
}

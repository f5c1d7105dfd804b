// Stand-in for the game's ejected casings in its global namespace: WeaponShellManager (one pool per ShellTypes),
// GameObjectPool, DisableAfterDelay. SetupPools is a real, non-inlined method the plug-in patches.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

public enum ShellTypes { Shell_9mm, Shell_45_ACP, Shell_338, Shell_12_Gauge }

public enum GameObjectPoolType { ELEMENT }

/// <summary>A fixed set of copies of a prefab under one root, handed out in turn.</summary>
public class GameObjectPool : Il2CppSystem.Object
{
    private readonly List<GameObject> _all = new();
    private GameObject _root;
    private int _next;

    public void Setup(GameObject prefab, int count, GameObjectPoolType type, string name)
    {
        _root = new GameObject(name);
        for (int i = 0; i < count; i++)
        {
            var copy = Object.Instantiate(prefab, _root.transform);
            copy.SetActive(false);
            _all.Add(copy);
        }
    }

    public GameObject GetRootObject() => _root;

    public List<GameObject> GetAllObjects() => _all;

    /// <summary>The next copy, shown again (the oldest one is reused when all are out).</summary>
    public GameObject GetObject()
    {
        if (_all.Count == 0) return null;
        var o = _all[_next++ % _all.Count];
        o.SetActive(true);
        return o;
    }
}

/// <summary>Hides its object a while after it is shown.</summary>
public class DisableAfterDelay : MonoBehaviour
{
    public float delay;
}

public class WeaponShellManager : MonoBehaviour
{
    public static WeaponShellManager Current;

    public GameObject m_shell_9mm_prefab;
    public GameObject m_shell_45_ACP_prefab;
    public GameObject m_shell_338_prefab;
    public GameObject m_shell_12_Gauge_prefab;
    public GameObject m_root;
    public Il2CppReferenceArray<GameObjectPool> m_shellPools;
    public int m_poolSize = 8;

    /// <summary>The game makes one casing pool per shell type, indexed by the type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPools()
    {
        var prefabs = new[] { m_shell_9mm_prefab, m_shell_45_ACP_prefab, m_shell_338_prefab, m_shell_12_Gauge_prefab };
        m_shellPools = new Il2CppReferenceArray<GameObjectPool>(prefabs.Length);
        for (int i = 0; i < prefabs.Length; i++)
        {
            var pool = new GameObjectPool();
            pool.Setup(prefabs[i], m_poolSize, GameObjectPoolType.ELEMENT, "Shells " + (ShellTypes)i);
            pool.GetRootObject().transform.SetParent(m_root.transform);
            m_shellPools[i] = pool;
        }
    }

    /// <summary>A casing out of the pool of the type (the type is the pool's index), placed where it is thrown.</summary>
    public static GameObject EjectShell(ShellTypes type, Vector3 position)
    {
        var pools = Current?.m_shellPools;
        if (pools is null || (int)type < 0 || (int)type >= pools.Length || pools[(int)type] is not { } pool) return null;
        var casing = pool.GetObject();
        if (casing != null) casing.transform.position = position;
        return casing;
    }
}

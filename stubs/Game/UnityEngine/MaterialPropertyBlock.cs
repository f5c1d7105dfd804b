// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer values laid over its materials' ones.
namespace UnityEngine;

public sealed class MaterialPropertyBlock : Il2CppSystem.Object
{
    private readonly Dictionary<int, float> _floats = new();

    public bool isEmpty => _floats.Count == 0;

    public void Clear() => _floats.Clear();

    public float GetFloat(int id) => _floats.TryGetValue(id, out var f) ? f : 0;
}

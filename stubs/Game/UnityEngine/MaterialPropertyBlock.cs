// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer values laid over its materials' ones.
// Nothing here sets a block, so every block is empty.
namespace UnityEngine;

public sealed class MaterialPropertyBlock : Il2CppSystem.Object
{
    public bool isEmpty => true;

    public float GetFloat(int id) => 0;
}

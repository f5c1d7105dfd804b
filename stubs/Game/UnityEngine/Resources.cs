// Stand-in for UnityEngine.Resources: every loaded object of a type, assets and scene objects alike.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Resources
{
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
    {
        lock (Object.Live) return new(Object.Live.Where(type.Managed.IsInstanceOfType).ToArray());
    }
}

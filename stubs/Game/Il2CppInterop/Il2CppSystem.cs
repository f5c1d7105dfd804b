// Stand-in for the engine's own base library as the interop assemblies expose it (Il2CppSystem):
// Object, Type, and the delegates whose invocation lists combine and remove.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    /// <summary>The engine-side type of the object.</summary>
    public Type GetIl2CppType() => Type.Of(GetType());
}

public class Type : Object
{
    private static readonly Dictionary<System.Type, Type> Known = new();
    internal readonly System.Type Managed;

    private Type(System.Type managed) => Managed = managed;

    internal static Type Of(System.Type managed)
    {
        lock (Known)
        {
            if (!Known.TryGetValue(managed, out var type)) Known[managed] = type = new Type(managed);
            return type;
        }
    }

    public string FullName => Managed.FullName ?? Managed.Name;
    public override string ToString() => FullName;
}

public class Delegate : Object
{
    /// <summary>The managed methods this delegate invokes, in order.</summary>
    internal System.Delegate? Invocation;

    public static Delegate? Combine(Delegate? a, Delegate? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        var d = (Delegate)a.CloneObject();
        d.Invocation = System.Delegate.Combine(a.Invocation, b.Invocation);
        return d;
    }

    public static Delegate? Remove(Delegate? source, Delegate? value)
    {
        if (source == null || value == null) return source;
        var left = System.Delegate.Remove(source.Invocation, value.Invocation);
        if (left == null) return null;
        var d = (Delegate)source.CloneObject();
        d.Invocation = left;
        return d;
    }
}

public class MulticastDelegate : Delegate { }

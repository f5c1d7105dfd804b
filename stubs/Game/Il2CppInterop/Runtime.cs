// Stand-in for Il2CppInterop.Runtime: IL2CPP (the engine's exported functions the plug-in calls),
// Il2CppType, Il2CppException and Il2CppClassPointerStore. Classes, fields and methods resolve against
// the stand-in objects: a method pointer names a managed method, invoking it calls that method on the
// object behind the pointer, and a field offset is the field's slot in the object's block.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
}

public static class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr => NativeClasses.Of(typeof(T));
}

/// <summary>Class, field and method pointers handed out for managed types, fields and methods.</summary>
internal static class NativeClasses
{
    private static readonly Dictionary<object, IntPtr> Pointers = new();
    private static readonly Dictionary<IntPtr, object> Items = new();

    /// <summary>A pointer standing for a type, a field or a method; the same one every time.</summary>
    public static IntPtr Of(object item)
    {
        // A method reached through a derived class is the same method.
        if (item is MethodBase { DeclaringType.IsGenericType: false } m) item = MethodBase.GetMethodFromHandle(m.MethodHandle)!;
        lock (Pointers)
        {
            if (Pointers.TryGetValue(item, out var p)) return p;
            p = Marshal.AllocHGlobal(16);
            Pointers[item] = p;
            Items[p] = item;
            return p;
        }
    }

    public static T Resolve<T>(IntPtr pointer) where T : class
    {
        lock (Pointers)
            return Items.TryGetValue(pointer, out var item) && item is T t
                ? t
                : throw new ArgumentException($"not a {typeof(T).Name} pointer: 0x{pointer:x}");
    }
}

/// <summary>A native field, by its name.</summary>
internal sealed record NativeFieldInfo(string Name);

public static unsafe class IL2CPP
{
    /// <summary>A field of a class; zero when the class has no field or property by that name.</summary>
    public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
    {
        var type = NativeClasses.Resolve<System.Type>(clazz);
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetField(fieldName, all | BindingFlags.DeclaredOnly) != null || t.GetProperty(fieldName, all | BindingFlags.DeclaredOnly) != null)
                return NativeClasses.Of(new NativeFieldInfo(fieldName));
        return IntPtr.Zero;
    }

    /// <summary>The field's offset in the object's memory.</summary>
    public static uint il2cpp_field_get_offset(IntPtr field) =>
        (uint)NativeHeap.Offset(NativeClasses.Resolve<NativeFieldInfo>(field).Name);

    /// <summary>The override of a method for the object's runtime class.</summary>
    public static IntPtr il2cpp_object_get_virtual_method(IntPtr obj, IntPtr method)
    {
        var target = NativeHeap.Owner(obj) ?? throw new NullReferenceException("no object at the pointer");
        var declared = NativeClasses.Resolve<MethodInfo>(method);
        var root = declared.GetBaseDefinition();
        const BindingFlags own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = target.GetType(); t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(own))
                if (m.Name == declared.Name && m.GetBaseDefinition() == root)
                    return NativeClasses.Of(m);
        return method;
    }

    /// <summary>
    /// Calls a method on the object behind the pointer. A thrown exception is handed back through
    /// <paramref name="exc"/>; an object result comes back as its pointer.
    /// </summary>
    public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
    {
        var m = NativeClasses.Resolve<MethodBase>(method);
        if (m.GetParameters().Length != 0)
            throw new NotSupportedException("the stand-in invokes methods without parameters only: " + m.Name);
        object? result;
        try
        {
            result = m.Invoke(m.IsStatic ? null : NativeHeap.Owner(obj), null);
        }
        catch (TargetInvocationException e)
        {
            exc = new ThrownException(e.InnerException ?? e).Pointer;
            return IntPtr.Zero;
        }
        return result switch
        {
            null => IntPtr.Zero,
            Il2CppObjectBase o => o.Pointer,
            _ => throw new NotSupportedException("the stand-in returns objects only: " + m.Name),
        };
    }
}

/// <summary>An exception thrown inside the engine, as the object the engine hands back.</summary>
internal sealed class ThrownException : Il2CppSystem.Object
{
    public readonly Exception Thrown;
    public ThrownException(Exception thrown) => Thrown = thrown;
}

public class Il2CppException : Exception
{
    public Il2CppException(IntPtr exception)
        : base((NativeHeap.Owner(exception) as ThrownException)?.Thrown.Message ?? "engine exception",
            (NativeHeap.Owner(exception) as ThrownException)?.Thrown) { }

    public static void RaiseExceptionIfNecessary(IntPtr returnedException)
    {
        if (returnedException != IntPtr.Zero) throw new Il2CppException(returnedException);
    }
}

// Stand-in for Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, the base of every wrapper of an
// engine object. Each object owns a small block of unmanaged memory whose address is its Pointer
// (unique per object); the block holds a handle back to the object and the values of its native fields,
// so reads at Pointer + offset see them.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private IntPtr _pointer;

    /// <summary>The engine object's address.</summary>
    public IntPtr Pointer
    {
        get
        {
            if (_pointer == IntPtr.Zero) _pointer = NativeHeap.Allocate(this);
            return _pointer;
        }
    }

    /// <summary>The stand-in engine collects no object.</summary>
    public bool WasCollected => false;

    /// <summary>The object as a T (wrappers here are always of the object's own class); null when it is no T.</summary>
    public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

    public T Cast<T>() where T : Il2CppObjectBase =>
        this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");

    /// <summary>A copy of the wrapper for a new engine object: own block, the native fields copied.</summary>
    internal Il2CppObjectBase CloneObject()
    {
        var copy = (Il2CppObjectBase)MemberwiseClone();
        copy._pointer = IntPtr.Zero;
        if (_pointer != IntPtr.Zero) NativeHeap.CopyFields(_pointer, copy.Pointer);
        return copy;
    }

    /// <summary>
    /// A native field, kept in the object's block at the offset that IL2CPP.il2cpp_field_get_offset
    /// reports for a field of that name (IL2CPP.GetIl2CppField finds a field when the class has a C#
    /// field or property of that name).
    /// </summary>
    protected unsafe T NativeField<T>(string field) where T : unmanaged =>
        *(T*)(Pointer + NativeHeap.Offset(field));

    protected unsafe void SetNativeField<T>(string field, T value) where T : unmanaged =>
        *(T*)(Pointer + NativeHeap.Offset(field)) = value;
}

/// <summary>The unmanaged blocks behind the objects, and the offsets of the native fields in them.</summary>
internal static unsafe class NativeHeap
{
    // A block: a handle to the object, 8 bytes left as the engine's header, then 8-byte field slots.
    private const int Header = 16, Slots = 16;
    private static readonly Dictionary<string, int> Offsets = new();

    public static IntPtr Allocate(object owner)
    {
        var block = Marshal.AllocHGlobal(Header + Slots * 8);
        new Span<byte>((void*)block, Header + Slots * 8).Clear();
        *(IntPtr*)block = GCHandle.ToIntPtr(GCHandle.Alloc(owner, GCHandleType.Weak));
        return block;
    }

    public static void CopyFields(IntPtr from, IntPtr to) =>
        new Span<byte>((void*)(from + Header), Slots * 8).CopyTo(new Span<byte>((void*)(to + Header), Slots * 8));

    /// <summary>The object a pointer belongs to, or null.</summary>
    public static object? Owner(IntPtr pointer) =>
        pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(*(IntPtr*)pointer).Target;

    /// <summary>A field's offset: one slot per field name, the same in every class.</summary>
    public static int Offset(string field)
    {
        lock (Offsets)
        {
            if (!Offsets.TryGetValue(field, out var offset))
            {
                if (Offsets.Count == Slots) throw new InvalidOperationException("no native field slot left for " + field);
                Offsets[field] = offset = Header + Offsets.Count * 8;
            }
            return offset;
        }
    }
}

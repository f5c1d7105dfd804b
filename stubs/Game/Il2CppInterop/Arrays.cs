// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: the wrappers of engine arrays
// (Il2CppArrayBase, Il2CppReferenceArray, Il2CppStructArray, Il2CppStringArray). The elements are kept
// in a managed array of fixed length.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
{
    /// <summary>
    /// The elements sit in this managed array rather than in engine memory after an array header as
    /// Il2CppInterop keeps them, so reads at the inherited Pointer never see them.
    /// </summary>
    internal readonly T[] Items;

    protected Il2CppArrayBase(T[] items) => Items = items;

    public int Length => Items.Length;

    public T this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

    public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null! : (T[])array.Items.Clone();
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }
    public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null! : new(items);
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(long size) : base(new T[size]) { }
    public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }

    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null! : new(items);
}

public class Il2CppStringArray : Il2CppArrayBase<string>
{
    public Il2CppStringArray(string[] items) : base((string[])items.Clone()) { }
}

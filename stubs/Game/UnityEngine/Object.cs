// Stand-in for UnityEngine.Object: name, hideFlags, instance ids, the destroyed-object `== null`,
// Destroy (at the end of the frame, as the engine does) and Instantiate (a deep copy of a GameObject
// tree whose references into the tree point at the copies).
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppSystem.Object
{
    private static int _nextId;
    /// <summary>Every object not yet destroyed: what the engine's scene and asset lists hold.</summary>
    internal static readonly List<Object> Live = new();
    /// <summary>Objects whose Destroy waits for the end of the frame.</summary>
    internal static readonly List<Object> Doomed = new();

    private int _id;
    internal bool Destroyed;
    private string _name = "";

    public Object()
    {
        _id = Interlocked.Increment(ref _nextId);
        lock (Live) Live.Add(this);
    }

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _id;

    public override string ToString() => $"{name} ({GetType().FullName})";

    public static bool operator ==(Object? a, Object? b)
    {
        var aGone = a is null || a.Destroyed;
        var bGone = b is null || b.Destroyed;
        if (aGone || bGone) return aGone && bGone;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? o) => o is not null && !o.Destroyed;
    public override bool Equals(object? other) => other is Object o ? this == o : other is null && Destroyed;
    public override int GetHashCode() => _id;

    /// <summary>Destroys the object at the end of the current frame.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.Destroyed) return;
        lock (Doomed) if (!Doomed.Contains(obj)) Doomed.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.Destroyed) return;
        obj.OnDestroying();
        obj.Gone();
    }

    /// <summary>Runs the destroys queued during the frame.</summary>
    internal static void DestroyQueued()
    {
        Object[] doomed;
        lock (Doomed) { doomed = Doomed.ToArray(); Doomed.Clear(); }
        foreach (var o in doomed) DestroyImmediate(o);
    }

    /// <summary>What an object takes down with it (children, components).</summary>
    internal virtual void OnDestroying() { }

    internal void Gone()
    {
        Destroyed = true;
        lock (Live) Live.Remove(this);
    }

    public static T[] FindObjectsOfType<T>() where T : Object
    {
        lock (Live)
            return Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);

    private static Transform? TransformOf(Object o) => o switch
    {
        GameObject g => g.transform,
        Component c => c.transform,
        _ => null,
    };

    private static Object Copy(Object original, Transform? parent)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var root = TransformOf(original);
        if (root == null)
        {
            // An asset (material, mesh, texture...): a copy of its state.
            var asset = (Object)original.CopyObject();
            asset.name = original.name + "(Clone)";
            return asset;
        }
        // The tree under the original's GameObject: every object copied, then every reference
        // into the tree pointed at its copy.
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        foreach (var t in root.SelfAndDescendants())
        {
            var go = t.gameObject;
            map[go] = go.CopyObject();
            foreach (var c in go.Components) map[c] = c.CopyObject();
        }
        foreach (var copy in map.Values) Remap(copy, map);
        var top = (Transform)map[root];
        top.SetParentRaw(null);
        top.gameObject.name = root.gameObject.name + "(Clone)";
        // Under a parent the copy keeps the original's local place; without one, its world place.
        if (parent != null) top.SetParent(parent, false);
        else (top.localPosition, top.localRotation, top.localScale) = (root.position, root.rotation, root.lossyScale);
        return map[original];
    }

    /// <summary>A new object with this one's state (a shallow copy), with its own id and pointer.</summary>
    internal Object CopyObject()
    {
        var copy = (Object)CloneObject();
        copy._id = Interlocked.Increment(ref _nextId);
        copy.Destroyed = false;
        lock (Live) Live.Add(copy);
        copy.Copied();
        return copy;
    }

    /// <summary>Lets a copy take its own copies of mutable state.</summary>
    internal virtual void Copied() { }

    private static void Remap(object copy, Dictionary<Object, Object> map)
    {
        for (var type = copy.GetType(); type != null && type != typeof(Il2CppObjectBase); type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                var value = f.GetValue(copy);
                switch (value)
                {
                    case Object o when map.TryGetValue(o, out var mapped):
                        f.SetValue(copy, mapped);
                        break;
                    case Object:
                        break;
                    case Il2CppSystem.Object plain when plain is not Il2CppSystem.Delegate:
                        // A plain engine object held by a component (a solver, its bones) is the
                        // component's own: it is copied with it.
                        var own = plain.CloneObject();
                        Remap(own, map);
                        f.SetValue(copy, own);
                        break;
                    case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                        var arr = (Array)a.Clone();
                        for (var i = 0; i < arr.Length; i++)
                            if (arr.GetValue(i) is Object e && map.TryGetValue(e, out var m)) arr.SetValue(m, i);
                        f.SetValue(copy, arr);
                        break;
                    case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                        var newList = (IList)Activator.CreateInstance(value.GetType())!;
                        foreach (var e in list) newList.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                        f.SetValue(copy, newList);
                        break;
                }
            }
    }
}

[Flags]
public enum HideFlags
{
    DontUnloadUnusedAsset = 32,
    HideAndDontSave = 61,
}

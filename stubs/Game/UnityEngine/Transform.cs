// Stand-in for UnityEngine.Transform: the scene tree (parent, children, find by path) and the local
// and world placement computed through the parents.
namespace UnityEngine;

public class Transform : Component
{
    private Transform? _parent;
    private List<Transform> _children = new();
    private Vector3 _localPosition;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    public Transform parent => _parent;

    public int childCount => _children.Count;

    /// <summary>
    /// An out-of-range index throws the list's ArgumentOutOfRangeException here, while Unity throws
    /// a UnityException saying the transform child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => _children[index];

    public void SetParent(Transform? p) => SetParent(p, true);
    public void SetParent(Transform? p, bool worldPositionStays)
    {
        if (p == this) return;
        var (pos, rot, scale) = (position, rotation, lossyScale);
        SetParentRaw(p, detach: true);
        if (!worldPositionStays) return;
        // The world placement is kept: the local one is expressed under the new parent.
        localRotation = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
        localPosition = p == null ? pos : p.InverseTransformPoint(pos);
        var ps = p == null ? Vector3.one : p.lossyScale;
        localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
    }

    private static float Div(float a, float b) => b == 0 ? 0 : a / b;

    /// <summary>Sets the parent link; <paramref name="detach"/> also leaves the old parent's children.</summary>
    internal void SetParentRaw(Transform? p, bool detach = false)
    {
        if (detach) _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
    }

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t._parent)
            if (t == p) return true;
        return false;
    }

    /// <summary>A descendant by name or path ("a/b/c"), or null.</summary>
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t._children.FirstOrDefault(c => c.name == part);
            if (t == null) return null!;
        }
        return t;
    }

    internal IEnumerable<Transform> Children() => _children;

    internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive = true)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) yield break;
        yield return this;
        foreach (var c in _children.ToList())
            foreach (var d in c.SelfAndDescendants(includeInactive))
                yield return d;
    }

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 localEulerAngles
    {
        get => _localRotation.eulerAngles;
        set => _localRotation = Quaternion.Euler(value);
    }

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    /// <summary>The scale in the world, as the product of the scales up the tree.</summary>
    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
            return _parent == null ? local : _parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
}

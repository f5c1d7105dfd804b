// Stand-in for the framework mod's ForgeVisual spring chains on a skinned model (Chains,
// ChainCapsule, ChainBinding): bone strands hung from an anchor bone, swung by the chain solver
// (ChainState) each late update (ForgeCore's Frame) and written back as the bones' turns. The
// framework cannot be had here. Capsules are kept out as the boxes around them, carried with the
// anchor; strands are not linked sideways (linkSide and loop are kept and described only).
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A capsule the chains are kept out of: from <c>A</c> to <c>B</c> in a bone's frame,
/// <c>Radius</c> around.</summary>
public sealed class ChainCapsule
{
    public ChainCapsule(Transform bone, Vector3 a, Vector3 b, float radius) => (Bone, A, B, Radius) = (bone, a, b, radius);

    public Transform Bone { get; }
    public Vector3 A { get; }
    public Vector3 B { get; }
    public float Radius { get; }
}

public static class Chains
{
    private static bool _enabled = true;
    private static readonly List<ChainBinding> Bound = new();

    /// <summary>Cloth physics on or off; off puts every chain back at rest.</summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            foreach (var b in Bound.ToList()) b.Settle();
        }
    }

    /// <summary>Hangs strands of bones (each from the anchor outward) from an anchor bone and swings
    /// them. A bone's limit comes from <paramref name="limit"/>(strand, bone).</summary>
    public static ChainBinding Bind(Transform anchor, List<Transform[]> strands, ChainSpec spec, List<ChainCapsule> capsules,
        bool linkSide, bool loop, Transform owner, SkinnedMeshRenderer renderer, Func<int, int, ChainLimit> limit)
    {
        var binding = new ChainBinding(anchor, strands, spec, capsules, linkSide, loop, owner, renderer, limit);
        Bound.Add(binding);
        return binding;
    }

    internal static void Forget(ChainBinding binding) => Bound.Remove(binding);
}

public sealed class ChainBinding
{
    private readonly Transform _anchor, _owner;
    private readonly SkinnedMeshRenderer _renderer;
    private readonly List<Transform[]> _strands;
    private readonly List<int[]> _nodes = new();
    private readonly List<Quaternion[]> _rest = new();
    private readonly ChainSpec _spec;
    private readonly ChainState _state;
    private readonly bool _linkSide, _loop;
    private readonly int _limits, _capsules;
    private IDisposable _each;
    private int _steps;

    internal ChainBinding(Transform anchor, List<Transform[]> strands, ChainSpec spec, List<ChainCapsule> capsules,
        bool linkSide, bool loop, Transform owner, SkinnedMeshRenderer renderer, Func<int, int, ChainLimit> limit)
    {
        _anchor = anchor;
        _owner = owner;
        _renderer = renderer;
        _strands = strands;
        _spec = spec;
        _linkSide = linkSide;
        _loop = loop;
        var scale = spec.Scale > 0 ? spec.Scale : 1;
        var shape = new ChainShape();
        var turn = Quaternion.Inverse(anchor.rotation);
        for (var s = 0; s < strands.Count; s++)
        {
            var bones = strands[s];
            var nodes = new int[bones.Length];
            var rest = new Quaternion[bones.Length];
            for (var b = 0; b < bones.Length; b++)
            {
                rest[b] = bones[b].localRotation;
                if (b == 0)
                {
                    var at = anchor.InverseTransformPoint(bones[0].position);
                    nodes[0] = shape.AddRoot(at.x, at.y, at.z);
                    continue;
                }
                var d = turn * (bones[b].position - bones[b - 1].position);
                var l = limit?.Invoke(s, b);
                if (l != null) _limits++;
                nodes[b] = shape.Add(nodes[b - 1], d.magnitude / scale, d.x, d.y, d.z, 1, 1, -1, b == bones.Length - 1, l);
            }
            _nodes.Add(nodes);
            _rest.Add(rest);
        }
        _state = new ChainState(shape, spec);
        var anchorMatrix = Matrix(anchor.localToWorldMatrix);
        _state.Rest(anchorMatrix);
        foreach (var c in capsules)
        {
            if (c.Bone == null) continue;
            var min = Vector3.Min(c.A, c.B) - Vector3.one * c.Radius;
            var max = Vector3.Max(c.A, c.B) + Vector3.one * c.Radius;
            _state.AddBox(anchorMatrix, Matrix(c.Bone.localToWorldMatrix), [min.x, min.y, min.z], [max.x, max.y, max.z]);
            _capsules++;
        }
        if (Chains.Enabled) _each = Frame.OnLateUpdate("ForgeVisual", Step);
    }

    /// <summary>Whether the chain swings now (bound, cloth physics on).</summary>
    public bool Swinging => _each != null;

    internal void Settle()
    {
        if (Chains.Enabled && _each == null && _anchor != null)
        {
            _state.Rest(Matrix(_anchor.localToWorldMatrix));
            _each = Frame.OnLateUpdate("ForgeVisual", Step);
        }
        else if (!Chains.Enabled && _each != null)
        {
            _each.Dispose();
            _each = null;
            PutBack();
        }
    }

    private void Step()
    {
        if (_anchor == null || _renderer == null) { Release(); return; }
        var body = _owner != null ? _owner.position : _anchor.position;
        _state.Update(Frame.GameTime, Matrix(_anchor.localToWorldMatrix), [body.x, body.y, body.z]);
        _steps++;
        PutBack();
        // Each bone in turn points at where the solver has its next node.
        var n = _state.Nodes;
        for (var s = 0; s < _strands.Count; s++)
        {
            var bones = _strands[s];
            var nodes = _nodes[s];
            for (var b = 0; b + 1 < bones.Length; b++)
            {
                var bone = bones[b];
                var child = bones[b + 1];
                if (bone == null || child == null) continue;
                var now = child.position - bone.position;
                var k = nodes[b + 1] * 3;
                var want = new Vector3((float)n[k], (float)n[k + 1], (float)n[k + 2]) - bone.position;
                if (now.sqrMagnitude < 1e-12f || want.sqrMagnitude < 1e-12f) continue;
                bone.rotation = Quaternion.FromToRotation(now, want) * bone.rotation;
            }
        }
    }

    /// <summary>The strands' bones back at their rest turns.</summary>
    private void PutBack()
    {
        for (var s = 0; s < _strands.Count; s++)
            for (var b = 0; b < _strands[s].Length; b++)
                if (_strands[s][b] != null) _strands[s][b].localRotation = _rest[s][b];
    }

    /// <summary>Stops swinging and puts the bones back at rest.</summary>
    public void Release()
    {
        _each?.Dispose();
        _each = null;
        Chains.Forget(this);
        PutBack();
    }

    /// <summary>The chain for a log: strands, nodes, limits, capsules and how far its tips hang
    /// from their rest places.</summary>
    public string Describe()
    {
        var nodes = _strands.Sum(s => s.Length);
        var drift = 0f;
        for (var s = 0; s < _strands.Count; s++)
            if (_strands[s].Length > 0 && _strands[s][^1] is { } tip && tip != null)
            {
                var k = _nodes[s][^1] * 3;
                drift = Math.Max(drift, (tip.position - new Vector3((float)_state.Nodes[k], (float)_state.Nodes[k + 1], (float)_state.Nodes[k + 2])).magnitude);
            }
        return FormattableString.Invariant(
            $"{_strands.Count} strands, {nodes} bones from {(_anchor != null ? _anchor.name : "a lost anchor")}, {_limits} limits, {_capsules} capsules, ") +
            FormattableString.Invariant($"weight {_spec.Weight:0.##} damping {_spec.Damping:0.##} stiffness {_spec.Stiffness:0.##} gravity {_spec.Gravity:0.##} scale {_spec.Scale:0.###}, ") +
            $"{(_linkSide ? "side links, " : "")}{(_loop ? "looped, " : "")}" +
            (Swinging ? FormattableString.Invariant($"swinging ({_steps} steps, tips {drift:0.###} m off their nodes)") : Chains.Enabled ? "released" : "at rest (cloth physics off)");
    }

    private static double[] Matrix(Matrix4x4 m) =>
        [m.m00, m.m10, m.m20, m.m30, m.m01, m.m11, m.m21, m.m31, m.m02, m.m12, m.m22, m.m32, m.m03, m.m13, m.m23, m.m33];
}

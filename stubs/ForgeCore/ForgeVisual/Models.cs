// Stand-in for the framework mod's ForgeVisual model helpers (Models, PoseTarget, PoseCopy,
// OwnBodyCut, FirstPersonWear, FirstPersonWearOptions, BodyParts, SkinRebind): finding and
// layering a model's parts, a model's bones following a humanoid body's pose, its arms worn on the
// game's first-person arms, and a skeleton's rest pose. The framework cannot be had here. Poses are
// copied each late update (ForgeCore's Frame) as turns of each bone from where it stood when bound,
// the model's hip moving with the body's scaled by their heights; the arms' two-bone reach is
// not solved. Nothing is drawn.
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeVisual;

/// <summary>The body's parts a first-person wear hides on the game's own model.</summary>
[Flags]
public enum BodyParts { Arms = 1, Hands = 2 }

/// <summary>The rig's joints by the engine's humanoid bones.</summary>
internal static class HumanBones
{
    private static readonly HumanBodyBones?[] Of = ClipRig.Names.Select(n =>
        n == "hip" ? HumanBodyBones.Hips
        : Enum.TryParse<HumanBodyBones>(char.ToUpperInvariant(n[0]) + n[1..], out var b) ? b : (HumanBodyBones?)null).ToArray();

    /// <summary>The body's bone for a rig joint, or null.</summary>
    public static Transform Bone(Animator body, int joint) =>
        body != null && joint >= 0 && joint < Of.Length && Of[joint] is { } b ? body.GetBoneTransform(b) : null;
}

public static class Models
{
    /// <summary>Sets the layer of a node and everything under it.</summary>
    public static void SetLayer(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (var i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i), layer);
    }

    /// <summary>Whether a renderer draws a mesh (a mesh renderer with a mesh, or a skinned one).</summary>
    public static bool IsMesh(Renderer r) => r switch
    {
        SkinnedMeshRenderer s => s.sharedMesh != null,
        MeshRenderer m => m.GetComponent<MeshFilter>() is { } f && f != null && f.sharedMesh != null,
        _ => false,
    };

    /// <summary>Whether a renderer is drawn now: enabled, active and with a material.</summary>
    public static bool Drawn(Renderer r) =>
        r != null && r.enabled && r.gameObject.activeInHierarchy && r.sharedMaterials.Any(m => m != null);

    /// <summary>The first node of a name under a root (the root included), depth first.</summary>
    public static Transform Find(Transform root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        for (var i = 0; i < root.childCount; i++)
            if (Find(root.GetChild(i), name) is { } found) return found;
        return null;
    }

    /// <summary>The model's bones for each link; null (logged) when a linked bone is missing.</summary>
    public static PoseTarget ReadPoseTarget(Transform root, SkinnedMeshRenderer renderer, PoseLink[] links, string label)
    {
        var bones = new Transform[ClipRig.Names.Length];
        foreach (var link in links)
        {
            Transform bone = null;
            foreach (var b in renderer.bones)
                if (b != null && b.name == link.Bone) { bone = b; break; }
            bone ??= Find(root, link.Bone);
            if (bone == null)
            {
                Log.For("ForgeVisual").Error("pose-target", $"{label}: the model has no bone {link.Bone} for {ClipRig.Names[link.Joint]}");
                return null;
            }
            bones[link.Joint] = bone;
        }
        return new PoseTarget(root, links, bones);
    }

    /// <summary>The model's bones following the body's pose; null (logged) when the body has no
    /// humanoid hips.</summary>
    public static PoseCopy CopyPose(Animator body, PoseTarget target, (int Upper, int Lower, int Hand)[] reach, string label)
    {
        if (body == null || !body.isHuman || HumanBones.Bone(body, 0) == null || target.Bone(0) == null)
        {
            Log.For("ForgeVisual").Error("pose-copy", $"{label}: the body has no humanoid hips to follow");
            return null;
        }
        return new PoseCopy(body, target);
    }

    /// <summary>Keeps these bones of the renderer out of the first-person view.</summary>
    public static OwnBodyCut LeaveOutInFirstPerson(SkinnedMeshRenderer renderer, List<Transform> bones) => new();

    /// <summary>A model's arms worn on the agent's first-person arms, following their bones;
    /// null (logged, the model destroyed) when the agent has no first-person arms.</summary>
    public static FirstPersonWear WearFirstPerson(PlayerAgent agent, GameObject model, FirstPersonWearOptions options)
    {
        var arms = agent != null && agent.FPItemHolder != null ? agent.FPItemHolder.FPSArms : null;
        var renderer = model.GetComponent<SkinnedMeshRenderer>();
        if (arms == null || arms.m_anim == null || renderer == null)
        {
            Log.For("ForgeVisual").Error("first-person-wear", $"{options.Label}: {(renderer == null ? "the model has no skinned mesh" : "the player has no first-person arms")}");
            UnityEngine.Object.Destroy(model);
            return null;
        }
        return new FirstPersonWear(arms, model, renderer, options);
    }
}

/// <summary>A model's bones by rig joint.</summary>
public sealed class PoseTarget
{
    private readonly Transform[] _bones;

    internal PoseTarget(Transform root, PoseLink[] links, Transform[] bones)
    {
        Root = root;
        Links = links;
        _bones = bones;
    }

    public Transform Root { get; }
    public IReadOnlyList<PoseLink> Links { get; }

    /// <summary>The bone linked to a rig joint, or null.</summary>
    public Transform Bone(int joint) => joint >= 0 && joint < _bones.Length ? _bones[joint] : null;
}

/// <summary>A model following a body's pose. Each followed bone turns in the world as the body's
/// bone turned since the copy was made; the hip moves with the body's, scaled by their heights.</summary>
public sealed class PoseCopy
{
    private readonly Animator _body;
    private readonly PoseTarget _target;
    private readonly List<(Transform Body, Transform Model, Quaternion BodyRest, Quaternion ModelRest, Quaternion ModelLocal)> _pairs = new();
    private readonly Vector3 _bodyHip, _modelHip;
    private readonly Vector3 _modelHipLocal;
    private IDisposable _each;

    internal PoseCopy(Animator body, PoseTarget target)
    {
        _body = body;
        _target = target;
        foreach (var link in target.Links)
            if (HumanBones.Bone(body, link.Joint) is { } b && target.Bone(link.Joint) is { } m)
                _pairs.Add((b, m, b.rotation, m.rotation, m.localRotation));
        var frame = body.transform;
        _bodyHip = frame.InverseTransformPoint(HumanBones.Bone(body, 0).position);
        _modelHip = frame.InverseTransformPoint(target.Bone(0).position);
        _modelHipLocal = target.Bone(0).localPosition;
        Scale = Math.Abs(_bodyHip.y) > 1e-5f ? _modelHip.y / _bodyHip.y : 1f;
    }

    /// <summary>The model's hip height over the body's: how the hip's moves are scaled.</summary>
    public float Scale { get; }

    /// <summary>Follows the body from now on, each late update.</summary>
    public void Follow()
    {
        Copy();
        _each ??= Frame.OnLateUpdate("ForgeVisual", Copy);
    }

    private void Copy()
    {
        if (_body == null || _target.Root == null) { Release(); return; }
        var frame = _body.transform;
        var hip = _target.Bone(0);
        var moved = frame.InverseTransformPoint(HumanBones.Bone(_body, 0).position) - _bodyHip;
        hip.position = frame.TransformPoint(_modelHip + moved * Scale);
        // Links come in rig order, a parent before its children.
        foreach (var (body, model, bodyRest, modelRest, _) in _pairs)
            if (body != null && model != null)
                model.rotation = body.rotation * Quaternion.Inverse(bodyRest) * modelRest;
    }

    /// <summary>Stops following and puts the model's bones back as they stood.</summary>
    public void Release()
    {
        _each?.Dispose();
        _each = null;
        foreach (var (_, model, _, _, local) in _pairs)
            if (model != null) model.localRotation = local;
        if (_target.Bone(0) is { } hip && hip != null) hip.localPosition = _modelHipLocal;
    }
}

/// <summary>Bones of a renderer kept out of the first-person view (the engine collapses them for
/// the first-person camera only) until disposed; nothing is drawn here, so there is nothing to cut.</summary>
public sealed class OwnBodyCut : IDisposable
{
    public void Dispose() { }
}

public sealed class FirstPersonWearOptions
{
    /// <summary>The model's bones to put on the arms' joints.</summary>
    public WearBone[] Bones { get; set; } = [];
    /// <summary>The game's own parts to hide while worn.</summary>
    public BodyParts Hide { get; set; }
    /// <summary>Whether the bones under a worn bone come along with it.</summary>
    public bool Descendants { get; set; }
    /// <summary>The model's surfaces (submeshes) left out.</summary>
    public List<int> LeaveOut { get; set; } = new();
    public string Label { get; set; } = "";
}

/// <summary>A model worn on a player's first-person arms: parented to them, each worn bone put on
/// its arm joint and turned as the joint turned since the wear was made (the bones under it come
/// along as its children), the game's arms hidden while active.</summary>
public sealed class FirstPersonWear
{
    private static readonly List<FirstPersonWear> Worn = new();

    private readonly PlayerFPSBody _arms;
    private readonly FirstPersonWearOptions _options;
    private readonly List<(Transform Arm, Transform Bone, Quaternion ArmRest, Quaternion BoneRest)> _pairs = new();
    private readonly List<Renderer> _hidden = new();
    private IDisposable _each;

    internal FirstPersonWear(PlayerFPSBody arms, GameObject model, SkinnedMeshRenderer renderer, FirstPersonWearOptions options)
    {
        _arms = arms;
        _options = options;
        Model = model;
        Renderer = renderer;
        model.SetActive(false);
        model.transform.SetParent(arms.transform, false);
        Models.SetLayer(model.transform, arms.gameObject.layer);
        var materials = renderer.sharedMaterials.ToArray();
        foreach (var i in options.LeaveOut)
            if (i >= 0 && i < materials.Length) materials[i] = null;
        renderer.sharedMaterials = materials;
        foreach (var wear in options.Bones)
            if (HumanBones.Bone(arms.m_anim, wear.Joint) is { } arm && Models.Find(model.transform, wear.Bone) is { } bone)
                _pairs.Add((arm, bone, arm.rotation, bone.rotation));
    }

    public GameObject Model { get; }
    public SkinnedMeshRenderer Renderer { get; }
    public bool Active => _each != null;

    /// <summary>While the model and the arms it is worn on are there.</summary>
    public bool Alive => Model != null && _arms != null;

    /// <summary>The active wear on these first-person arms, or null.</summary>
    public static FirstPersonWear VisibleArms(PlayerFPSBody arms)
    {
        Worn.RemoveAll(w => !w.Alive);
        return arms == null ? null : Worn.LastOrDefault(w => w.Active && w._arms.Pointer == arms.Pointer);
    }

    /// <summary>Shows the model on the arms, hides what the options hide, and follows.</summary>
    public void Activate()
    {
        if (!Alive || Active) return;
        Model.SetActive(true);
        if ((_options.Hide & (BodyParts.Arms | BodyParts.Hands)) != 0)
            foreach (var r in _arms.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.enabled && !r.transform.IsChildOf(Model.transform)) { r.enabled = false; _hidden.Add(r); }
        Follow();
        _each = Frame.OnLateUpdate("ForgeVisual", Follow);
        Worn.Add(this);
    }

    private void Follow()
    {
        if (!Alive) { Destroy(); return; }
        foreach (var (arm, bone, armRest, boneRest) in _pairs)
            if (arm != null && bone != null)
            {
                bone.rotation = arm.rotation * Quaternion.Inverse(armRest) * boneRest;
                bone.position = arm.position;
            }
    }

    /// <summary>Takes the model off, shows the game's arms again and destroys the model.</summary>
    public void Destroy()
    {
        _each?.Dispose();
        _each = null;
        Worn.Remove(this);
        foreach (var r in _hidden) if (r != null) r.enabled = true;
        _hidden.Clear();
        if (Model != null) UnityEngine.Object.Destroy(Model);
    }
}

/// <summary>A skeleton's rest pose, read back from its skinned meshes.</summary>
public static class SkinRebind
{
    /// <summary>Each skinned bone under a root by its pointer: its rest matrix in the root's
    /// space, from the mesh's bind pose, or its pose now where the mesh has none.</summary>
    public static Dictionary<IntPtr, Matrix4x4> BindRest(Transform root)
    {
        var rest = new Dictionary<IntPtr, Matrix4x4>();
        var toRoot = root.worldToLocalMatrix;
        foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var bones = r.bones;
            var poses = r.sharedMesh != null ? r.sharedMesh.bindposes : null;
            for (var i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (bone == null || rest.ContainsKey(bone.Pointer)) continue;
                rest[bone.Pointer] = poses != null && i < poses.Length
                    ? toRoot * r.transform.localToWorldMatrix * poses[i].inverse
                    : toRoot * bone.localToWorldMatrix;
            }
        }
        return rest;
    }
}

using BepInEx;
using BepInEx.Unity.IL2CPP;
using Gear;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using ForgeCore;
using ForgeSkin.Format;
using Player;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>
/// Plays a packaged inspect's finger motion on the first-person arm rig, one track per hand.
/// </summary>
internal static class InspectFingers
{
    private static ForgeVisual.JointPlayer _arms;
    private static nint _animator;
    private static ForgeVisual.JointTrack _off;
    private static ForgeVisual.JointTrack _grip;
    private static string _motion;
    private static int _posedFrame = -1;
    private static int _appliedFrame = -1;
    private static bool _requestedOff;
    private static bool _requestedGrip;
    private static bool _notedApplied;

    /// <summary>The first-person arm rig the fingers are animated on.</summary>
    internal static ForgeVisual.JointPlayer Arms => _arms;

    /// <summary>That rig's Animator.</summary>
    internal static Animator Body { get; private set; }

    /// <summary>True when one hand's track is playing in the pose applied this frame.</summary>
    internal static bool Applied(bool right) =>
        _appliedFrame == Frame.Count && (right ? _grip : _off).Playing;

    /// <summary>
    /// Start the finger tracks of the hands <paramref name="clip"/> shapes, on the arm rig of
    /// <paramref name="anim"/> (bound again when the animator changes). A failure leaves the game's grip.
    /// </summary>
    public static void Start(InspectClip clip, Animator anim)
    {
        _motion = clip.Id;
        _requestedGrip = clip.Shapes(true);
        _requestedOff = clip.Shapes(false);
        _notedApplied = false;
        if (!_requestedGrip && !_requestedOff) return;
        try
        {
            if (anim.Pointer != _animator)
            {
                _arms = ForgeVisual.JointPlayer.Bind(anim) ?? throw new InvalidOperationException("the arms' animator is not humanoid");
                _animator = anim.Pointer;
                Body = anim;
            }
            if (_requestedGrip) _grip = Play(clip, true);
            if (_requestedOff) _off = Play(clip, false);
        }
        catch (Exception e)
        {
            Refuse(e.Message);
        }
    }

    /// <summary>
    /// Start one hand's finger track, after checking that its 15 finger joints (from 20,
    /// or from 35 for the right hand) exist on the rig.
    /// </summary>
    private static ForgeVisual.JointTrack Play(InspectClip clip, bool right)
    {
        // Left-hand finger joints are 20..34 and right-hand ones are 35..49. The 50-joint weight
        // array relies on this layout.
        int first = 20 + (right ? 15 : 0);
        for (int i = first; i < first + 15; i++)
        {
            Transform t = _arms.Bone(i);
            // WasCollected catches a joint whose native object is gone while the wrapper remains.
            if (t == null || t.WasCollected)
                throw new InvalidOperationException("finger joint is missing: " + ForgeVisual.ClipRig.Names[i]);
        }
        // Only this hand's fingers are masked in, at full weight.
        ForgeVisual.JointMask mask = new ForgeVisual.JointMask().Add(right ? ForgeVisual.BodyPart.FingersRight : ForgeVisual.BodyPart.FingersLeft, 1f);
        ForgeVisual.JointPlayback playback = new ForgeVisual.JointPlayback(Time.time, true, mask, 0f, 0f, 0f);
        return _arms.Play(
            InspectPlayback.FingerClip(clip, right),
            ref playback);
    }

    /// <summary>
    /// This frame's finger pose for the requested hands, at <paramref name="time"/> and
    /// <paramref name="weight"/>.
    /// </summary>
    public static void Pose(InspectClip clip, float time, float weight)
    {
        if (_motion == null) return;
        if (!_requestedOff && !_requestedGrip) return;
        // && binds tighter than ||. If either requested track has stopped, the whole motion is
        // dropped.
        if (_requestedOff && !_off.Playing || _requestedGrip && !_grip.Playing)
        {
            Refuse("the joint player stopped an inspect track");
            return;
        }
        if (_requestedOff) PoseHand(_off, clip, false, time, weight);
        if (_requestedGrip) PoseHand(_grip, clip, true, time, weight);
        // This marks the frame so that PoseArms applies this pose.
        _posedFrame = Frame.Count;
    }

    /// <summary>Seek <paramref name="track"/> to <paramref name="time"/> and weigh its finger joints.</summary>
    private static void PoseHand(ForgeVisual.JointTrack track, InspectClip clip, bool right, float time, float weight)
    {
        Span<float> value = stackalloc float[InspectClip.FingerValues];
        Span<float> clear = stackalloc float[5];
        Span<float> joints = stackalloc float[ForgeVisual.ClipRig.Names.Length];
        // Every joint outside this hand's 15 is weighted 0, so one hand's track never drives the
        // other hand or the arm.
        joints.Clear();
        clip.Fingers(right, time, value, clear);
        int first = 20 + (right ? 15 : 0);
        for (int i = 0; i < clear.Length; i++)
            joints.Slice(first + i * 3, 3).Fill(clear[i]);
        track.Seek(time);
        track.Weigh(weight);
        track.WeighJoints(joints);
    }

    /// <summary>
    /// Apply the pose set this frame to the arm rig, once per frame. A failure stops the
    /// finger motion.
    /// </summary>
    public static void PoseArms()
    {
        // The pose is applied only on a frame where Pose ran, and at most once. A frame without
        // Pose leaves the rig untouched.
        if (_posedFrame != Frame.Count || _appliedFrame == Frame.Count) return;
        try
        {
            Transform root = _arms?.Root;
            if (root == null || root.WasCollected) { Refuse("first-person arm rig disappeared"); return; }
            _arms.Pose();
            _appliedFrame = Frame.Count;
            // The note is logged once per motion. Forget resets the flag.
            if (_notedApplied) return;
            _notedApplied = true;
            ForgeSkinPlugin.Note($"inspect fingers {_motion}: applied grip={Applied(true)} off={Applied(false)}");
        }
        catch (Exception e)
        {
            Refuse(e.Message);
        }
    }

    private static void Refuse(string reason)
    {
        // The name is read before Stop, because Stop clears it through Forget.
        string motion = _motion;
        Stop();
        if (motion != null)
            ForgeSkinPlugin.Note($"inspect fingers {motion}: unavailable ({reason}); the fingers keep the game's grip");
    }

    /// <summary>
    /// Stop both tracks and forget the motion. The rig is kept.
    /// </summary>
    public static void Stop()
    {
        _off.Stop();
        _grip.Stop();
        Forget(arms: false);
    }

    /// <summary>
    /// Forget the tracks and the motion, and with <paramref name="arms"/> the rig too.
    /// </summary>
    public static void Forget(bool arms = true)
    {
        _off = _grip = default;
        _motion = null;
        // -1 marks that no frame has been posed or applied.
        _posedFrame = _appliedFrame = -1;
        _notedApplied = _requestedGrip = _requestedOff = false;
        if (arms)
        {
            _arms = null;
            _animator = 0;
            Body = null;
        }
    }
}
/// <summary>
/// The gun parts a packaged inspect moves, and the copy of a round it shows.
/// </summary>
internal sealed class InspectParts
{
    private const string Eject = "Front_SE";

    /// <summary>
    /// The round bone is named Cartridge, or in some models Catridge.
    /// </summary>
    private static bool IsRound(string name) =>
        name.StartsWith("Cartridge", StringComparison.Ordinal) ||
        name.StartsWith("Catridge", StringComparison.Ordinal);

    private sealed class Node
    {
        public Transform Transform;
        public GameObject Object;
        public int Part;
        public bool Round;
        public bool Shown;
        public System.Numerics.Vector3 GunAt;
        public System.Numerics.Quaternion GunTurn;
        public int Depth;
        public Vector3 RestAt;
        public Quaternion RestTurn;
        /// <summary>Descendants posed against the gun together with this node.</summary>
        public List<Kept> Kept;
    }

    private sealed class Kept
    {
        public Transform Transform;
        public System.Numerics.Vector3 GunAt;
        public System.Numerics.Quaternion GunTurn;
        public Vector3 RestAt;
        public Quaternion RestTurn;
    }

    private readonly Transform _gun;
    private readonly Node[] _nodes;
    private readonly Renderer _cartridge;
    private GameObject _copy;

    private InspectParts(Transform gun, Node[] nodes, Renderer cartridge)
    {
        _gun = gun;
        _nodes = nodes;
        _cartridge = cartridge;
    }

    /// <summary>
    /// The motion's parts found on the gun, each node's rest taken, ordered parents first; fills each part's pivot
    /// (its node, or the centre of its drawn meshes) and the carrier it hangs under into <paramref name="bind"/>.
    /// </summary>
    public static InspectParts Bind(InspectClip motion, Transform gun, GearPartHolder holder, Dictionary<string, List<Transform>> names,
        List<(Renderer renderer, System.Numerics.Vector3 min, System.Numerics.Vector3 max)> meshes, InspectBind bind)
    {
        InspectClipPart[] parts = motion.Parts;
        bind.Pivot = new System.Numerics.Vector3[parts.Length];
        bind.Under = Enumerable.Repeat(-1, parts.Length).ToArray();
        List<Node> nodes = new List<Node>();
        List<Transform>[] found = new List<Transform>[parts.Length];
        Renderer cartridge = Cartridge(holder);
        for (int i = 0; i < parts.Length; i++)
        {
            // The round is a copy of the magazine's, shown at the shell-eject point.
            found[i] = parts[i].IsRound
                ? cartridge != null && names.TryGetValue(Eject, out List<Transform> eject) ? new List<Transform> { eject[0] } : new List<Transform>()
                : Find(parts[i], holder, names);
            // An optional part the gun lacks is left out.
            foreach (Transform t in found[i])
                nodes.Add(new Node
                {
                    Transform = parts[i].IsRound ? null : t, Object = parts[i].IsRound ? null : t.gameObject, Part = i, Round = parts[i].IsRound,
                    GunAt = N(gun.InverseTransformPoint(t.position)), GunTurn = Q(Quaternion.Inverse(gun.rotation) * t.rotation),
                    RestAt = t.localPosition, RestTurn = t.localRotation, Depth = Depth(t, gun),
                });
            if (found[i].Count == 0) continue;
            // The centre of the drawn meshes under the part's nodes, or of the meshes drawn from the same mesh.
            HashSet<Mesh> own = found[i].SelectMany(t => t.GetComponentsInChildren<Renderer>(true)).Select(MeshOf).Where(m => m != null).ToHashSet();
            var boxes = meshes.Where(m => found[i].Any(t => Under(t, m.renderer.transform)) || own.Contains(MeshOf(m.renderer))).ToList();
            bind.Pivot[i] = parts[i].NodePivot || parts[i].IsRound || boxes.Count == 0
                ? N(gun.InverseTransformPoint(found[i][0].position))
                : (boxes.Select(b => b.min).Aggregate(System.Numerics.Vector3.Min) + boxes.Select(b => b.max).Aggregate(System.Numerics.Vector3.Max)) / 2f;
        }
        for (int i = 0; i < parts.Length; i++)
        {
            // A part hangs under the nearest carrier above its node.
            int depth = -1;
            for (int j = 0; j < parts.Length; j++)
            {
                if (j == i || !parts[j].Carrier || found[i].Count == 0) continue;
                foreach (Transform c in found[j])
                    if (c.Pointer != found[i][0].Pointer && Under(c, found[i][0]) && Depth(c, gun) > depth)
                        (bind.Under[i], depth) = (j, Depth(c, gun));
            }
        }
        // A part that carries nothing keeps the gun's magazine and sight where they are when they hang under it
        // and the motion does not move them itself.
        Transform[] pinned = new[] { holder != null ? holder.m_aMag : null, holder != null && holder.SightPart != null ? holder.SightPart.transform : null }
            .Where(t => t != null && !nodes.Any(n => n.Transform != null && n.Transform.Pointer == t.Pointer)).ToArray();
        foreach (Node n in nodes)
            if (n.Transform != null && !parts[n.Part].Carrier)
                n.Kept = pinned.Where(t => t.Pointer != n.Transform.Pointer && Under(n.Transform, t)).Select(t => new Kept
                {
                    Transform = t, GunAt = N(gun.InverseTransformPoint(t.position)), GunTurn = Q(Quaternion.Inverse(gun.rotation) * t.rotation),
                    RestAt = t.localPosition, RestTurn = t.localRotation,
                }).ToList();
        return new InspectParts(gun, nodes.OrderBy(n => n.Depth).ToArray(), cartridge);

        static int Depth(Transform t, Transform top)
        {
            int depth = 0;
            for (Transform u = t; u != null && u.Pointer != top.Pointer; u = u.parent) depth++;
            return depth;
        }
    }

    /// <summary>A renderer's shared mesh, for matching a copy against the one that draws it.</summary>
    public static Mesh MeshOf(Renderer r) =>
        r.TryCast<SkinnedMeshRenderer>() is { } smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;

    /// <summary>The weapon asset's transforms, grouped by name.</summary>
    public static Dictionary<string, List<Transform>> Names(Transform gun)
    {
        Dictionary<string, List<Transform>> names = new(StringComparer.Ordinal);
        // Inactive transforms are included. Transforms with the same name share one list.
        foreach (Transform t in gun.GetComponentsInChildren<Transform>(true))
        {
            if (!names.TryGetValue(t.name, out List<Transform> at))
                names[t.name] = at = new List<Transform>();
            at.Add(t);
        }
        return names;
    }

    /// <summary>A packaged inspect's shared dependencies, checked before it runs at all.</summary>
    public static string Missing(InspectClip motion, GearPartHolder holder, Dictionary<string, List<Transform>> names)
    {
        foreach (InspectClipPart part in motion.Parts)
        {
            // Optional parts never block the inspect. The first unmet requirement is returned as
            // the reason, and null means all are present.
            if (part.Optional) continue;
            if (part.IsRound)
            {
                if (Cartridge(holder) == null) return "no shown round in its magazine to put in the chamber";
                // A round part is placed at the shell-eject point, so that node must exist.
                if (!names.ContainsKey(Eject)) return "no shell-eject point (" + Eject + ")";
                continue;
            }
            List<Transform> at = Find(part, holder, names);
            if (at.Count == 0) return "no node " + string.Join(" or ", part.Nodes);
            // A node that exists but draws nothing does not satisfy the part.
            if (!at.Any(Drawn)) return "its " + string.Join(" or ", part.Nodes) + " draws nothing";
        }
        return null;
    }

    private static List<Transform> Find(InspectClipPart part, GearPartHolder holder, Dictionary<string, List<Transform>> names)
    {
        // "@mag" and "@sight" resolve through the holder rather than by name. Their list is empty
        // when the holder lacks them.
        if (part.Nodes[0] == "@mag")
            return holder != null && holder.m_aMag != null ? new List<Transform> { holder.m_aMag } : new List<Transform>();
        if (part.Nodes[0] == "@sight")
            return holder != null && holder.SightPart != null ? new List<Transform> { holder.SightPart.transform } : new List<Transform>();
        // The first alias bearing a drawn mesh: an empty container beside it is not an answer.
        List<Transform> fallback = null;
        foreach (string name in part.Nodes)
        {
            if (!names.TryGetValue(name, out List<Transform> at)) continue;
            // An alias that exists but draws nothing is used only when no later alias draws.
            if (at.Any(Drawn)) return at;           // the first the game draws wins
            fallback ??= at;
        }
        return fallback ?? new List<Transform>();
    }

    private static bool Drawn(Transform t)
    {
        // Without includeInactive, only renderers on active objects count as drawn.
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
            if (ForgeVisual.Models.IsMesh(r) && ForgeVisual.Models.Drawn(r)) return true;
        return false;
    }

    /// <summary>The shown round this model's magazine carries.</summary>
    private static Renderer Cartridge(GearPartHolder holder)
    {
        if (holder == null || holder.m_aMag == null) return null;
        foreach (Renderer r in holder.m_aMag.GetComponentsInChildren<Renderer>())
            if (IsRound(r.name) && ForgeVisual.Models.IsMesh(r) && ForgeVisual.Models.Drawn(r)) return r;
        return null;
    }

    public void Start(Transform gun)
    {
        if (_cartridge == null || _cartridge.WasCollected) return;
        foreach (Node n in _nodes)
        {
            if (!n.Round) continue;
            // One copy is made and shared by every round node. It is parented to the gun, so it
            // moves with it.
            _copy ??= UnityEngine.Object.Instantiate(_cartridge.gameObject, gun);
            _copy.name = "ForgeSkin inspect round";
            // The copy's local scale is set so that its world size matches the magazine round's. A
            // round at world scale 0.5 under a gun at 2 gets local 0.25.
            _copy.transform.localScale = U(N(_cartridge.transform.lossyScale) / N(gun.lossyScale));
            // The copy starts hidden with Shown false. Pose activates it on the first frame that
            // shows the round.
            _copy.SetActive(false);
            n.Transform = _copy.transform;
            n.Object = _copy;
            n.Shown = false;
        }
    }

    /// <summary>Set every part, and the descendants kept with it, under this frame's poses.</summary>
    public void Pose(InspectFrame frame)
    {
        foreach (Node n in _nodes)
        {
            if (n.Transform == null || n.Transform.WasCollected) continue;
            System.Numerics.Quaternion turn = frame.PartTurn[n.Part];
            System.Numerics.Vector3 move = frame.PartMove[n.Part];
            bool shown = frame.PartShown[n.Part];
            // SetActive is called only when visibility changes.
            if (n.Round && shown != n.Shown) n.Object.SetActive(n.Shown = shown);
            // The frame turns the rest position about the gun's origin and then adds its move. A
            // rest point (0,0,1) turned 90° about Y and moved (0,0.1,0) lands at (1,0.1,0) in gun
            // space.
            n.Transform.SetPositionAndRotation(
                _gun.TransformPoint(U(System.Numerics.Vector3.Transform(n.GunAt, turn) + move)),
                _gun.rotation * U(System.Numerics.Quaternion.Normalize(turn * n.GunTurn)));
            // Kept descendants are reset to their fixed gun-space placement after the parent
            // moves, so they do not follow its turn.
            if (n.Kept != null)
                foreach (Kept k in n.Kept)
                    if (!k.Transform.WasCollected)
                        k.Transform.SetPositionAndRotation(_gun.TransformPoint(U(k.GunAt)), _gun.rotation * U(k.GunTurn));
        }
    }

    /// <summary>
    /// Each part's current placement in camera space, by part index: its pivot's position,
    /// its turn, and whether it shows.
    /// </summary>
    public object[] Readback(Camera camera, InspectBind bind)
    {
        object[] read = new object[bind.Pivot.Length];
        System.Numerics.Quaternion rotation = System.Numerics.Quaternion.Inverse(Q(_gun.rotation));
        System.Numerics.Quaternion look = System.Numerics.Quaternion.Inverse(Q(camera.transform.rotation));
        foreach (Node n in _nodes)
        {
            // Nodes sharing a part index report the first one met.
            if (n.Transform == null || n.Transform.WasCollected || read[n.Part] != null) continue;
            // This undoes Pose's turn·GunTurn. It leaves the turn the frame applied in gun space,
            // without the bone's rest turn.
            System.Numerics.Quaternion turn = System.Numerics.Quaternion.Normalize(rotation * Q(n.Transform.rotation) * System.Numerics.Quaternion.Inverse(n.GunTurn));
            // This is the pivot's gun-space position after the pose. Pose puts GunAt at
            // turn·GunAt+move, so the pivot lands at the node's position plus turn·(Pivot−GunAt).
            System.Numerics.Vector3 move = N(_gun.InverseTransformPoint(n.Transform.position)) +
                System.Numerics.Vector3.Transform(bind.Pivot[n.Part] - n.GunAt, turn);
            read[n.Part] = new
            {
                at = N(camera.transform.InverseTransformPoint(_gun.TransformPoint(U(move)))),
                rot = System.Numerics.Quaternion.Normalize(look * Q(_gun.rotation) * turn),
                shown = !n.Round || n.Shown
            };
        }
        return read;
    }

    /// <summary>
    /// Whether the round copy is shown, and each moved bone and kept descendant against
    /// its rest.
    /// </summary>
    public object Restoration() => new
    {
        roundVisible = _nodes.Any(n => n.Round && n.Object != null && !n.Object.WasCollected && n.Object.activeInHierarchy),
        nodes = _nodes.Where(n => !n.Round && n.Transform != null && !n.Transform.WasCollected)
            .SelectMany(n => new[] { AgainstRest(n.Transform, n.RestAt, n.RestTurn) }
                .Concat((n.Kept ?? new List<Kept>()).Where(k => k.Transform != null && !k.Transform.WasCollected)
                    .Select(k => AgainstRest(k.Transform, k.RestAt, k.RestTurn)))).ToArray()
    };

    /// <summary>Put every bone back where it was, and drop our copy.</summary>
    public void Restore()
    {
        foreach (Node n in _nodes)
        {
            if (n.Round || n.Transform == null || n.Transform.WasCollected) continue;
            // Rest is restored in local space. The round is skipped because its copy is destroyed
            // below.
            n.Transform.localPosition = n.RestAt;
            n.Transform.localRotation = n.RestTurn;
            foreach (Kept k in n.Kept ?? new List<Kept>())
                if (!k.Transform.WasCollected) { k.Transform.localPosition = k.RestAt; k.Transform.localRotation = k.RestTurn; }
        }
        if (_copy != null && !_copy.WasCollected) UnityEngine.Object.Destroy(_copy);
        // Clearing the field lets a later Start make a fresh copy.
        _copy = null;
    }


    private static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
    private static System.Numerics.Quaternion Q(Quaternion q) => new(q.x, q.y, q.z, q.w);
    private static Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static Quaternion U(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>Whether <paramref name="node"/> is <paramref name="top"/> or under it.</summary>
    internal static bool Under(Transform top, Transform node)
    {
        for (Transform u = node; u != null; u = u.parent)
            if (u.Pointer == top.Pointer) return true;
        return false;
    }

    /// <summary>One bone's local placement against its rest: its name, both placements,
    /// and the distance in millimetres and the angle in degrees between them.</summary>
    internal static object AgainstRest(Transform t, Vector3 at, Quaternion turn) => new
    {
        name = t.name,
        at = N(t.localPosition),
        rot = Q(t.localRotation),
        restAt = N(at),
        restRot = Q(turn),
        errorMm = 1000f * Vector3.Distance(t.localPosition, at),
        errorDegrees = Quaternion.Angle(t.localRotation, turn)
    };
}

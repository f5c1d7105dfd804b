using System;
using System.Collections.Generic;
using System.Linq;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace ForgeSkin.Plugin;

/// <summary>The brass: once the shell pools are set up, they are handed on to be skinned.</summary>
[HarmonyPatch(typeof(WeaponShellManager), nameof(WeaponShellManager.SetupPools))]
internal static class ShellPoolsHook
{
    private static void Postfix(WeaponShellManager __instance)
    {
        try
        {
            if (ForgeCore.NativeObjects.Is<WeaponShellManager>(__instance))
                Shells.PoolsSetUp(__instance);
        }
        catch (Exception ex) { ForgeSkinPlugin.Fail("skin-shells-setup-failed", "shells: " + ex.Message, ex); }
    }
}

/// <summary>While a weapon throws out a casing, its shell type may be redirected to a skinned one.</summary>
[HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.EjectCasing))]
internal static class EjectCasingHook
{
    private static void Prefix(BulletWeapon __instance, out (bool Did, ShellTypes Was) __state)
    {
        __state = default;
        if (!ForgeCore.NativeObjects.Is<BulletWeapon>(__instance)) return;
        // Did stays false when the check fails or nothing is redirected, so the postfix only
        // writes back a shell type that was actually swapped.
        __state.Did = Shells.Redirect(__instance, out __state.Was);
    }
    /// <summary>The weapon's own shell type is put back once the casing is out.</summary>
    private static void Postfix(BulletWeapon __instance, (bool Did, ShellTypes Was) __state)
    {
        // This runs after the casing has gone out with the skinned type. Without it, the weapon
        // would keep the redirected type for good.
        if (__state.Did) __instance.ShellCasingData.ShellCasingType = __state.Was;
    }
}

/// <summary>One replaced part, for while it is shown: whatever it is replaced by and moved by,
/// where it stood, and the renderers it is being drawn by instead.</summary>
internal sealed partial class PartPose
{
    private readonly Transform _transform;
    private readonly ForgeSkin.Format.PartTransform _part;
    private readonly Vector3 _position;
    private readonly Vector3 _scale;
    private readonly Quaternion _rotation;
    private readonly Renderer[] _hidden;
    private readonly HashSet<IntPtr> _partRoots;
    private readonly MeshFilter? _filter;
    private readonly Mesh? _mesh, _vanillaMesh;

    public PartPose(Transform transform, ForgeSkin.Format.PartTransform part, HashSet<IntPtr> partRoots,
        Mesh? mesh)
    {
        _transform = transform; _part = part; _partRoots = partRoots;
        // The check throws before any pose is taken or written. A part that fails leaves the model
        // as it was.
        if (mesh != null)
        {
            _filter = transform.GetComponent<MeshFilter>();
            if (_filter == null || _filter.sharedMesh == null)
                throw new InvalidOperationException(part.Part + "/" + part.Path + ": no model of its own to replace"
                    + (transform.GetComponent<SkinnedMeshRenderer>() != null ? " (skinned meshes are not supported)" : ""));
            (_mesh, _vanillaMesh) = (mesh, _filter.sharedMesh);
        }
        // The pose is captured before Write moves anything, so Revert returns to the game's own
        // values and not the skinned ones.
        _position = transform.localPosition; _rotation = transform.localRotation; _scale = transform.localScale;
        // Only renderers already enabled are taken. Revert then re-enables just those, and ones
        // the game had switched off stay off.
        _hidden = part.Visible == false    // Asked for outright, and not through some default that asks nothing.
            ? transform.GetComponentsInChildren<Renderer>(true)  // its parts too, and whatever is made of it:
                .Where(r => r.enabled && !UnderOtherPart(r.transform)).ToArray()   // but not what lies under another part.
            : Array.Empty<Renderer>();
        Write();
    }

    /// <summary>What is asked of it, now.</summary>
    public void Write()
    {
        // When the transform is gone, nothing is written, not even the hiding or the mesh.
        if (_transform == null) return;
        if (_part.Position != null) _transform.localPosition = new Vector3(_part.Position[0], _part.Position[1], _part.Position[2]);
        if (_part.Rotation != null) _transform.localEulerAngles = new Vector3(_part.Rotation[0], _part.Rotation[1], _part.Rotation[2]);
        if (_part.Scale != null) _transform.localScale = new Vector3(_part.Scale[0], _part.Scale[1], _part.Scale[2]);
        foreach (var r in _hidden) if (r != null) r.enabled = false;
        if (_filter != null) _filter.sharedMesh = _mesh;
    }

    public string Describe()
        => _transform == null ? "gone"
        : $"local position {ForgeSkinPlugin.Vec(_transform.localPosition)} euler {ForgeSkinPlugin.Vec(_transform.localEulerAngles)} scale {ForgeSkinPlugin.Vec(_transform.localScale)}"
          + (_transform.GetComponentInParent<Animator>() is var a && a != null ? $", under animator {a.name}" : ", no animator");

    /// <summary>Back to the model as the game built it.</summary>
    public void Revert()
    {
        // Renderers and the mesh are restored even when the transform is gone. Only the pose needs
        // it.
        foreach (var r in _hidden) if (r != null) r.enabled = true;
        // The model comes out again: what a skin changed, taken with it.
        if (_filter != null) _filter.sharedMesh = _vanillaMesh;
        if (_transform == null) return;
        _transform.localPosition = _position; _transform.localRotation = _rotation; _transform.localScale = _scale;
    }
}

/// <summary>A cue that passes a trigger on to a motion table.</summary>
internal sealed class MotionCue : ITriggered
{
    private readonly ForgeSkin.Format.MotionTable _table;
    private readonly ForgeSkin.Format.Trigger _trigger;
    /// <summary>The fraction handed to the motion table with the trigger.</summary>
    public readonly float Fraction;

    public MotionCue(ForgeSkin.Format.MotionTable table, ForgeSkin.Format.Trigger trigger, float fraction)
    { _table = table; _trigger = trigger; Fraction = fraction; }

    public void Start(float time) => _table.Hear(_trigger, time, Fraction);
    public void Update(float time) { }
    public void Ended() => _table.LowAmmoEnded(Fraction);
}

/// <summary>An attachment on the weapon being worked by the same motion the weapon is.</summary>
internal sealed class AttachmentMotion : ITriggered
{
    private readonly ForgeSkin.Format.MotionTable _table;
    private readonly Transform _root;
    private readonly Vector3 _position;
    private readonly Vector3 _scale;
    private readonly Quaternion _rotation;
    private bool _moved;

    public AttachmentMotion(ForgeSkin.Format.MotionTable table, Transform root)
    {
        _table = table; _root = root;
        _position = root.localPosition; _rotation = root.localRotation; _scale = root.localScale;
    }

    public void Start(float time) { }
    public void Update(float time)
    {
        _table.Update(time);
        if (!_table.Active)
        {
            // _moved makes the rest pose get written back once, on the frame the motion stops, and
            // not on every idle frame after that.
            if (!_moved) return;
            _moved = false;
            _root.localPosition = _position;
            _root.localRotation = _rotation;
            _root.localScale = _scale;
            return;
        }
        _moved = true;
        var offset = _table.Offset; var turn = _table.Turn; var scale = _table.Scale;
        // The offset is turned by the rest rotation, so it is measured along the attachment's own
        // axes, not its parent's.
        _root.localPosition = _position + _rotation * new Vector3(offset[0], offset[1], offset[2]);
        // The four numbers are used raw as a quaternion and are never normalised here.
        _root.localRotation = _rotation * new Quaternion(turn[0], turn[1], turn[2], turn[3]);
        // The scale multiplies per axis. For example, a rest scale (1, 2, 1) times (1.5, 1, 1)
        // gives (1.5, 2, 1).
        _root.localScale = new Vector3(_scale.x * scale[0], _scale.y * scale[1], _scale.z * scale[2]);
    }
}

/// <summary>Colour while a motion is going on, off again once none is - for every material the
/// part is drawn with.</summary>
internal sealed class ColourMotion : ITriggered
{
    private readonly ForgeSkin.Format.MotionTable _table;
    private readonly Material[] _materials;
    private readonly bool[] _hdr, _glowed;
    private readonly Color[] _rest, _base;
    private bool _shown;

    public ColourMotion(ForgeSkin.Format.MotionTable table, Material[] materials)
    {
        _table = table; _materials = materials;
        int n = materials.Length;
        _hdr = new bool[n]; _glowed = new bool[n]; _rest = new Color[n]; _base = new Color[n];
        for (int i = 0; i < n; i++)
        {
            var m = materials[i];
            _hdr[i] = ForgeVisual.Glow.IsHdr(m, "_EmissiveColor");
            _glowed[i] = m.IsKeywordEnabled(SkinnedGear.EmissiveKeyword);
            // The resting colour is read once, here. Later changes by the game are overwritten
            // when a motion ends.
            _rest[i] = m.GetColor(SkinnedGear.EmissiveColor);
            // A material without emission starts from black, so only the added colour shows while
            // the motion runs.
            _base[i] = _glowed[i]
                ? new Color(Srgb(_rest[i].r, _hdr[i]), Srgb(_rest[i].g, _hdr[i]), Srgb(_rest[i].b, _hdr[i]))
                : Color.black;
        }
    }

    /// <summary>
    /// This brings the stored colour back to the 0.01 reference that Glow scales by. For HDR, a
    /// value of 0.005 gives ToSrgb(0.5).
    /// </summary>
    private static float Srgb(float value, bool hdr) => hdr
        ? ForgeVisual.ColourSpace.ToSrgb(value / 0.01f)
        : ForgeVisual.ColourSpace.ToSrgb(ForgeVisual.ColourSpace.ToLinear(value) / ForgeVisual.ColourSpace.ToLinear(0.01f));

    public void Start(float time) { }
    public void Update(float time)
    {
        _table.Update(time);
        if (!_table.Active)
        {
            if (!_shown) return;
            _shown = false;
            for (int i = 0; i < _materials.Length; i++)
            {
                ForgeVisual.Glow.SetColour(_materials[i], _rest[i]);
                // Emission is switched back off only where the material had it off to begin with.
                if (!_glowed[i]) SkinnedGear.SetEmissive(_materials[i], false);
            }
            return;
        }
        // Lit while the motion runs: the base colour scaled, plus a colour added. Off again when the motion ends.
        if (!_shown) for (int i = 0; i < _materials.Length; i++)
            if (!_glowed[i]) SkinnedGear.SetEmissive(_materials[i], true);
        _shown = true;
        float keep = _table.Keep;
        var add = _table.Add;
        for (int i = 0; i < _materials.Length; i++)
        {
            var b = _base[i];
            bool hdr = _hdr[i];
            // Alpha is kept from the resting colour. Only red, green and blue follow the motion.
            ForgeVisual.Glow.SetColour(_materials[i], new Color(
                ForgeVisual.ColourSpace.Glow(b.r * keep + add[0], 0.01f, hdr),
                ForgeVisual.ColourSpace.Glow(b.g * keep + add[1], 0.01f, hdr),
                ForgeVisual.ColourSpace.Glow(b.b * keep + add[2], 0.01f, hdr),
                _rest[i].a));
        }
    }
}

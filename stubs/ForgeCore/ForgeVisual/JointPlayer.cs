// Stand-in for the framework mod's ForgeVisual joint animation (JointPlayer, JointTrack, JointMask,
// JointPlayback, BodyPart) and arm drive (ArmDrive, ArmJoint): clips of rig-joint turns played on a
// humanoid Animator's bones, and single arm and finger joints turned directly. The framework
// cannot be had here. A player binds to an Animator's humanoid bones (their turns when bound are
// the bases); Pose() writes the playing tracks' turns on the bones, each blended from the base by
// its weight, fades and joint weights. A player with tracks also poses itself each late update
// (ForgeCore's Frame). Time is the engine's Time.time.
using ForgeCore;
using UnityEngine;
using N = System.Numerics;

namespace ForgeVisual;

/// <summary>Parts of the rig a mask can take in.</summary>
public enum BodyPart { RightArm, RightForearm, FingersLeft, FingersRight }

/// <summary>A weight for each rig joint; joints not added weigh 0.</summary>
public sealed class JointMask
{
    internal readonly float[] Weights = new float[ClipRig.Names.Length];

    /// <summary>Takes a part in at a weight.</summary>
    public JointMask Add(BodyPart part, float weight)
    {
        foreach (var j in Joints(part)) Weights[j] = weight;
        return this;
    }

    /// <summary>A part's rig joints, from the root of the part outward.</summary>
    public static int[] Joints(BodyPart part) => part switch
    {
        BodyPart.RightArm => Named("rightUpperArm", "rightLowerArm", "rightHand"),
        BodyPart.RightForearm => Named("rightLowerArm", "rightHand"),
        BodyPart.FingersLeft => Fingers("left"),
        _ => Fingers("right"),
    };

    private static int[] Named(params string[] names) => names.Select(n => Array.IndexOf(ClipRig.Names, n)).ToArray();

    private static int[] Fingers(string side) => Enumerable.Range(0, ClipRig.Names.Length)
        .Where(j => ClipRig.Names[j].StartsWith(side, StringComparison.Ordinal)
                    && (ClipRig.Names[j].EndsWith("Proximal") || ClipRig.Names[j].EndsWith("Intermediate") || ClipRig.Names[j].EndsWith("Distal")))
        .ToArray();
}

/// <summary>How a clip plays: from when, looped or held at its end, on which joints, its fades
/// and its speed (0: it stays where Seek puts it).</summary>
public struct JointPlayback
{
    public JointPlayback(float start, bool loop, JointMask mask, float fadeIn, float fadeOut, float speed)
    {
        Start = start; Loop = loop; Mask = mask; FadeIn = fadeIn; Speed = speed;
    }

    public float Start;
    public bool Loop;
    public JointMask Mask;
    public float FadeIn;
    public float Speed;
}

/// <summary>A clip playing on a player. The default track plays nothing and ignores every call.</summary>
public readonly struct JointTrack
{
    private readonly JointPlayer _player;
    private readonly int _id;

    internal JointTrack(JointPlayer player, int id) => (_player, _id) = (player, id);

    public bool Playing => _player != null && _player.Find(_id) is { } t && !t.Over(Time.time);

    public void Stop() => _player?.Remove(_id);

    /// <summary>Fades out over <paramref name="fade"/> seconds, then stops.</summary>
    public void Stop(float fade)
    {
        if (_player?.Find(_id) is not { } t) return;
        if (fade <= 0) { Stop(); return; }
        var now = Time.time;
        t.FadeFrom = now;
        t.FadeEnd = Math.Min(t.FadeEnd, now + fade);
    }

    /// <summary>Puts the clip at a time (seconds into the clip).</summary>
    public void Seek(float time)
    {
        if (_player?.Find(_id) is { } t) (t.Time, t.SeekedAt) = (time, Time.time);
    }

    public void Weigh(float weight)
    {
        if (_player?.Find(_id) is { } t) t.Weight = weight;
    }

    /// <summary>A weight per rig joint, on top of the mask.</summary>
    public void WeighJoints(Span<float> weights)
    {
        if (_player?.Find(_id) is not { } t) return;
        t.Joints ??= new float[ClipRig.Names.Length];
        for (var i = 0; i < t.Joints.Length; i++) t.Joints[i] = i < weights.Length ? weights[i] : 0;
    }
}

/// <summary>Plays joint clips on a humanoid Animator's bones.</summary>
public sealed class JointPlayer
{
    internal sealed class Track
    {
        public int Id;
        public JointClip Clip;
        public JointPlayback Playback;
        public float Weight = 1;
        public float[] Joints;
        public float Time, SeekedAt;
        public float FadeFrom = float.NaN, FadeEnd = float.PositiveInfinity;

        public bool Over(float now) =>
            now >= FadeEnd || (!Playback.Loop && Playback.Speed > 0 && Clock(now) > Clip.Seconds);

        public float Clock(float now) => Time + (now - SeekedAt) * Playback.Speed;
    }

    private readonly Animator _body;
    private readonly Transform[] _bones;
    private readonly N.Quaternion[] _base;
    private readonly List<Track> _tracks = new();
    private bool[] _posed = new bool[ClipRig.Names.Length];
    private IDisposable _each;
    private int _next;

    private JointPlayer(Animator body)
    {
        _body = body;
        _bones = Enumerable.Range(0, ClipRig.Names.Length).Select(j => HumanBones.Bone(body, j)).ToArray();
        _base = _bones.Select(b => b != null ? new N.Quaternion(b.localRotation.x, b.localRotation.y, b.localRotation.z, b.localRotation.w) : N.Quaternion.Identity).ToArray();
    }

    /// <summary>A player on a humanoid Animator, its bones' turns now taken as the bases; null for
    /// an Animator that is not humanoid.</summary>
    public static JointPlayer Bind(Animator body) => body != null && body.isHuman ? new JointPlayer(body) : null;

    public Transform Root => _body != null ? _body.transform : null;

    /// <summary>The bone of a rig joint, or null.</summary>
    public Transform Bone(int joint) => joint >= 0 && joint < _bones.Length ? _bones[joint] : null;

    /// <summary>A joint's base turn (its local turn when bound).</summary>
    public N.Quaternion Base(int joint) => _base[joint];

    public JointTrack Play(JointClip clip, ref JointPlayback playback)
    {
        playback.Mask ??= new JointMask();
        var track = new Track { Id = ++_next, Clip = clip, Playback = playback, Time = 0, SeekedAt = playback.Start };
        _tracks.Add(track);
        _each ??= Frame.OnLateUpdate("ForgeVisual", Pose);
        return new JointTrack(this, track.Id);
    }

    internal Track Find(int id) => _tracks.Find(t => t.Id == id);

    internal void Remove(int id) => _tracks.RemoveAll(t => t.Id == id);

    /// <summary>Writes the playing tracks on the bones: each joint from its base toward the base
    /// turned by the clip, by the track's weight, fade, mask and joint weight; later tracks over
    /// earlier ones. Joints no track weighs are left to the game's animation, once put back to their
    /// bases when a track stops weighing them.</summary>
    public void Pose()
    {
        if (_body == null) { _tracks.Clear(); _each?.Dispose(); _each = null; return; }
        var now = Time.time;
        _tracks.RemoveAll(t => t.Over(now));
        var pose = (N.Quaternion[])_base.Clone();
        var posed = new bool[pose.Length];
        foreach (var t in _tracks)
        {
            var fade = t.Playback.FadeIn > 0 ? Math.Clamp((now - t.Playback.Start) / t.Playback.FadeIn, 0, 1) : 1;
            if (!float.IsNaN(t.FadeFrom)) fade *= Math.Clamp((t.FadeEnd - now) / Math.Max(t.FadeEnd - t.FadeFrom, 1e-6f), 0, 1);
            var clock = t.Clock(now);
            if (t.Playback.Loop && t.Playback.Speed > 0 && t.Clip.Seconds > 0) clock %= t.Clip.Seconds;
            for (var j = 0; j < t.Clip.Joints && j < pose.Length; j++)
            {
                var w = t.Weight * fade * t.Playback.Mask.Weights[j] * (t.Joints?[j] ?? 1);
                if (w <= 0) continue;
                posed[j] = true;
                pose[j] = N.Quaternion.Slerp(pose[j], _base[j] * t.Clip.Turn(clock, j), Math.Min(w, 1));
            }
        }
        for (var j = 0; j < pose.Length; j++)
            if ((posed[j] || _posed[j]) && _bones[j] != null) _bones[j].localRotation = new Quaternion(pose[j].X, pose[j].Y, pose[j].Z, pose[j].W);
        _posed = posed;
        if (_tracks.Count > 0) return;
        _each?.Dispose();
        _each = null;
    }
}

/// <summary>A joint of a hand's fingers.</summary>
public readonly struct ArmJoint
{
    private ArmJoint(int finger, int joint) => (FingerIndex, Joint) = (finger, joint);

    public int FingerIndex { get; }
    public int Joint { get; }

    /// <summary>A finger's joint: finger 0 (thumb) to 4 (little), joint 0 (root) to 2 (tip).</summary>
    public static ArmJoint Finger(int finger, int joint) => new(finger, joint);

    internal int RigJoint(bool right) => 20 + (right ? 15 : 0) + FingerIndex * 3 + Joint;
}

/// <summary>One hand of a humanoid Animator, its finger joints turned directly: Set what to turn, Apply
/// to write it on the bones, Clear to let them go back.</summary>
public sealed class ArmDrive
{
    private readonly bool _right;
    private readonly Transform[] _bones;
    private readonly Quaternion[] _turn0;
    private readonly Vector3[] _at0;
    private readonly Dictionary<int, (Quaternion Turn, Vector3 Move, float Weight)> _set = new();

    private ArmDrive(Animator body, bool right)
    {
        _right = right;
        _bones = Enumerable.Range(0, ClipRig.Names.Length).Select(j => HumanBones.Bone(body, j)).ToArray();
        _turn0 = _bones.Select(b => b != null ? b.localRotation : Quaternion.identity).ToArray();
        _at0 = _bones.Select(b => b != null ? b.localPosition : Vector3.zero).ToArray();
    }

    /// <summary>The drive of one arm; null, with why in <paramref name="proof"/>, when the Animator
    /// lacks the arm's hand.</summary>
    public static ArmDrive Bind(Animator body, bool right, out string proof)
    {
        proof = null;
        var hand = right ? 13 : 9;
        if (HumanBones.Bone(body, hand) != null) return new ArmDrive(body, right);
        proof = $"{(body != null ? body.name : "no animator")} has no {ClipRig.Names[hand]} bone";
        return null;
    }

    /// <summary>Whether any joint is set since the last Clear.</summary>
    public bool Driven => _set.Count > 0;

    /// <summary>A joint's turn (on its own turn) and move, at a weight; a joint the body lacks is
    /// skipped.</summary>
    public void Set(ArmJoint joint, Quaternion turn, Vector3 move, float weight)
    {
        var j = joint.RigJoint(_right);
        if (_bones[j] != null) _set[j] = (turn, move, weight);
    }

    /// <summary>Lets every joint go; the next Apply puts them back as they were when bound.</summary>
    public void Clear() => _set.Clear();

    /// <summary>Writes the set joints on the bones and puts this hand's others back.</summary>
    public void Apply()
    {
        for (var j = 0; j < _bones.Length; j++)
        {
            if (_bones[j] == null || !Mine(j)) continue;
            if (_set.TryGetValue(j, out var s))
            {
                var w = Math.Clamp(s.Weight, 0, 1);
                _bones[j].localRotation = Quaternion.Slerp(_turn0[j], _turn0[j] * s.Turn, w);
                _bones[j].localPosition = _at0[j] + s.Move * w;
            }
            else
            {
                _bones[j].localRotation = _turn0[j];
                _bones[j].localPosition = _at0[j];
            }
        }
    }

    private bool Mine(int j) => _right ? j is >= 35 and < 50 : j is >= 20 and < 35;
}

/*
 * Collects rule failures for one clip. The constructor scans each part track once. Sample adds
 * push and reach failures for one time, reading a pose already filled by InspectClip.Pose.
 * Failures only accumulate, so Passed reflects every check made so far.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ForgeSkin.Format;

/// <summary>
/// Checks a clip's keys, and the pose it produces each time it is sampled.
/// </summary>
public sealed class InspectAudit
{
    private readonly List<Failure> _failures = new();
    private readonly InspectClip _clip;
    private readonly InspectBind _bind;

    public IReadOnlyList<Failure> Failures => _failures;
    public bool Passed => _failures.Count == 0;

    public InspectAudit(InspectClip clip, InspectBind bind)
    {
        _clip = clip;
        _bind = bind;
        // Flags each part key written in the view, and each run of air keys that is not bounded on
        // both sides.
        for (var part = 0; part < _clip.Moves.Length; part++)
        {
            var keys = _clip.Moves[part];
            var name = _clip.Parts[part].Name;
            for (var i = 0; i < keys.Length; i++)
            {
                if (keys[i].In == InspectIn.View)
                    _failures.Add(new Failure("part-view-space", keys[i].Time, name, 0, 0));
                if (keys[i].In != InspectIn.Air) continue;
                var last = i;
                while (last + 1 < keys.Length && keys[last + 1].In == InspectIn.Air) last++;
                // A run fails when it starts or ends the track, when the key before or after it
                // does not bound it, or when any key in it is hidden. On a round part, a hidden
                // key on the gun can also bound a flight.
                if (i == 0 || last + 1 == keys.Length
                    || !Bounded(keys[i - 1], _clip.Parts[part])
                    || !Bounded(keys[last + 1], _clip.Parts[part])
                    || Enumerable.Range(i, last - i + 1).Any(k => !keys[k].Show))
                    _failures.Add(new Failure("unbounded-flight", keys[i].Time, name, 0, 0));
                // Jumps past the run so it is reported once, at its first key's time.
                i = last;
            }
        }
    }

    public void Sample(float time, in InspectLive holder, InspectFrame pose, float nativeTanHalf)
    {
        // The clip's gun curve carries the grip along; the holder's gun gives the
        // grip it is measured against.
        var gun = (holder.GunAt, holder.Gun);
        // Steady and live hold both take the holder's gun, with no movement and full weight.
        var clipGun = InspectPlayback.Gun(_clip, time, _bind, gun, gun, 0, 1);
        // Each grip point is that gun's origin plus the bound grip offset turned by that gun. Only
        // their difference along Z is checked, against MaxPush.
        var clipGrip = clipGun.Item1 + Vector3.Transform(_bind.GripIn, clipGun.Item2);
        var holderGrip = gun.Item1 + Vector3.Transform(_bind.GripIn, gun.Item2);
        var shift = InspectPlayback.View(_clip, time, 1, nativeTanHalf).Item2;
        Check("axial-push", time, "gun", clipGrip.Z + shift.Z - holderGrip.Z, InspectPlayback.MaxPush);
        Check("arm-reach", time, "grip", pose.GripBeyond, 0, 1e-4f);
        Check("arm-reach", time, "off", pose.OffBeyond, 0, 1e-4f);
    }

    private void Check(string rule, float time, string track, float actual, float limit, float tolerance = 1e-5f)
    {
        if (actual > limit + tolerance)
            _failures.Add(new Failure(rule, time, track, actual, limit));
    }

    internal static bool Bounded(InspectKey key) => key.In is InspectIn.Off or InspectIn.Grip;

    /// <summary>
    /// A round part that sits hidden on the gun also bounds a flight.
    /// </summary>
    private static bool Bounded(InspectKey key, InspectClipPart part)
        => Bounded(key) || part.IsRound && key.In == InspectIn.Gun && !key.Show;

    /// <summary>One check a clip did not pass.</summary>
    public sealed record Failure(string Rule, float Time, string Track, float Actual, float Limit);
}

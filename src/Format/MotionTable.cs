using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeSkin.Format;

/// <summary>
/// Plays one attachment's or one colour target's motions. A row without an event trigger (None
/// or Steady) plays from the table's start; any other waits for <see cref="Hear"/>, which starts
/// it again each time. Each row fades in over <see cref="Motion.FadeIn"/> and, once its cycle is
/// done (Once) or it is let go (a held Loop), back to rest over <see cref="Motion.FadeOut"/>.
/// <see cref="Update"/> sums the rows into the pose (<see cref="Offset"/>, <see cref="Turn"/>,
/// <see cref="Scale"/>) and the colour (base × <see cref="Keep"/> + <see cref="Add"/>).
/// </summary>
public sealed class MotionTable
{
    private sealed class Play
    {
        public Motion M;
        // The axis, unit length, and two unit directions across it for an orbit.
        public float[] A, U, V;
        // Seconds of one cycle at speed 1, and where a held Once waits.
        public float Cycle, HoldAt;
        // Playing or fading out.
        public bool On;
        // The last start and the weight it started from, for the fade in.
        public float Start, From;
        // The cycle clock: Clock at the time Since, running at Speed.
        public float Clock, Since;
        // A held row not let go yet, and a let-go that waits for the next update's time.
        public bool Held, LetGo;
        // When the fade out began (NaN while playing) and the weight it began from.
        public float End = float.NaN, EndWeight;
    }

    private readonly Play[] _plays;

    /// <summary>Whether any row is playing or fading out, as of the last <see cref="Update"/>.</summary>
    public bool Active { get; private set; }

    /// <summary>The move, along the part's own axes.</summary>
    public float[] Offset { get; } = new float[3];

    /// <summary>The turn, a unit quaternion x, y, z, w.</summary>
    public float[] Turn { get; } = [0f, 0f, 0f, 1f];

    /// <summary>The scale, per axis.</summary>
    public float[] Scale { get; } = [1f, 1f, 1f];

    /// <summary>How much of the base colour stays.</summary>
    public float Keep { get; private set; } = 1f;

    /// <summary>The colour added to what stays, red, green, blue.</summary>
    public float[] Add { get; } = new float[3];

    public MotionTable(List<Motion> motions, float now)
    {
        _plays = motions.Select(m =>
        {
            var length = MathF.Sqrt(m.Axis.Sum(x => x * x));
            var a = m.Axis.Select(x => x / length).ToArray();
            // Across the axis: X (or Z, for an axis near X) less its part along the axis.
            var r = MathF.Abs(a[0]) < 0.9f ? new[] { 1f, 0f, 0f } : [0f, 0f, 1f];
            var d = r[0] * a[0] + r[1] * a[1] + r[2] * a[2];
            var u = Unit([r[0] - d * a[0], r[1] - d * a[1], r[2] - d * a[2]]);
            var cycle = m.Action switch
            {
                MotionAction.Rotate or MotionAction.Orbit => 360f / MathF.Abs(m.Rate),
                MotionAction.Bob or MotionAction.Pulse => 1f / m.Frequency,
                MotionAction.Push => m.Out + m.In,
                _ => m.Length,
            };
            return new Play
            {
                M = m, A = a, U = u, V = Cross(a, u), Cycle = cycle,
                // A held push waits out; anything else at the end of its cycle.
                HoldAt = m.Action == MotionAction.Push ? m.Out : cycle,
            };
        }).ToArray();
        foreach (var p in _plays)
            if (p.M.Trigger is Trigger.None or Trigger.Steady) Begin(p, now);
    }

    /// <summary>
    /// The events the rows wait for: each row's trigger (LowAmmo with the row's fraction, any
    /// other with 0), and the end of a held row's trigger.
    /// </summary>
    public IEnumerable<(Trigger Trigger, float LowAmmoFraction)> Cues()
    {
        var cues = new List<(Trigger, float)>();
        foreach (var p in _plays)
        {
            var trigger = p.M.Trigger;
            if (trigger is Trigger.None or Trigger.Steady) continue;
            cues.Add((trigger, trigger == Trigger.LowAmmo ? p.M.LowAmmoFraction : 0f));
            if (p.M.Hold && Motions.EndOf(trigger) is { } end) cues.Add((end, 0f));
        }
        return cues.Distinct();
    }

    /// <summary>
    /// An event at <paramref name="time"/>: the rows on it start (LowAmmo rows only with the same
    /// fraction), and the held rows it ends are let go.
    /// </summary>
    public void Hear(Trigger trigger, float time, float fraction)
    {
        foreach (var p in _plays)
        {
            if (p.M.Trigger == trigger && (trigger != Trigger.LowAmmo || p.M.LowAmmoFraction == fraction)) Begin(p, time);
            else if (p.Held && Motions.EndOf(p.M.Trigger) == trigger) Release(p, time);
        }
    }

    /// <summary>The clip climbed back above a fraction: held LowAmmo rows on it are let go at the next update.</summary>
    public void LowAmmoEnded(float fraction)
    {
        foreach (var p in _plays)
            if (p.Held && p.M.Trigger == Trigger.LowAmmo && p.M.LowAmmoFraction == fraction) p.LetGo = true;
    }

    public void Update(float time)
    {
        Array.Clear(Offset);
        Turn[0] = Turn[1] = Turn[2] = 0f; Turn[3] = 1f;
        Scale[0] = Scale[1] = Scale[2] = 1f;
        Keep = 1f;
        Array.Clear(Add);
        Active = false;
        foreach (var p in _plays)
        {
            if (!p.On) continue;
            if (p.LetGo && p.Held) Release(p, time);
            p.LetGo = false;
            var clock = Clock(p, time);
            if (float.IsNaN(p.End) && p.M.Play == MotionPlay.Once && !p.Held && clock >= p.Cycle)
            {
                // The cycle is done: the fade out starts when it ended, not at this update.
                var at = p.Since + (p.Cycle - p.Clock) / p.M.Speed;
                p.EndWeight = Ramp(p, at);
                p.End = at;
            }
            var w = Weight(p, time);
            if (!float.IsNaN(p.End) && w <= 0f) { p.On = false; continue; }
            Active = true;
            Apply(p, p.M.Play == MotionPlay.Loop ? clock % p.Cycle : MathF.Min(clock, p.Cycle), w);
        }
    }

    private static void Begin(Play p, float time)
    {
        // A row started again while it plays fades in from where it is.
        p.From = p.On ? Weight(p, time) : 0f;
        p.On = true;
        p.Start = p.Since = time;
        p.Clock = 0f;
        p.Held = p.M.Hold;
        p.LetGo = false;
        p.End = float.NaN;
    }

    private static void Release(Play p, float time)
    {
        // A Once finishes its cycle from where it waited; a Loop fades out from here.
        p.Clock = Clock(p, time);
        p.Since = time;
        p.Held = false;
        if (p.M.Play != MotionPlay.Loop) return;
        p.EndWeight = Ramp(p, time);
        p.End = time;
    }

    private static float Clock(Play p, float time)
    {
        var clock = MathF.Max(0f, p.Clock + (time - p.Since) * p.M.Speed);
        return p.Held && p.M.Play == MotionPlay.Once ? MathF.Min(clock, p.HoldAt) : clock;
    }

    private static float Ramp(Play p, float time) =>
        p.M.FadeIn > 0f ? Math.Clamp(p.From + (time - p.Start) / p.M.FadeIn, 0f, 1f) : 1f;

    private static float Weight(Play p, float time) =>
        float.IsNaN(p.End) ? Ramp(p, time)
        : p.M.FadeOut > 0f ? p.EndWeight * Math.Clamp(1f - (time - p.End) / p.M.FadeOut, 0f, 1f) : 0f;

    /// <summary>Adds one row at cycle time <paramref name="t"/> and weight <paramref name="w"/> to the results.</summary>
    private void Apply(Play p, float t, float w)
    {
        var m = p.M;
        switch (m.Action)
        {
            case MotionAction.Rotate:
            {
                // The weight scales the turn the short way from rest.
                var angle = (m.StartAngle + m.Rate * t) % 360f;
                if (angle > 180f) angle -= 360f;
                else if (angle < -180f) angle += 360f;
                var half = w * angle * MathF.PI / 360f;
                var (s, c) = (MathF.Sin(half), MathF.Cos(half));
                float x = p.A[0] * s, y = p.A[1] * s, z = p.A[2] * s;
                float tx = Turn[0], ty = Turn[1], tz = Turn[2], tw = Turn[3];
                Turn[0] = tw * x + tx * c + ty * z - tz * y;
                Turn[1] = tw * y - tx * z + ty * c + tz * x;
                Turn[2] = tw * z + tx * y - ty * x + tz * c;
                Turn[3] = tw * c - tx * x - ty * y - tz * z;
                break;
            }
            case MotionAction.Orbit:
            {
                // Round the rest place, turning the same way a Rotate of this rate does.
                var theta = m.Rate * t * MathF.PI / 180f;
                var (cos, sin) = (w * m.Radius * MathF.Cos(theta), w * m.Radius * MathF.Sin(theta));
                for (var i = 0; i < 3; i++) Offset[i] += cos * p.U[i] + sin * p.V[i];
                break;
            }
            case MotionAction.Bob:
            {
                var along = w * m.Amplitude * MathF.Sin(2f * MathF.PI * m.Frequency * t);
                for (var i = 0; i < 3; i++) Offset[i] += along * p.A[i];
                break;
            }
            case MotionAction.Pulse:
            {
                var grow = 1f + w * m.Amplitude * MathF.Sin(2f * MathF.PI * m.Frequency * t);
                for (var i = 0; i < 3; i++) Scale[i] *= grow;
                break;
            }
            case MotionAction.Push:
            {
                // Out linearly over Out seconds, back over In; with no Out seconds it starts out.
                var f = t <= m.Out ? (m.Out > 0f ? t / m.Out : 1f) : 1f - (t - m.Out) / m.In;
                var along = w * m.Distance * f;
                for (var i = 0; i < 3; i++) Offset[i] += along * p.A[i];
                break;
            }
            case MotionAction.Colour:
            {
                // Each row blends from what the rows before it made toward its key colour.
                var colour = KeyColour(m.Keys, t);
                Keep *= 1f - w;
                for (var i = 0; i < 3; i++) Add[i] = Add[i] * (1f - w) + w * colour[i];
                break;
            }
        }
    }

    /// <summary>The keys' colour at <paramref name="t"/>: the first key's before it, the last key's after it.</summary>
    private static float[] KeyColour(List<ColourKey> keys, float t)
    {
        for (var i = 1; i < keys.Count; i++)
        {
            var (a, b) = (keys[i - 1], keys[i]);
            if (t >= b.At) continue;
            if (t <= a.At) return a.Color;
            var f = (t - a.At) / (b.At - a.At);
            f = b.Ease switch
            {
                MotionEase.Smooth => f * f * (3f - 2f * f),
                MotionEase.Step => 0f,
                _ => f,
            };
            return [a.Color[0] + (b.Color[0] - a.Color[0]) * f, a.Color[1] + (b.Color[1] - a.Color[1]) * f,
                a.Color[2] + (b.Color[2] - a.Color[2]) * f];
        }
        return keys[^1].Color;
    }

    private static float[] Unit(float[] v)
    {
        var length = MathF.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        return [v[0] / length, v[1] / length, v[2] / length];
    }

    private static float[] Cross(float[] a, float[] b) =>
        [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
}

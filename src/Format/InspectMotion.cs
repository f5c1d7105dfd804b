using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using ForgeCore;
using ForgeVisual;

namespace ForgeSkin.Format;

/// <summary>
/// A motion on the inspect gesture: the gun's keys through the hands it acts on.
/// </summary>
public sealed class InspectMotion
{
    /// <summary>How long the part motion's last key holds before the part returns.</summary>
    public const float FadeOut = 0.15f;

    /// <summary>Default fill of the print.</summary>
    public const float DefaultFill = 0.95f;

    /// <summary>Shares of a gun span taken by a key's wind-up and settle.</summary>
    public const float WindupShare = 0.2f, SettleShare = 0.3f;

    // The ends of the regrip's open shape, as shares of the span between the two keys.
    public const float RegripOpen = 1 / 3f, RegripClose = 2 / 3f;

    /// <summary>How long a spring key's part takes to settle, seconds.</summary>
    public const float SpringSettle = 0.08f;

    /// <summary>The longest a regrip may take, seconds.</summary>
    public const float RegripMost = 0.4f;

    /// <summary>The least a regrip moves the hand on the same face, as a share of the face.</summary>
    public const float RegripShift = 0.25f;

    /// <summary>
    /// Scales Bump so its peak is exactly 1: v(1-v)² is largest at v = 1/3, where it is 4/27, and
    /// 6.75·4/27 = 1.
    /// </summary>
    private const float Rebound = 6.75f;

    private const float Restitution = 3f;

    /// <summary>Gravity the key defaults: earth, m/s².</summary>
    public const float Gravity = 9.8f;

    /// <summary>How long before a toss leaves the hand its wind-up starts, seconds.</summary>
    public const float TossLead = 0.3f;

    public static readonly FingerBend HoldShape =
        new(0.5f, 0.7f, 0.75f, 0.8f, 0.85f, 0, 0);

    /// <summary>Opened: the open hand a regrip passes through.</summary>
    public static readonly FingerBend Opened = FingerBend.ByJoints(new float[15], 1, 0);

    /// <summary>The relaxed hand of a key away from the gun.</summary>
    public static readonly FingerBend Relaxed =
        new(0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0, 0);

    /// <summary>The motion's name.</summary>
    public string Id { get; }
    public InspectGunKey[] Gun { get; }
    public InspectHandKey[] Hand { get; }
    public InspectPart[] Parts { get; }

    /// <summary>Whether the motion starts from the hold (from is hold).</summary>
    public bool FromHold { get; }

    private readonly float[] _gunTimes, _handTimes;

    private InspectMotion(string id, InspectGunKey[] gun, InspectHandKey[] hand,
        InspectPart[] parts, bool fromHold)
    {
        Id = id;
        FromHold = fromHold;
        Gun = gun;
        Hand = hand;
        Parts = parts;
        // Key times are cached so span searches read plain floats.
        _gunTimes = gun.Select(k => k.Time).ToArray();
        _handTimes = hand.Select(k => k.Time).ToArray();
        Number = Fnv.Hash32(id);
    }

    /// <summary>The FNV hash of the name.</summary>
    public uint Number { get; }

    /// <summary>The motion's length, seconds.</summary>
    public float Seconds => Gun[^1].Time;

    public void GunSpan(float time, out int a, out int b, out float s)
    {
        Span(_gunTimes, time, out a, out b, out s);
        // a equals b before the first key's span ends or past the last key. s is already 0 there.
        if (a == b) return;
        var u = Math.Clamp((time - _gunTimes[a]) / (_gunTimes[b] - _gunTimes[a]), 0, 1);
        // A gun key with a windup or settle overshoots its path at the span's ends.
        if (Gun[b].Windup > 0 || Gun[b].Settle > 0)
        {
            var windup = Gun[b].Windup; var settle = Gun[b].Settle;
            var windupLen = windup > 0 ? WindupShare : 0;
            var settleAt = settle > 0 ? 1 - SettleShare : 1;
            // With windup 0.1 and settle 0.1, s runs 0 to -0.1 over u 0..0.2, then -0.1 to 1.1
            // over u 0.2..0.7, then back to 1 by u = 1. With no windup, windupLen is 0, so the
            // first branch never runs and never divides by zero. With no settle, settleAt is 1 and
            // the middle branch covers u = 1 as well.
            s = u < windupLen ? -windup * Smooth(u / windupLen)
                : u < settleAt || settle <= 0
                    ? -windup + (1 + settle + windup) * Smooth((u - windupLen) / (settleAt - windupLen))
                    : 1 + settle - settle * Smooth((u - settleAt) / (1 - settleAt));
            return;
        }
        // A key the gun goes through keeps its speed across it.
        if (!Gun[a].Through && !Gun[b].Through) return;
        // These replace the smoothstep from Span with curves built on the raw share u. u²(2-u)
        // starts at rest and reaches b with slope 1. 1-(1-u)² leaves a at once and comes to rest
        // at b.
        s = Gun[a].Through && Gun[b].Through ? u
            : Gun[b].Through ? u * u * (2 - u) : 1 - (1 - u) * (1 - u);
    }

    public void HandSpan(float time, out int a, out int b, out float s)
        => Span(_handTimes, time, out a, out b, out s);

    /// <summary>
    /// The hand's fingers at a time, and how far the span's keys ask a shape of their
    /// own: 0 where neither does, 1 where both do.
    /// </summary>
    public float FingersAt(float time, out FingerBend bend, FingerBend?[]? held = null)
    {
        // The game's grip keeps its own fingers; other holds take the key's fingers
        // or a shape of their own.
        FingerBend? Shape(int key) => held?[key] ?? (Hand[key].On == InspectHold.Grip ? null
            : Hand[key].Fingers ?? Hand[key].On switch
            {
                InspectHold.Away => Relaxed,
                InspectHold.Under => (FingerBend?)null,
                _ => HoldShape,
            });
        HandSpan(time, out var a, out var b, out var s);
        var keyA = Shape(a);
        var keyB = Shape(b);
        // Where neither key has a shape, bend is the default FingerBend, and the returned weight
        // of 0 says so.
        bend = keyA != null && keyB != null ? FingerBend.Lerp(keyA.Value, keyB.Value, s)
            : keyA ?? keyB.GetValueOrDefault();
        if (a != b && ClaspRegrip(b, held) && keyA != null && keyB != null)
        {
            // A regrip opens the fingers, holds them open, and closes them on the new place.
            var from = keyA.Value; var into = keyB.Value;
            // The fingers open over the first third of the span, stay open over the middle third
            // and close over the last. RegripMove moves the hand only in that middle third, so it
            // travels while the fingers are open.
            bend = s < RegripOpen ? FingerBend.Lerp(from, Opened, Smooth(s / RegripOpen))
                : s < RegripClose ? Opened
                : FingerBend.Lerp(Opened, into, Smooth((s - RegripClose) / (1 - RegripClose)));
        }
        var ka = keyA == null ? 0f : 1f;
        var kb = keyB == null ? 0f : 1f;
        // Weight of the keys' own shapes: with only key b shaping and s = 0.25, this gives 0.25.
        return ka + (kb - ka) * s;
    }

    /// <summary>The hand's size at a time: one tween between its keys.</summary>
    public float ScaleAt(float time)
    {
        HandSpan(time, out var a, out var b, out var s);
        // Scale uses the plain smoothstep share from Span, with no regrip shape.
        return Hand[a].Scale + (Hand[b].Scale - Hand[a].Scale) * s;
    }

    /// <summary>
    /// Whether key b opens and closes the hand again: a regrip, or a change of hold
    /// between two keys that both have fingers.
    /// </summary>
    public bool ClaspRegrip(int b, FingerBend?[]? held)
        => held != null && b > 0 && b < held.Length
            && ((Hand[b].Regrip && (held[b - 1] != null || held[b] != null))
                || (held[b - 1] != null && held[b] != null && Hand[b - 1].On != Hand[b].On));

    /// <summary>How far a regrip has moved to its landing place at a share of its span.</summary>
    public static float RegripMove(float s)
        => Smooth(Math.Clamp((s - RegripOpen) / RegripOpen, 0f, 1f));

    private static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>The two keys tweening a part, and how far between them it stands.</summary>
    public void PartSpan(int part, float time,
        out int a, out int b, out float s)
    {
        var keys = Parts[part].Keys;
        s = 0;
        if (time <= keys[0].Time) { a = b = 0; return; }
        if (time >= keys[^1].Time) { a = b = keys.Length - 1; return; }
        b = 1;
        while (keys[b].Time < time) b++;
        a = b - 1;
        // Key b's ease shapes the span into it. The loop always stops before the last key because
        // the time lies inside the keys.
        s = Ease(keys[b].Ease, (time - keys[a].Time) / (keys[b].Time - keys[a].Time));
    }

    /// <summary>
    /// Each maps 0 to 0 and 1 to 1. Spring's u² reaches the key still moving, with slope 2, and the
    /// key's bounce follows.
    /// </summary>
    public static float Ease(InspectEase ease, float u) => ease switch
    {
        InspectEase.In => u * u * u * (4 - 3 * u),
        InspectEase.Out => 1 - MathF.Pow(1 - u, 2.2f),
        InspectEase.Spring => u * u,
        _ => Smooth(u),
    };

    /// <summary>
    /// 0 at v = 0 and v = 1, peak 1 at v = 1/3, and slope Rebound at the start, which the spring
    /// key's bounce size relies on.
    /// </summary>
    internal static float Bump(float v) => Rebound * v * (1 - v) * (1 - v);

    /// <summary>A spring key's shed and snatch: 0 at both ends of its span.</summary>
    internal static float Settle(float v) => 16 * v * v * (1 - v) * (1 - v);

    /// <summary>A part's pose between its keys.</summary>
    public InspectPartKey PartAt(int part, float time)
    {
        var p = Parts[part];
        var keys = p.Keys;

        // the pose a share k of the way from x to y, at time o
        InspectPartKey Mix(InspectPartKey x, InspectPartKey y, float k, float o) => new(
            o, Vector3.Lerp(x.Move, y.Move, k), x.Out + (y.Out - x.Out) * k,
            x.Turn + (y.Turn - x.Turn) * k, x.Show + (y.Show - x.Show) * k, false, default,
            0f, null, null, x.Clear + (y.Clear - x.Clear) * k);

        // a key's pose; a carried key keeps only its turn
        InspectPartKey Value(int u)
        {
            // A carried key gets zero move and out, full show and no clear, keeping only the
            // part's turn for that key.
            if (keys[u].Carry != null)
                return new InspectPartKey(keys[u].Time, Vector3.Zero, 0, p.Turns[u], 1f, false, default,
                    0f, null, null, 0f);
            return new InspectPartKey(keys[u].Time, keys[u].Move, keys[u].Out, p.Turns[u],
                keys[u].Show, false, default, 0f, null, null, keys[u].Clear);
        }

        PartSpan(part, time, out var a, out var b, out var s);

        var result = (keys[0].Time < time && time < keys[^1].Time)
            ? Mix(Value(a), Value(b), s, time) : default;
        var fromRest = false;
        // the latest key at or before the time bounces back toward the key before it
        // while it settles, if it is a spring key
        for (var k = keys.Length - 1; k >= 1; k--)
        {
            // Only the latest key at or before the time counts. The loop stops at the first such
            // key, whether or not it is a spring key still settling. It never reaches key 0, so a
            // spring key always has a key before it.
            if (keys[k].Time > time) continue;
            if (keys[k].Ease != InspectEase.Spring) break;
            if (time >= keys[k].Time + SpringSettle) break;
            var step = 2 / (keys[k].Time - keys[k - 1].Time);
            // The bounce's start speed matches the arrival. The Spring ease u² arrives with slope
            // 2 per span, so step is 2/(key gap) per second. Bump leaves 0 with slope Rebound, so
            // the drop starts at Bounce·3·step. Example: keys 0.5 s apart and bounce 0.08 give
            // step 4 and a peak drop of 0.08·3·4·0.08/6.75 ≈ 0.0114 of the way back, about 0.027 s
            // after the key.
            var bounce = keys[k].Bounce * 3 * step * SpringSettle / Rebound;
            var drop = Math.Min(bounce, 1) * Bump((time - keys[k].Time) / SpringSettle);
            // Past the last key the tween gives default, so the bounce starts from the last key's
            // own pose instead.
            result = Mix(time >= keys[^1].Time ? Value(keys.Length - 1) : result, Value(k - 1), drop, time);
            fromRest = true;
            break;
        }
        // at rest before the first key; past the last key only its turn stays
        if (!fromRest && (time <= keys[0].Time || time >= keys[^1].Time))
        {
            // Before the first key the part is at rest. Past the last key, and once any bounce is
            // over, only the last turn stays.
            if (time < keys[^1].Time) return default;
            var last = default(InspectPartKey);
            last.Turn = p.Turns[^1];
            return last;
        }
        result.Time = time;
        return result;
    }

    private static void Span(float[] times, float time, out int a, out int b, out float s)
    {
        b = 1;
        while (b < times.Length - 1 && times[b] < time) b++;
        a = b - 1;
        // A single time gives b = 1 past the end, so this guard must come before any read at b.
        // Times before the first key clamp u to 0, giving s = 0 on the first span.
        if (times.Length == 1 || time >= times[^1]) { a = b = times.Length - 1; s = 0; return; }
        var u = Math.Clamp((time - times[a]) / (times[b] - times[a]), 0, 1);
        s = u * u * (3 - 2 * u);
    }

    /// <summary>The gun's turn and roll at a time.</summary>
    public void Intent(float time, out float turn, out float roll)
    {
        GunSpan(time, out var a, out var b, out var s);
        turn = Gun[a].Turn + (Gun[b].Turn - Gun[a].Turn) * s;
        roll = Gun[a].Roll + (Gun[b].Roll - Gun[a].Roll) * s;
    }

    /// <summary>
    /// A toss's flight: up to its height and back down, under gravity g: t = 2·sqrt(2h/g).
    /// </summary>
    public static float TossFlight(float height, float gravity)
        => 2 * MathF.Sqrt(2 * height / gravity);

    /// <summary>Whether key i is a twirl: a spin between two of the motion's own keys, no toss.</summary>
    public bool IsTwirl(int key) => key > 0
        && !Gun[key - 1].Rest && !Gun[key].Rest
        && Gun[key].Toss <= 0 && Gun[key - 1].Spin != Gun[key].Spin;

    /// <summary>The motion's cues in time order, times scaled by slow: the keys' own cues,
    /// each toss's throw and catch, and each twirl.</summary>
    public (float, string)[] Cues(float slow)
    {
        var all = new List<(float, string)>();
        for (var i = 0; i < Gun.Length; i++)
        {
            if (Gun[i].Cue is { } cue) all.Add((Gun[i].Time * slow, cue));
            if (Gun[i].Toss > 0)
            {
                // The throw cue comes one flight time before the catch, which plays at the toss
                // key's own time.
                all.Add(((Gun[i].Time - TossFlight(Gun[i].Toss, Gun[i].Gravity)) * slow, TossCue));
                all.Add((Gun[i].Time * slow, CatchCue));
            }
            if (IsTwirl(i)) all.Add((Gun[i].Time * slow, TwirlCue));
        }
        foreach (var key in Hand) if (key.Cue is { } cue) all.Add((key.Time * slow, cue));
        foreach (var part in Parts)
            foreach (var key in part.Keys)
                if (key.Cue is { } cue) all.Add((key.Time * slow, cue));
        // OrderBy is stable, so cues at the same time keep the order they were added in: gun cues,
        // then toss, catch and twirl, then hand cues, then part cues.
        return all.OrderBy(e => e.Item1).ToArray();
    }

    /// <summary>The cues the motion adds of itself.</summary>
    public const string TossCue = "toss", CatchCue = "catch", TwirlCue = "twirl-catch";

    internal static InspectMotion Read(string id, JsonElement motion)
    {
        // Exact multiple of 360: 720 passes, 540 does not.
        static bool Whole(float angle) => angle == MathF.Round(angle / 360) * 360;

        var gun = new List<InspectGunKey>();
        foreach (var key in motion.GetProperty("gun").EnumerateArray())
        {
            var rise = key.TryGetProperty("rise", out var riseProp) ? riseProp.GetSingle() : 0;
            // Written as negated comparisons so NaN fails them too. The other range checks follow
            // the same pattern.
            if (!(rise >= 0) || !(rise <= 1)) throw Bad(id, "rise is 0..1 metres");
            // A key with nothing but its time and cue is the game's own pose
            var rest = !key.EnumerateObject()
                .Any(p => p.Name != "t" && p.Name != "cue");
            if (rest && key.TryGetProperty("through", out _))
                throw Bad(id, "through is for a key of the motion's own");
            // NaN means the key sets no place. NaN also passes the fill check, because comparisons
            // with NaN are false.
            var at = new Vector2(float.NaN);
            if (key.TryGetProperty("at", out var atProp))
            {
                var v = atProp.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                if (v.Length != 2 || !v.All(v => Math.Abs(v) <= 1))
                    throw Bad(id, "at is [x, y], each -1..1");
                at = new Vector2(v[0], v[1]);
            }
            var fill = key.TryGetProperty("fill", out var fillProp) ? fillProp.GetSingle() : DefaultFill;
            // Example: with the default fill of 0.95, an at of 0.96 on either axis is rejected.
            if (!(fill > 0) || !(fill <= 2) || Math.Abs(at.X) >= fill || Math.Abs(at.Y) >= fill)
                throw Bad(id, "fill is in (0, 2] and at lies inside it");
            var on = InspectGrip.Grip;
            if (key.TryGetProperty("hold", out var holdProp))
            {
                // TryParse ignores case and also takes numbers, so the all-lowercase test allows
                // only the lowercase names.
                if (!Enum.TryParse<InspectGrip>(holdProp.GetString(), true, out var found)
                    || !holdProp.GetString()!.All(char.IsLower) || rest)
                    throw Bad(id, "hold is grip or stock, on a key of the motion's own");
                on = found;
            }
            var toss = key.TryGetProperty("toss", out var tossProp) ? tossProp.GetSingle() : 0;
            if (!(toss >= 0) || !(toss <= 0.5f)) throw Bad(id, "toss is 0..0.5 metres");
            var gravity = key.TryGetProperty("g", out var gProp) ? gProp.GetSingle() : Gravity;
            // The default g lies inside the range. Writing g at all is rejected unless the key
            // tosses.
            if (!(gravity >= 8.5f) || !(gravity <= 10.5f)
                || (key.TryGetProperty("g", out _) && toss <= 0))
                throw Bad(id, "g is 8.5..10.5, on a toss key");
            var hit = key.TryGetProperty("hit", out var hitProp) && hitProp.GetBoolean();
            if (hit && rest) throw Bad(id, "hit is for a key of the motion's own");

            float Angle(string name, float most = 180)
            {
                var angle = key.TryGetProperty(name, out var prop) ? prop.GetSingle() : 0;
                if (!float.IsFinite(angle) || !(Math.Abs(angle) <= most))
                    throw Bad(id, $"{name} is a finite angle of at most {most} degrees");
                return angle;
            }

            float Lead(string name)
            {
                if (!key.TryGetProperty(name, out var prop)) return 0;
                var lead = prop.GetSingle();
                if (!(lead >= 0) || !(lead <= 0.3f) || rest || key.TryGetProperty("through", out _))
                    throw Bad(id, name + " is 0..0.3, on a key of the motion's own that the gun "
                        + "does not go through");
                return lead;
            }

            // The first key must come after -1, and the check below pins it to 0 exactly.
            gun.Add(new InspectGunKey(Time(id, key, gun.Count == 0 ? -1 : gun[^1].Time), rest,
                Angle("turn"), Angle("tilt"), Angle("roll"), at, fill, Angle("spin", 1440),
                Angle("flip", 1440), rise,
                key.TryGetProperty("through", out var through) && through.GetBoolean(), on, toss,
                Lead("windup"), Lead("settle"), gravity, hit, Cue(id, key),
                key.TryGetProperty("palm", out var palmProp) && palmProp.GetBoolean()));
        }
        if (!(gun.Count >= 2 && gun[0].Time == 0 && gun[0].Rest && gun[^1].Rest))
            throw Bad(id, "the gun has at least two keys, the first at 0, "
                + "the first and last the game's pose ({ \"t\": … } alone)");
        for (var i = 1; i < gun.Count; i++)
        {
            var a = gun[i - 1]; var b = gun[i];
            if (b.Toss > 0)
            {
                // a flick, not a shift: an arc and back to the same hand's pose
                if (a.Rest || b.Rest || a.Rise != 0 || b.Rise != 0
                    || !Whole(a.Spin) || !Whole(a.Flip) || !Whole(b.Spin) || !Whole(b.Flip)
                    || (a.Spin == b.Spin && a.Flip == b.Flip))
                    throw Bad(id, "a toss goes from a key of the motion's own to its "
                        + "key by whole turns of spin or flip, with no rise on either");
                // The hand winds up TossLead before the throw and the gun flies for the whole
                // flight. Example: toss 0.2 m at g 9.8 flies 2·sqrt(0.4/9.8) ≈ 0.40 s, so its key
                // comes at least about 0.70 s after the key before.
                if (b.Time - TossFlight(b.Toss, b.Gravity) - TossLead < a.Time - 1e-4f)
                    throw Bad(id, $"a toss of {b.Toss} m is "
                        + $"{TossFlight(b.Toss, b.Gravity):0.00} s in the air and its hand winds "
                        + $"up {TossLead} s before it: its key comes at least that long after "
                        + "the key before");
            }
            else if (!a.Rest && !b.Rest && (a.Spin != b.Spin || a.Flip != b.Flip)
                && (a.Flip != b.Flip || a.Rise != 0 || b.Rise != 0))
                // Spin alone is a twirl; a flip or a rise between two keys needs a toss
                throw Bad(id, "only a toss flips the gun or turns it with a rise; "
                    + "a spin alone is a twirl");
        }
        // A rest key never has a hold, so it is always Grip. The first and last keys are rest
        // keys, so the neighbour reads only run for inner keys and never leave the list.
        for (var k = 0; k < gun.Count; k++)
        {
            // a key off the grip sits between keys of the motion's own
            if (gun[k].Hold != InspectGrip.Grip && (gun[k - 1].Rest || gun[k + 1].Rest))
                throw Bad(id, "a key next to the game's pose holds the grip");
        }

        var parts = new List<InspectPart>();
        if (motion.TryGetProperty("parts", out var movements))
        foreach (var m in movements.EnumerateArray())
        {
            // a part's node: one name, or the names it has on different guns, or
            // @mag or @round; each part once
            var names = m.GetProperty("node").ValueKind is JsonValueKind.Array
                ? m.GetProperty("node").EnumerateArray()
                    .Select(e => e.GetString() ?? "").ToArray()
                : new[] { m.GetProperty("node").GetString() ?? "" };
            var node = names.Length != 0 ? names[0] : "";
            // Parts are told apart by their first name, so a repeated first name is rejected, as
            // is an @ name anywhere but alone in first place.
            if (node.Length == 0 || names.Any(n => n.Length == 0)
                || (node[0] == '@' && (node is not ("@mag" or "@round") || names.Length > 1))
                || names.Skip(1).Any(n => n[0] == '@')
                || parts.Any(p => p.Node == node))
                throw Bad(id, "a part's node is a node name, a list of the names it has "
                    + "on different guns, @mag or @round, each part once");
            var symmetry = m.TryGetProperty("symmetry", out var sym) ? sym.GetSingle() : 360;
            if (!(symmetry > 0) || !(symmetry <= 360))
                throw Bad(id, "part " + node + ": symmetry is (0, 360] degrees");
            var follow = -1;
            // Only earlier parts can be found, so a followed part always has a lower index.
            if (m.TryGetProperty("follow", out var fol))
                if ((follow = parts.FindIndex(p => p.Node == fol.GetString())) < 0)
                    throw Bad(id, "part " + node + " follows a part named before it");
            var about = !m.TryGetProperty("about", out var ab) ? Vector3.UnitZ
                : ab.GetString() switch
                {
                    // the turn axis in part space: along the bore, across it, or up
                    "bore" => Vector3.UnitZ, "side" => Vector3.UnitX,
                    "up" => Vector3.UnitY,
                    _ => throw Bad(id, "part " + node + ": about is bore, side or up"),
                };
            var keys = new List<InspectPartKey>();
            foreach (var key in m.GetProperty("keys").EnumerateArray())
            {
                var move = Vector3.Zero;
                if (key.TryGetProperty("move", out var mv))
                {
                    var v = mv.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                    if (v.Length != 3 || !v.All(v => float.IsFinite(v) && Math.Abs(v) <= 0.5f))
                        throw Bad(id, "part " + node + ": move is [x, y, z], each at most 0.5 m");
                    move = new Vector3(v[0], v[1], v[2]);
                }

                float Float(string name, float most)
                {
                    if (!key.TryGetProperty(name, out var prop)) return 0;
                    var value = prop.GetSingle();
                    if (!float.IsFinite(value) || !(Math.Abs(value) <= most))
                        throw Bad(id, $"part {node}: {name} is at most {most}");
                    return value;
                }

                // show: how far the part shows
                var show = Float("show", 1);
                if (show < 0) throw Bad(id, "part " + node + ": show is 0..1");
                // clear: how much of the print's width the part keeps clear
                var clear = Float("clear", 3f);
                if (clear < 0) throw Bad(id, "part " + node + ": clear is 0..3 lengths");
                var ease = InspectEase.Smooth;
                if (key.TryGetProperty("ease", out var e)) ease = e.GetString() switch
                {
                    "in" => InspectEase.In, "out" => InspectEase.Out, "spring" => InspectEase.Spring,
                    _ => throw Bad(id, "part " + node + ": ease is in, out or spring"),
                };
                // A spring key bounces 0.08 unless told otherwise. Any other key must have no
                // bounce.
                var bounce = key.TryGetProperty("bounce", out var b) ? b.GetSingle()
                    : ease == InspectEase.Spring ? 0.08f : 0;
                if (!(bounce >= 0) || !(bounce <= 0.3f) || (bounce > 0 && ease != InspectEase.Spring))
                    throw Bad(id, "part " + node + ": bounce is 0..0.3, on a spring key");
                // carry: into the hand instead of the part's own path - at [x, y],
                // dist metres, roll degrees, tip degrees
                InspectCarry? carry = null;
                if (key.TryGetProperty("carry", out var c))
                {
                    var a = c.TryGetProperty("at", out var ap)
                        ? ap.EnumerateArray().Select(v => v.GetSingle()).ToArray() : new float[2];
                    var dist = c.TryGetProperty("dist", out var d) ? d.GetSingle() : 0.35f;
                    var roll = c.TryGetProperty("roll", out var ro) ? ro.GetSingle() : 0;
                    var tip = c.TryGetProperty("tip", out var t) ? t.GetSingle() : 0;
                    if (a.Length != 2 || a.Any(v => !(Math.Abs(v) <= 1))
                        || !(dist >= 0.2f) || !(dist <= 0.6f)
                        || !(Math.Abs(roll) <= 180) || !(tip >= 0) || !(tip <= 80))
                        throw Bad(id, "part " + node + ": carry is { at: [x, y] each -1..1, "
                            + "dist: 0.2..0.6 m, roll: degrees, tip: 0..80 degrees }");
                    // A carried key takes its pose from the carry. Value in PartAt then keeps only
                    // its turn.
                    if (new[] { "move", "out", "turn", "show", "clear" }.Any(n => key.TryGetProperty(n, out _)))
                        throw Bad(id, "part " + node + ": a carried key moves the part by "
                            + "its carry alone");
                    carry = new InspectCarry(new Vector2(a[0], a[1]), dist, roll, tip);
                }
                // a key with only its time, cue and easing is at rest
                var rest = !key.EnumerateObject()
                    .Any(p => p.Name is not ("t" or "cue" or "ease" or "bounce"));
                keys.Add(new InspectPartKey(Time(id, key, keys.Count == 0 ? -1 : keys[^1].Time),
                    move, Float("out", 0.5f), Float("turn", 1440), show, rest, ease, bounce, carry,
                    Cue(id, key), clear));
            }
            if (!(keys.Count >= 2 && keys[0].Rest && keys[^1].Rest && keys[^1].Time <= gun[^1].Time))
                throw Bad(id, "part " + node + " has at least two keys, its first and last at rest "
                    + "(only t, cue, ease), within the motion");
            // a spring key keeps its bounce clear of the next one
            for (var k = 1; k + 1 < keys.Count; k++)
                if (keys[k].Ease == InspectEase.Spring && keys[k + 1].Time - keys[k].Time < SpringSettle - 1e-4f)
                    throw Bad(id, $"part {node}: a spring key's bounce takes {SpringSettle} s " +
                        "before the next key");
            if (keys.Any(k => k.Carry != null) && follow >= 0)
                throw Bad(id, "part " + node + ": a carried part follows no other part");
            var vessel = m.TryGetProperty("carrier", out var hosts) && hosts.GetBoolean();
            if (vessel && node[0] == '@') throw Bad(id, "part " + node + ": carrier is for a named node");
            parts.Add(new InspectPart(node, follow, about, keys.ToArray(),
                m.TryGetProperty("optional", out var opt) && opt.GetBoolean(),
                names.Length > 1 ? names : null, symmetry, vessel));
        }
        // the motion's @mag part, if it has one, is what the mag hands hold
        var mag = parts.FindIndex(p => p.Node == "@mag");

        var hand = new List<InspectHandKey>();
        if (motion.TryGetProperty("hand", out var hands))
        foreach (var key in hands.EnumerateArray())
        {
            if (!key.TryGetProperty("on", out var on) || !Enum.TryParse<InspectHold>(on.GetString(), true, out var hold)
                || !on.GetString()!.All(char.IsLower))
                throw Bad(id, "on is one of grip, away, under, side, top, muzzle, mag, node, open");
            // along: the way along the held part, 0.5 by default; under and open
            // have none unless given
            var along = key.TryGetProperty("along", out var a) ? a.GetSingle()
                : on.GetString() is "under" or "open" ? float.NaN : 0.5f;
            if ((!(along >= 0) || !(along <= 1)) && !float.IsNaN(along))
                throw Bad(id, "along is 0..1");
            var target = hold == InspectHold.Mag ? mag : -1;
            if (hold == InspectHold.Mag && target < 0)
                throw Bad(id, "a mag hand needs the motion's @mag part");
            if (hold == InspectHold.Node)
            {
                // The match is against the part's first name, the one stored as Node.
                if (!key.TryGetProperty("node", out var n) || (target = parts.FindIndex(p => p.Node == n.GetString())) < 0)
                    throw Bad(id, "a node hand names one of the motion's parts (by the first of its names)");
            }
            // face, at and offset place the hand on a part's own surface
            var surface = hold is InspectHold.Node or InspectHold.Mag;
            if (!surface && new[] { "face", "at", "offset" }.Any(p => key.TryGetProperty(p, out _)))
                throw Bad(id, "face, at and offset are for a hand on a part (node, mag)");
            var face = InspectFace.Left;
            if (key.TryGetProperty("face", out var fp)) face = (fp.GetString()) switch
            {
                "left" => InspectFace.Left, "right" => InspectFace.Right,
                "top" => InspectFace.Top, "bottom" => InspectFace.Bottom,
                _ => throw Bad(id, "face is left, right, top or bottom"),
            };
            // at left out keeps u unset (NaN)
            var u = float.NaN; var v = 0.5f;
            if (key.TryGetProperty("at", out var at))
            {
                var w = at.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                if (w.Length != 2 || !w.All(e => e >= 0 && e <= 1))
                    throw Bad(id, "at is [u, v], each 0..1");
                (u, v) = (w[0], w[1]);
            }
            var nudge = Vector3.Zero;
            if (key.TryGetProperty("offset", out var off))
            {
                // out of the face, across it, along it: at most 0.1 m each
                var w = off.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                if (w.Length != 3 || !w.All(e => float.IsFinite(e) && Math.Abs(e) <= 0.1f))
                    throw Bad(id, "offset is [out, across, along] from the face (a magazine in "
                        + "the hand: to its left, up it, to its front), each at most 0.1 m");
                nudge = new Vector3(w[0], w[1], w[2]);
            }
            var time = Time(id, key, hand.Count == 0 ? -1 : hand[^1].Time);
            var regrip = key.TryGetProperty("regrip", out var rg) && rg.GetBoolean();
            if (regrip && (!surface || hand.Count <= 0 || hand[^1].Part != target
                || time - hand[^1].Time > RegripMost + 1e-4f))
                throw Bad(id, $"regrip is the way into a key on the part the key before holds " +
                    $"too, at most {RegripMost} s long");
            // A regrip must change the hold: another face, or a place moved far enough.
            if (regrip && hand[^1].Face == face
                && MathF.Abs((float.IsNaN(u) ? 0.5f : u) - (float.IsNaN(hand[^1].U) ? 0.5f : hand[^1].U)) < RegripShift
                && MathF.Abs(v - hand[^1].V) < RegripShift)
                throw Bad(id, "a regrip changes the hold: another face, or at moved by at least "
                    + $"{RegripShift} of the face");
            // the hand's own roll about the way out of the face, degrees
            var spin = 0f;
            if (key.TryGetProperty("spin", out var sp))
            {
                if (!surface || !(Math.Abs(spin = sp.GetSingle()) <= 180))
                    throw Bad(id, "spin (degrees about the way out of the face, -180..180) "
                        + "is for a hand on a part (node, mag)");
            }
            // tips: the fingertips on the face instead of the palm; clasp: the part held
            // between the thumb and the fingers
            var tips = key.TryGetProperty("tips", out var tp) && tp.GetBoolean();
            if (tips && hold != InspectHold.Node)
                throw Bad(id, "tips (the fingertips on the face, not the palm) is for a hand on a node");
            var clasp = key.TryGetProperty("clasp", out var cp) && cp.GetBoolean();
            if (clasp && (hold != InspectHold.Node || tips))
                throw Bad(id, "clasp (the part held between the thumb and the fingers) is for a hand on a node, "
                    + "without tips");
            var scale = key.TryGetProperty("scale", out var sc) ? sc.GetSingle() : 1f;
            if (!(scale > 0) || !float.IsFinite(scale))
                throw Bad(id, "scale is a positive size of the hand");
            hand.Add(new InspectHandKey(time, hold, along, target, nudge, Fingers(id, key), face, u, v,
                Cue(id, key), regrip, spin, tips, clasp, scale));
        }
        else
            hand.Add(new InspectHandKey(0f, InspectHold.Grip, 0.5f, -1, default, null, InspectFace.Left,
                float.NaN, 0.5f, null, false, 0f, false, false, 1f));
        if (!(hand[0].Time == 0 && hand[0].On == InspectHold.Grip
            && hand[^1].On == InspectHold.Grip && hand[^1].Time <= gun[^1].Time))
            throw Bad(id, "the hand's first key is at 0, its first and last keys are grip, and "
                + "it ends with the gun");
        // the hand's first and last keys keep the game's fingers and size
        if (hand[0].Fingers != null || hand[^1].Fingers != null)
            throw Bad(id, "the hand's first and last keys keep the game's fingers");
        if (hand[0].Scale != 1 || hand[^1].Scale != 1)
            throw Bad(id, "the hand's first and last keys keep the game's hand size");
        var fromHold = false;
        if (motion.TryGetProperty("from", out var fromProp))
        {
            if (fromProp.GetString() != "hold")
                throw Bad(id, "from is hold (or left out: level and ahead)");
            fromHold = true;
        }
        // Palm keys are accepted only for a motion that starts from the hold.
        if (!fromHold && gun.Any(k => k.Palm)) throw Bad(id, "palm is for a motion from the hold");
        return new InspectMotion(id, gun.ToArray(), hand.ToArray(), parts.ToArray(), fromHold);
    }

    private static string? Cue(string id, JsonElement key)
        => key.TryGetProperty("cue", out var c)
            ? c.GetString() is { Length: > 0 } cue ? cue
            : throw Bad(id, "cue is a cue name of the table's sounds") : null;

    /// <summary>A hand key's curl: [thumb, index, middle, ring, pinky], each a bend 0..1
    /// (a finger's knuckle, middle and last closing together) or a finger's joints
    /// [knuckle, middle, last] 0..1 - the thumb's optionally followed by its
    /// [spread, opposition]. Unlisted, the key has none.</summary>
    private static FingerBend? Fingers(string id, JsonElement key)
    {
        if (!key.TryGetProperty("fingers", out var prop)) return null;
        var fingers = prop.ValueKind is JsonValueKind.Array
            ? prop.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
        float At(JsonElement e)
        {
            // The pattern rejects NaN as well as values outside 0..1.
            if (e.ValueKind != JsonValueKind.Number || !(e.GetSingle() is var b and >= 0 and <= 1))
                throw Bad(id, "fingers is [thumb, index, middle, ring, pinky], each a bend 0..1 "
                    + "or its joints [knuckle, middle, last] 0..1 (the thumb's then "
                    + "[spread, opposition] or not)");
            return b;
        }
        if (fingers.Length != 5)
            throw Bad(id, "fingers is [thumb, index, middle, ring, pinky], each a bend 0..1 "
                + "or its joints [knuckle, middle, last] 0..1 (the thumb's then "
                + "[spread, opposition] or not)");
        if (fingers.All(e => e.ValueKind == JsonValueKind.Number))
            return new FingerBend(At(fingers[0]), At(fingers[1]), At(fingers[2]), At(fingers[3]),
                At(fingers[4]), 0, 0);
        // a bend per finger spread over its joints; listed joints as given, the
        // thumb's two more as its spread and opposition
        float N(int n) => fingers[n].ValueKind == JsonValueKind.Number ? At(fingers[n]) : 0;
        var full = new FingerBend(N(0), N(1), N(2), N(3), N(4), 0, 0);
        var v = new float[15]; var tc = new float[2];
        for (var n = 0; n < 5; n++)
        {
            if (fingers[n].ValueKind == JsonValueKind.Number)
            {
                // A single number is spread over the finger's three joints by FingerBend.Joint,
                // capped at 1 per joint.
                for (var i = 0; i < 3; i++) v[n * 3 + i] = Math.Min(1, full.Joint(n, i));
                continue;
            }
            var w = fingers[n].ValueKind is JsonValueKind.Array
                ? fingers[n].EnumerateArray().Select(At).ToArray() : Array.Empty<float>();
            if (w.Length != 3 && (n != 0 || w.Length != 5))
                throw Bad(id, "fingers is [thumb, index, middle, ring, pinky], each a bend 0..1 "
                    + "or its joints [knuckle, middle, last] 0..1 (the thumb's then "
                    + "[spread, opposition] or not)");
            w.AsSpan(0, 3).CopyTo(v.AsSpan(n * 3));
            // Only the thumb may have five entries. The last two become its spread and opposition,
            // which default to 0.
            if (w.Length == 5) (tc[0], tc[1]) = (w[3], w[4]);
        }
        return FingerBend.ByJoints(v, tc[0], tc[1]);
    }

    /// <summary>A key's time: key times must rise strictly.</summary>
    private static float Time(string id, JsonElement key, float after)
    {
        var t = key.GetProperty("t").GetSingle();
        // Strictly after the key before. NaN and infinities are rejected.
        if (!float.IsFinite(t) || !(t > after)) throw Bad(id, "key times rise from 0");
        return t;
    }

    private static FormatException Bad(string id, string what)
        => new($"inspect motion {id}: {what}");
}

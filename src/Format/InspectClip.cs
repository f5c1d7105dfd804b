/*
 * Loads an inspect motion from JSON and samples it. Parse checks every field and builds the gun,
 * hand, head, part, view-scale and placement tracks. It then runs Loop to refuse any hand and part
 * written on each other, and may add per-gear variants reached through For. At play time GunAt
 * places the gun, Pose fills an InspectFrame with both hands and every part against a live pose,
 * and Fingers or FingerPose give finger shapes. Within one Pose call, State marks each hand and
 * part as in progress or done. Frames that depend on one another are then solved once each, and a
 * cycle throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace ForgeSkin.Format;

/// <summary>
/// An inspect motion: keyed tracks for the gun, the grip and off hands, the
/// head and the gun's parts, read from a JSON file and sampled over time.
/// Every track starts and ends on the game's own pose, so the motion leaves
/// the game's frames where it found them.
/// </summary>
public sealed class InspectClip
{
    /// <summary>The finger values a hand writes: fifteen joints, spread, oppose and four splays.</summary>
    public const int FingerValues = 21;

    /// <summary>Seconds a motion takes to fade to and from the game's own pose.</summary>
    public const float FadeOut = 0.15f;

    /// <summary>tan(fov/2) used when a motion names no field of view.</summary>
    public const float ViewTanHalf = 0.5625f;

    /// <summary>
    /// The order fixes the finger index f used by FingerSlots, by the written flags at 22 + f and
    /// by the keys ParseFingers reads.
    /// </summary>
    private static readonly string[] FingerNames = ["thumb", "index", "middle", "ring", "little"];

    /// <summary>
    /// Channel n of a key: 0 to 2 are the position, 3 to 6 the quaternion. A quaternion is negated
    /// when its dot with the reference s is negative. Every key of a span is then read on the same
    /// hemisphere as the span's first key, so a cubic through them does not swing the long way
    /// round.
    /// </summary>
    private static readonly Func<InspectKey, Quaternion, float>[] Read =
    [
        (k, _) => k.Pos.X,
        (k, _) => k.Pos.Y,
        (k, _) => k.Pos.Z,
        (k, s) => Quaternion.Dot(k.Rot, s) < 0 ? -k.Rot.X : k.Rot.X,
        (k, s) => Quaternion.Dot(k.Rot, s) < 0 ? -k.Rot.Y : k.Rot.Y,
        (k, s) => Quaternion.Dot(k.Rot, s) < 0 ? -k.Rot.Z : k.Rot.Z,
        (k, s) => Quaternion.Dot(k.Rot, s) < 0 ? -k.Rot.W : k.Rot.W,
    ];

    // The finger slots each finger owns: its three joints and its side turns.
    private static readonly int[][] FingerSlots =
    [
        [0, 1, 2, 15, 16],
        [3, 4, 5, 17],
        [6, 7, 8, 18],
        [9, 10, 11, 19],
        [12, 13, 14, 20],
    ];

    /// <summary>
    /// A bind with a zero grip offset, so Intent reads the gun track's turn alone against an
    /// identity hold.
    /// </summary>
    private static readonly InspectBind Still = new();

    // Chosen when the clip is built from its gun and hand tracks.
    private readonly bool _relativeGun;
    /// <summary>
    /// Fixed by the constructor: whether the gun and the hands are written only at the hold. These
    /// flags feed CarriesLiveHold and the exact-rest shortcut in GunStill.
    /// </summary>
    private readonly bool _holdGunOnly;
    private readonly bool _holdHandsOnly;
    /// <summary>
    /// Select the sampled path in Fingers and FingerPose. keys() forbids mixing sampled and shaped
    /// fingers in one track, so a track is one or the other.
    /// </summary>
    private readonly bool _sampledGrip;
    private readonly bool _sampledOff;

    // How long a look takes to hand over to the game's pose at its ends.
    private const float Handover = 0.15f;
    // How far a hand travels before its elbow is fully pushed outward.
    private const float OutFrom = 0.15f;
    // The width of the blur laid over keyed elbows of a linear motion.
    private const float ElbowBlur = 0.04f;

    // The tracks Frame is asked for when a hand is placed.
    private const int GripTrack = -1, OffTrack = -2;

    // A step's state while a pose is built: in progress, finished.
    private const byte Doing = 1, Done = 2;

    /// <summary>How long the look takes to give way when it is interrupted.</summary>
    public float InterruptSeconds => Repeat.HasValue ? 0.9f : Handover;

    /// <summary>
    /// How much of this one is still showing <c>elapsed</c> seconds after it
    /// was interrupted; it clears over <c>InterruptSeconds</c>.
    /// </summary>
    internal float InterruptWeight(float elapsed)
    {
        // u is elapsed over InterruptSeconds, clamped. A looping look fades with smoothstep over
        // 0.9 s, others linearly over Handover. Example: elapsed 0.075 without a loop gives u =
        // 0.5 and weight 0.5.
        float u = Math.Clamp(elapsed / InterruptSeconds, 0f, 1f);
        return 1f - (Repeat.HasValue ? Smooth(u) : u);
    }

    /// <summary>The motion's id, the file's name.</summary>
    public string Id { get; }

    /// <summary>The id's 32-bit FNV hash.</summary>
    public uint Number { get; }

    /// <summary>The kinds of gun a look is offered for.</summary>
    public string[] Kinds { get; }

    /// <summary>The offline gear ids this look is specific to.</summary>
    public uint[] Gears { get; }

    /// <summary>tan(fov/2) of the recorded camera; 9/16 when not told.</summary>
    public float TanHalf { get; }

    /// <summary>The seconds the gun track's keys run through.</summary>
    public float Seconds { get; }

    /// <summary>The parts of the gun the motion moves.</summary>
    public InspectClipPart[] Parts { get; }

    /// <summary>The gun's track.</summary>
    public InspectKey[] Gun { get; }

    /// <summary>The grip hand's track; empty when the game keeps the hand.</summary>
    public InspectKey[] Grip { get; }

    /// <summary>The off hand's track; empty when the game keeps the hand.</summary>
    public InspectKey[] Off { get; }

    /// <summary>The span the motion repeats, once it reaches its end.</summary>
    public (float Start, float End)? Repeat { get; private init; }

    /// <summary>The keys carry no eased track.</summary>
    private bool Linear { get; init; }

    /// <summary>Whether the look names an item-view scale track.</summary>
    public bool HasItemFov => ItemFov.Length != 0;

    /// <summary>Whether the look names a placement track.</summary>
    public bool HasPlacement => Placement.Length != 0;

    /// <summary>Whether the look follows the game's live hold.</summary>
    public bool FollowHold { get; private init; }

    /// <summary>
    /// Whether the look writes its gun against the hold and its hands
    /// against the hold only, carries an item-view scale track and no head track.
    /// </summary>
    public bool CarriesLiveHold =>
        (_relativeGun || FollowHold && _holdGunOnly) && _holdHandsOnly && HasItemFov && Head.Length == 0;

    /// <summary>Where in the motion a look <c>elapsed</c> seconds in is, repeating its loop.</summary>
    public float TimeAt(float elapsed)
    {
        // Past the loop's end, time wraps into the loop. Example: with loop (1, 3), elapsed 4
        // gives 1 + 1 % 2 = 2. Without a loop, time holds at Seconds once elapsed passes it.
        if (Repeat is var (start, end) && elapsed >= end)
            return start + (elapsed - end) % (end - start);
        return MathF.Min(elapsed, Seconds);
    }

    /// <summary>The head's track, in the game's own view; empty when the head is left be.</summary>
    public InspectKey[] Head { get; }

    /// <summary>One track per part.</summary>
    public InspectKey[][] Moves { get; }

    /// <summary>The moments the look has named, in seconds and in order.</summary>
    public (float Time, string Cue)[] Cues { get; }

    /// <summary>
    /// The item view's scale per time, kept in each key's Pos.X; empty when the file names none.
    /// </summary>
    private InspectKey[] ItemFov { get; init; } = [];

    /// <summary>
    /// The x/y placement per time, kept in Pos.X and Pos.Y of each key.
    /// </summary>
    private InspectKey[] Placement { get; init; } = [];

    /// <summary>
    /// Per-gear variants built by Parse. A variant's own map stays empty, so For on a variant
    /// returns that variant.
    /// </summary>
    private readonly Dictionary<uint, InspectClip> _per = [];

    /// <summary>
    /// Seconds comes from the gun track's last key, so the gun track must not be empty; Parse
    /// demands at least two keys.
    /// </summary>
    private InspectClip(string id, string[] kinds, uint[] gears, float tanHalf, InspectClipPart[] parts,
        InspectKey[] gun, InspectKey[] grip, InspectKey[] off, InspectKey[] head, InspectKey[][] moves,
        (float, string)[] cues)
    {
        (Id, Number, Kinds, Gears, TanHalf, Seconds, Parts, Gun, Grip, Off, Head, Moves, Cues)
            = (id, ForgeCore.Fnv.Hash32(id), kinds, gears, tanHalf, gun[^1].Time, parts, gun, grip, off, head, moves, cues);
        _holdGunOnly = gun.All(k => k.In == InspectIn.Hold);
        // Needs an all-hold gun and at least one hand key written in the hold frame
        // (RelativeHand).
        _relativeGun = _holdGunOnly && (grip.Any(k => k.RelativeHand) || off.Any(k => k.RelativeHand));
        // An empty hand track counts as written only at the hold, since All is true on an empty
        // sequence.
        _holdHandsOnly = grip.All(k => k.In == InspectIn.Hold) && off.All(k => k.In == InspectIn.Hold);
        (_sampledGrip, _sampledOff) = (grip.Any(k => k.FingerSample != null), off.Any(k => k.FingerSample != null));
    }

    /// <summary>A look of its own per gun, else this one.</summary>
    public InspectClip For(uint gear) => _per.GetValueOrDefault(gear, this);

    /// <summary>The guns this clip gives looks of their own.</summary>
    public IEnumerable<uint> Per => _per.Keys;

    /// <summary>Whether the look moves that hand.</summary>
    public bool Drives(bool right) => (right ? Grip : Off).Length != 0;

    /// <summary>Whether the look shapes that hand's fingers.</summary>
    public bool Shapes(bool right) => HasFingerSamples(right) ||
        (right ? Grip : Off).Any(k => k.Fingers != null);

    private bool HasFingerSamples(bool right) => right ? _sampledGrip : _sampledOff;

    /// <summary>
    /// Every failure is a FormatException whose message starts with the motion id. The local
    /// helpers read from the one parsed document. Later checks use values set earlier: seconds,
    /// parts, grip and off.
    /// </summary>
    public static InspectClip Parse(string id, string json)
    {
        // Only ASCII letters, digits and '-' are allowed: "walk-01" passes, while "walk_01" or an
        // empty id fails.
        if (id.Length == 0 || id.Any(c => !(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
            throw bad("an id is letters, digits and '-'");

        JsonDocument doc;
        // A JSON syntax error is rethrown as the same FormatException every other check throws.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { throw bad("not JSON: " + e.Message); }
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw bad("the file is an object");
            // Required takes the allowed names, not the needed ones: any other top-level property
            // is rejected, so a misspelt key fails instead of being ignored.
            Required(root, "the file", "kinds", "gear", "fov", "ref", "parts", "gun", "grip", "off", "head", "move", "cues", "loop", "per", "interpolation", "itemFovScale", "placementXY", "followHold");
            bool linear = false;
            // interpolation is optional. When present, its only accepted value is "linear", which
            // makes sampling use lerp, slerp and the linear lead terms instead of eased cubics.
            if (root.TryGetProperty("interpolation", out var imode))
            {
                if (imode.ValueKind != JsonValueKind.String || imode.GetString() != "linear")
                    throw bad("interpolation is linear");
                linear = true;
            }
            string[] kinds = root.TryGetProperty("kinds", out var kindsEl) ? Strings(kindsEl, "kinds") : [];
            uint[] gears = [];
            if (root.TryGetProperty("gear", out var gearEl))
            {
                if (gearEl.ValueKind != JsonValueKind.Array) throw bad("gear is a list of offline gear ids");
                gears = gearEl.EnumerateArray().Select(GearId).ToArray();
            }

            // A clip must be reachable by a kind or by a gear id.
            if (kinds.Length == 0 && gears.Length == 0)
                throw bad("it names no kind of gun (\"kinds\") and no gun (\"gear\"), so nothing would play it");
            // An absent fov stays NaN. NaN passes the range test because it compares false both
            // ways, and later falls back to ViewTanHalf. Example: fov 90 gives a tanHalf of
            // tan(45°) = 1.
            float fov = root.TryGetProperty("fov", out var fovEl) ? Number(fovEl, "fov") : float.NaN;
            // A field of view of 180 degrees or more has no finite tangent.
            if (fov is <= 0f or >= 180f)
                throw bad("fov must be between 0 and 180 degrees for perspective projection");

            // The source the motion was taken from: an FBX segment or a reference video.
            if (root.TryGetProperty("ref", out var fb))
            {
                // Only the shape of ref is checked. An fbx entry means an FBX segment with from/to
                // seconds and bare file names. Otherwise ref is a video path with an optional
                // mirror flag.
                if (fb.ValueKind != JsonValueKind.Object) throw bad("ref is an object");
                if (fb.TryGetProperty("fbx", out var fbx))
                {
                    Required(fb, "ref", "fbx", "weapon", "camera", "from", "to", "gear", "license");
                    float from = fb.TryGetProperty("from", out var fromEl) ? Number(fromEl, "ref.from") : 0;
                    if (from < 0) throw bad("ref.from is seconds into the source");
                    if (fb.TryGetProperty("license", out var lic)
                        && !(lic.ValueKind == JsonValueKind.String && lic.GetString() is "purchased" or "local-only"))
                        throw bad("ref.license is purchased or local-only");
                    FbxFile(fbx, "fbx");
                    if (fb.TryGetProperty("weapon", out var wpn)) FbxFile(wpn, "weapon");
                    if (fb.TryGetProperty("camera", out var cam)) FbxFile(cam, "camera");
                    // to is required for an FBX segment and must lie strictly after from, which
                    // defaults to 0.
                    if (!fb.TryGetProperty("to", out var toEl) || Number(toEl, "ref.to") <= from)
                        throw bad("ref.to ends the FBX segment after ref.from");
                }
                else
                {
                    Required(fb, "ref", "video", "from", "gear", "mirror");
                    if (!fb.TryGetProperty("video", out var vid) || vid.ValueKind != JsonValueKind.String)
                        throw bad("ref.video is the reference clip's path");
                    if (fb.TryGetProperty("mirror", out var mir) && mir.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        throw bad("ref.mirror is true or false");
                }
                // ref.gear, when present, must be a finite number.
                if (fb.TryGetProperty("gear", out var g)) Number(g, "ref.gear");
            }

            List<InspectClipPart> parts = [];
            // Parallel to parts. It keeps each follow name until all parts are known, so a part
            // can follow one declared after it.
            var follows = new List<string?>();
            if (root.TryGetProperty("parts", out var pn))
            {
                if (pn.ValueKind != JsonValueKind.Object) throw bad("parts is an object of part names");
                foreach (JsonProperty p in pn.EnumerateObject())
                {
                    string where = $"part {p.Name}";
                    // Frame names cannot be part names, because hand keys and per offsets look up
                    // a frame and a part by the same string.
                    if (p.Name is "view" or "gun" or "hold" or "off" or "grip" || p.Name.Length == 0)
                        throw bad($"{where}: that name is a frame's");
                    if (p.Value.ValueKind != JsonValueKind.Object) throw bad($"{where} is an object");
                    Required(p.Value, where, "nodes", "optional", "pivot", "carrier", "follow");
                    string[] nodes = p.Value.TryGetProperty("nodes", out var nl)
                        ? Strings(nl, $"{where}.nodes") : [];
                    if (nodes.Length == 0) throw bad($"{where} names no node");
                    // An `@` node stands for one of the gun's own pieces and cannot share a part.
                    if (nodes.Length > 1 && nodes.Any(n => n.StartsWith('@')))
                        throw bad($"{where}: {string.Join(", ", nodes.Where(n => n.StartsWith('@')))} stands alone");
                    // A lone @ node must be one of the three known pieces. IsRound holds only for
                    // a part whose sole node is @round.
                    if (nodes[0].StartsWith('@') && nodes[0] is not ("@mag" or "@sight" or "@round"))
                        throw bad($"{where}: {nodes[0]} is not @mag, @sight or @round");
                    // An absent pivot means centre. A non-string pivot becomes an empty string and
                    // fails the next check.
                    string pivot = p.Value.TryGetProperty("pivot", out var pv)
                        ? (pv.ValueKind == JsonValueKind.String ? pv.GetString()! : "") : "centre";
                    if (pivot is not ("centre" or "node")) throw bad($"{where}.pivot is centre or node");
                    // Part indices follow the JSON property order. Moves, Bind.Pivot and
                    // Bind.Under are indexed the same way.
                    parts.Add(new(p.Name, nodes, Optional("optional"), pivot == "node", Optional("carrier")));
                    // A part may follow another part's pose.
                    follows.Add(p.Value.TryGetProperty("follow", out var fw)
                        ? (fw.ValueKind == JsonValueKind.String ? fw.GetString()
                            : throw bad($"{where}.follow names a part of the motion")) : null);

                    // Reads an optional boolean of this part; absent means false.
                    bool Optional(string name)
                    {
                        if (!p.Value.TryGetProperty(name, out var o)) return false;
                        if (o.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            throw bad($"{where}.{name} is true or false");
                        return o.GetBoolean();
                    }
                }
                // Second pass: each follow name becomes an index into parts, set through a with
                // copy of the record. Self-follow is refused here. A longer follow cycle reaches
                // the in-progress guard in Part when Loop poses the clip.
                for (int i = 0; i < parts.Count; i++)
                    if (follows[i] is { } follow)
                    {
                        int j = parts.FindIndex(p => p.Name == follow);
                        if (j < 0 || j == i) throw bad($"part {parts[i].Name}.follow names another part of the motion");
                        parts[i] = parts[i] with { Follow = j };
                    }
            }

            if (!root.TryGetProperty("gun", out var gn)) throw bad("it has no gun track");
            // Track 0 is the gun. It must start and end on a bare hold key, so the motion begins
            // and ends on the game's own gun pose.
            var gun = keys(gn, "gun", 0);
            if (gun.Length < 2 || !AtHold(gun[0]) || !AtHold(gun[^1]))
                throw bad("the gun track starts and ends on a key of the game's hold (only \"t\")");
            // The motion's length bounds every other track, cue, loop and view track below.
            float seconds = gun[^1].Time;
            // An absent grip or off track stays empty, and the game keeps that hand.
            InspectKey[] grip = travel("grip"), off = travel("off");
            InspectKey[] head = [];
            if (root.TryGetProperty("head", out var hd))
            {
                // Track 3 keys are always in the view and allow only t, pos and rot. The track
                // must start and end at the identity view.
                head = keys(hd, "head", 3);
                if (head.Length < 2 || !AtView(head[0]) || !AtView(head[^1]))
                    throw bad("the head track starts and ends on a key of the game's own view (only \"t\")");
                if (head[^1].Time > seconds)
                    throw bad($"the head track runs past the gun track's last key ({seconds:0.###} s)");
            }
            InspectKey[][] moves = new InspectKey[parts.Count][];
            // Every part starts with an empty track. An empty track leaves the part unmoved by the
            // motion, though Part may hang it under a carrier.
            Array.Fill(moves, []);
            if (root.TryGetProperty("move", out var mv))
            {
                if (mv.ValueKind != JsonValueKind.Object) throw bad("move is an object of part names");
                foreach (JsonProperty p in mv.EnumerateObject())
                {
                    int i = parts.FindIndex(q => q.Name == p.Name);
                    if (i < 0) throw bad($"move.{p.Name}: no such part in parts");
                    // A non-round part's first key defaults to shown and a round one's to hidden.
                    // Later keys inherit show from the key before.
                    var track = moves[i] = keys(p.Value, $"move.{p.Name}", 2, !parts[i].IsRound);
                    // A following part takes its pose from its source. Only a round part may carry
                    // a track while following, and then only rest keys that toggle show.
                    if (parts[i].Follow >= 0
                        && (!parts[i].IsRound || track.Any(k => !AtRest(k))))
                        throw bad($"move.{p.Name}: a following part takes its pose from its source; only @round visibility can be keyed");
                    if (track.Length < 2 || !AtRest(track[0]) || !AtRest(track[^1]))
                        throw bad($"move.{p.Name} starts and ends on a key of the part at rest (only \"t\")");
                    if (track[^1].Time > seconds)
                        throw bad($"move.{p.Name} runs past the gun track's last key ({seconds:0.###} s)");
                    // A part key in Off or Grip is placed at that hand's solved pose, so the hand
                    // needs a track.
                    if (track.Any(inHand))
                        throw bad($"move.{p.Name} is held by a hand the motion has no track for");
                    if (!parts[i].IsRound)
                    {
                        // A non-round part keeps one show value for its whole track.
                        if (track.Any(k => !k.Show) && track.Any(k => k.Show))
                            throw bad($"move.{p.Name}: only a part the look adds (@round) is shown and hidden");
                    }
                }
            }
            // FindIndex finds the first round part only. Its track, if any, must be hidden at both
            // ends, so the added round does not show outside the motion.
            int round = parts.FindIndex(p => p.IsRound);
            // A round the look adds is hidden at both ends of its track.
            if (round >= 0 && moves[round].Length != 0
                && (moves[round][0].Show || moves[round].Last().Show))
                    throw bad($"move.{parts[round].Name}: the round the look adds is hidden at its first and its last key");

            var cues = new List<(float, string)>();
            if (root.TryGetProperty("cues", out var cn))
            {
                if (cn.ValueKind != JsonValueKind.Array) throw bad("cues is a list");
                foreach (JsonElement c in cn.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.Object) throw bad("a cue is an object");
                    Required(c, "a cue", "t", "cue");
                    float time; string cue;
                    if (!c.TryGetProperty("t", out var t)) throw bad("a cue has no t");
                    time = Number(t, "a cue's t");
                    if (!c.TryGetProperty("cue", out var n) || n.ValueKind != JsonValueKind.String)
                        throw bad($"the cue at {time:0.###} names no cue");
                    cue = n.GetString()!;
                    // Cues may sit on the ends, 0 and seconds inclusive. They are sorted by time
                    // when the clip is built, and OrderBy is stable, so equal times keep file
                    // order.
                    if (time < 0 || time > seconds)
                        throw bad($"cue {cue} at {time:0.###} lies outside the motion (0 to {seconds:0.###} s)");
                    cues.Add((time, cue));
                }
            }

            (float Start, float End)? repeat = null;
            if (root.TryGetProperty("loop", out var lp))
            {
                float[] span = Numbers(lp, "loop", 2);
                // Example: with seconds 2, loop [0.5, 1.5] is kept, while [1, 1] or [0.5, 2.5]
                // fails.
                if (span[0] < 0 || span[0] >= span[1] || span[1] > seconds)
                    throw bad($"loop is [from, to] in seconds, from before to, inside the motion (0 to {seconds:0.###} s)");
                repeat = (span[0], span[1]);
            }

            // tanHalf is the tangent of half the fov in degrees, or ViewTanHalf when fov was
            // absent.
            var clip = new InspectClip(
                id,
                kinds, gears,
                float.IsNaN(fov) ? ViewTanHalf : MathF.Tan(fov * 0.5f * MathF.PI / 180f),
                parts.ToArray(), gun, grip, off, head, moves,
                [.. cues.OrderBy(c => c.Item1)])
            {
                Repeat = repeat,
                Linear = linear,
                FollowHold = root.TryGetProperty("followHold", out var fh)
                    ? fh.ValueKind is JsonValueKind.True or JsonValueKind.False ? fh.GetBoolean()
                        : throw bad("followHold is true or false")
                    : false,
                // Item-view scale track: a multiplier on the item view's own FOV per time.
                ItemFov = root.TryGetProperty("itemFovScale", out var ifs) ? ViewTrack(ifs, "itemFovScale", fovTrack: true) : [],
                Placement = root.TryGetProperty("placementXY", out var plc) ? ViewTrack(plc, "placementXY", fovTrack: false) : [],
            };
            // This runs on the built clip because CarriesLiveHold reads flags set by the
            // constructor.
            if (clip.FollowHold && !clip.CarriesLiveHold)
                throw bad("followHold needs hold-relative gun and hand keys, an item view scale track, and no head track");

            // A hand written on a part written in that hand can never be placed.
            if (clip.Loop(new()
                {
                    Pivot = new Vector3[parts.Count],
                    Under = Enumerable.Repeat(-1, parts.Count).ToArray(),
                }) is { } broken)
                throw bad(broken);

            if (root.TryGetProperty("per", out var per))
            {
                if (per.ValueKind != JsonValueKind.Object) throw bad("per is an object of gear ids");
                foreach (JsonProperty p in per.EnumerateObject())
                {
                    string where = $"per.{p.Name}";
                    // A gear key must be non-zero uint text such as "1234"; "0", "-5" or "x"
                    // fails.
                    if (!uint.TryParse(p.Name, out uint gear) || gear == 0
                        || p.Value.ValueKind != JsonValueKind.Object)
                        throw bad($"{where}: per names guns by their offline gear id, each an object");
                    Required(p.Value, where, "fov", "gun", "grip", "off", "itemFovScale");
                    // A variant without its own fov inherits the base one. That may be NaN, which
                    // maps to ViewTanHalf below.
                    float fovOwn = p.Value.TryGetProperty("fov", out var ownFovEl) ? Number(ownFovEl, $"{where}.fov") : fov;
                    if (fovOwn is <= 0f or >= 180f)
                        throw bad($"{where}.fov must be between 0 and 180 degrees for perspective projection");
                    // A gun offset moves every key that is not at the game's hold.
                    InspectKey[] ownGun = gun;
                    if (p.Value.TryGetProperty("gun", out var pg))
                    {
                        var shift = Offset(pg, $"{where}.gun", false);
                        // Hold keys stay exact, so the track still starts and ends on the bare
                        // hold. Every other key is moved by the offset and has its turn
                        // pre-multiplied by the offset's turn.
                        ownGun = gun.Select(k => AtHold(k) ? k
                            : k with { Pos = k.Pos + shift.Pos, Rot = Quaternion.Normalize(shift.Rot * k.Rot) }).ToArray();
                    }

                    // A variant shares the base clip's parts, head, part tracks, cues, placement,
                    // loop and interpolation. It replaces the gun, the hands and the fov, and
                    // optionally the item view scale track.
                    clip._per[gear] = new InspectClip(id, kinds, gears,
                        float.IsNaN(fovOwn) ? ViewTanHalf : MathF.Tan(fovOwn * 0.5f * MathF.PI / 180f),
                        parts.ToArray(), ownGun, hand("grip", grip), hand("off", off), head, moves, clip.Cues)
                    {
                        Repeat = repeat,
                        Linear = linear,
                        Placement = clip.Placement,
                        ItemFov = p.Value.TryGetProperty("itemFovScale", out var pIfs)
                            ? ViewTrack(pIfs, $"{where}.itemFovScale", fovTrack: true) : clip.ItemFov,
                        FollowHold = clip.FollowHold,
                    };

                    // A hand's keys written in each named frame, moved and reshaped for this gun.
                    InspectKey[] hand(string name, InspectKey[] track)
                    {
                        // Without an entry for this hand, the base track is shared as is.
                        // Otherwise it is copied before any key changes, so the base clip keeps
                        // its own keys.
                        if (!p.Value.TryGetProperty(name, out var h)) return track;
                        if (h.ValueKind != JsonValueKind.Object)
                            throw bad($"{where}.{name} is an object of the frames that hand's keys are written in (view, gun, a part)");
                        track = track.ToArray();
                        foreach (JsonProperty frame in h.EnumerateObject())
                        {
                            // A frame name other than view or gun is looked up as a part. An
                            // unknown name gives -1, matches no key and fails below.
                            var (drives, under) = frame.Name switch
                            {
                                "view" => (InspectIn.View, -1),
                                "gun" => (InspectIn.Gun, -1),
                                _ => (InspectIn.Part, parts.FindIndex(q => q.Name == frame.Name)),
                            };
                            // The offset applies to every key of this hand written in that frame.
                            var shape = Offset(frame.Value, $"{where}.{name}.{frame.Name}", true);
                            bool any = false;
                            for (int i = 0; i < track.Length; i++)
                                if (track[i].In == drives && track[i].Part == under)
                                {
                                    any = true;
                                    float[]? fingers = track[i].Fingers;
                                    if (shape.Fingers != null)
                                    {
                                        // A finger shape overlays shaped fingers only; a track
                                        // with any sampled finger key refuses it.
                                        if (track.Any(k => k.FingerSample != null))
                                            throw bad($"{where}.{name}: a finger shape cannot replace a sampled finger track");
                                        // A key without fingers starts from zeros and takes the
                                        // shape's weight, while a key with fingers keeps its own
                                        // weight. Each finger the shape writes replaces all of
                                        // that finger's slots and is marked written. Fingers the
                                        // shape leaves out keep the key's values.
                                        fingers = fingers != null ? [.. fingers] : new float[27];
                                        if (track[i].Fingers == null) fingers[FingerValues] = shape.Fingers[FingerValues];
                                        for (int f = 0; f < FingerSlots.Length; f++)
                                            if (shape.Fingers[22 + f] != 0)
                                            {
                                                foreach (int slot in FingerSlots[f]) fingers[slot] = shape.Fingers[slot];
                                                fingers[22 + f] = 1;
                                            }
                                    }
                                    // The offset is added to the position in the key's own frame,
                                    // and its turn is pre-multiplied onto the key's turn and
                                    // renormalised.
                                    track[i] = track[i] with
                                    {
                                        Pos = track[i].Pos + shape.Pos,
                                        Rot = Quaternion.Normalize(shape.Rot * track[i].Rot),
                                        Fingers = fingers,
                                    };
                                }
                            // Each named frame must match at least one key of this hand, so a
                            // misspelt frame name is an error and not a silent no-op.
                            if (!any) throw bad($"{where}.{name}.{frame.Name}: no key of the {name} track is written in \"{frame.Name}\"");
                        }
                        return track;
                    }
                }
            }
            return clip;

            // Reads one track. track picks the allowed fields and the default frame: 0 gun, 1
            // hand, 2 part, 3 head. shown is the first key's Show when that key names none.
            InspectKey[] keys(JsonElement list, string where, int track, bool shown = true)
            {
                if (list.ValueKind != JsonValueKind.Array) throw bad($"{where} is a list of keys");
                var read = new List<InspectKey>();
                foreach (JsonElement e in list.EnumerateArray())
                {
                    string at = $"{where} key {read.Count}";
                    if (e.ValueKind != JsonValueKind.Object) throw bad($"{at} is an object");
                    // Only hands take fingers and elbow, only parts take show, and the head takes
                    // no in.
                    Required(e, at, track == 0 ? ["t", "in", "pos", "rot"]
                        : track == 1 ? ["t", "in", "pos", "rot", "fingers", "elbow"]
                        : track == 3 ? ["t", "pos", "rot"]
                        : ["t", "in", "pos", "rot", "show"]);
                    if (!e.TryGetProperty("t", out var t)) throw bad($"{at} has no t");
                    float time = Number(t, $"{at}.t");
                    // From here on, messages name the key by its time instead of its index.
                    at = $"{where} key at {time:0.###}";
                    // Times start at exactly 0 and rise strictly. 0, 0.5, 1 passes; 0, 0.5, 0.5 or
                    // a first key at 0.1 fails.
                    if (time < 0 || (read.Count > 0 && time <= read[^1].Time || read.Count == 0 && time != 0))
                        throw bad($"{at}: a track's keys start at 0 and go up");
                    // The non-short-circuit | runs both lookups, so pos and rot are both assigned
                    // even when pos is present.
                    bool given = e.TryGetProperty("pos", out var pos) | e.TryGetProperty("rot", out var rot);
                    string? frame = e.TryGetProperty("in", out var inEl)
                        ? (inEl.ValueKind == JsonValueKind.String ? inEl.GetString()!
                            : throw bad($"{at}.in is a frame's name")) : null;
                    // The frame the key is written in, and the part it names.
                    var anchor = track == 3 ? InspectIn.View : track == 2 ? InspectIn.Gun : InspectIn.Hold;
                    // Without pos, rot or in, a gun or hand key sits at the game's hold, a part
                    // key rests in the gun, and a head key is in the view.
                    int part = -1;
                    // A gun or hand key with pos or rot but no in is written in the view, and a
                    // part key with no in is in the gun. Hands may also name gun, hold or any
                    // part; parts may name view, air, off or grip.
                    if (track != 3 && (given || frame != null))
                    {
                        (anchor, part) = (track, frame) switch
                        {
                            (0 or 1, null or "view") => (InspectIn.View, -1),
                            (0 or 1, "hold") => (InspectIn.Hold, -1),
                            (1 or 2, "gun") or (2, null) => (InspectIn.Gun, -1),
                            (2, "view") => (InspectIn.View, -1),
                            (2, "air") => (InspectIn.Air, -1),
                            (2, "off") => (InspectIn.Off, -1),
                            (2, "grip") => (InspectIn.Grip, -1),
                            (1, _) when parts.FindIndex(p => p.Name == frame) is >= 0 and var i => (InspectIn.Part, i),
                            _ => throw bad($"{at}: {(track == 1 ? "a hand" : track == 0 ? "the gun" : "a part")} is not written in \"{frame}\" ({(track == 1 ? "view, hold, gun or a part of the motion" : track == 0 ? "view, hold" : "gun, off, grip, air, view")})"),
                        };
                        // A hand key naming a frame, even hold, needs pos and rot; a hand key with
                        // only t is the bare hold.
                        if (track == 1 && !given)
                            throw bad($"{at}: a hand key written in a frame gives pos and rot (only \"t\" is where the game holds the hand)");
                    }
                    float[]? pos3 = pos.ValueKind != JsonValueKind.Undefined ? Numbers(pos, $"{at}.pos", 3)
                        : null;
                    float[]? rot4 = rot.ValueKind != JsonValueKind.Undefined ? Numbers(rot, $"{at}.rot", 3, 4)
                        : null;
                    // Gun and hand keys away from the hold need both pos and rot. A part key may
                    // give either, and the other defaults to zero or identity.
                    if (track < 2 && anchor != InspectIn.Hold && (pos3 == null || rot4 == null))
                        throw bad($"{at} gives both pos and rot");
                    // A missing rot becomes identity here, and a missing pos becomes zero in the
                    // key below.
                    Quaternion turn = Rot(rot4, at);
                    bool sampledFingers = e.TryGetProperty("fingers", out var fingersEl);
                    // A fingers object with turns is a sampled hand. Any other fingers value goes
                    // to ParseFingers, which refuses non-objects.
                    var fingerSample = sampledFingers && fingersEl.ValueKind == JsonValueKind.Object && fingersEl.TryGetProperty("turns", out var sampleTurns)
                        ? Sample(fingersEl, sampleTurns, $"{at}.fingers") : null;
                    float[]? fingers = sampledFingers && fingerSample == null ? ParseFingers(fingersEl, at) : null;
                    Vector3? elbow = null;
                    if (e.TryGetProperty("elbow", out var bendEl))
                    {
                        float[] bend = Numbers(bendEl, $"{at}.elbow", 3);
                        elbow = new Vector3(bend[0], bend[1], bend[2]);
                    }
                    // Show steps from key to key: an unstated value carries over from the previous
                    // key.
                    bool show = e.TryGetProperty("show", out var sh)
                        ? sh.ValueKind is JsonValueKind.True or JsonValueKind.False ? sh.GetBoolean()
                            : throw bad($"{at}.show is true or false")
                        : read.Count > 0 ? read[^1].Show : shown;
                    // RelativeHand marks a hand key written in the hold frame. Hand then treats
                    // its elbow as an offset from the live elbow, turned by the hold turn.
                    read.Add(new(time, anchor, part,
                        pos3 != null ? new Vector3(pos3[0], pos3[1], pos3[2]) : Vector3.Zero,
                        turn,
                        show, fingers, elbow, track == 1 && frame == "hold", fingerSample));
                }
                if (read.Any(k => k.FingerSample != null) && read.Any(k => k.Fingers != null))
                    throw bad($"{where} mixes sampled and shaped fingers");
                return read.ToArray();
            }

            // A hand travels from the game's hold at the look's start to the hold at its end.
            InspectKey[] travel(string name)
            {
                // An absent hand track stays empty, and Hand then uses the native pose for that
                // hand.
                if (!root.TryGetProperty(name, out var el)) return [];
                var sorted = keys(el, name, 1);
                // Both ends must be bare hold keys with no finger data, so a hand leaves and
                // returns to the game's grip with the game's own fingers.
                if (sorted.Length < 2 || !AtHold(sorted[0]) || !AtHold(sorted[^1])
                    || sorted[0].Fingers != null || sorted[0].FingerSample != null
                    || sorted[^1].Fingers != null || sorted[^1].FingerSample != null
                )
                    throw bad($"the {name} track starts and ends on a key of the game's hold (only \"t\")");
                if (sorted[^1].Time > seconds)
                    throw bad($"the {name} track runs past the gun track's last key ({seconds:0.###} s)");
                // Only linear motions have their keyed elbows smoothed.
                return linear ? BlurElbows(sorted) : sorted;
            }

            // A part key held by a hand the motion has no track for.
            bool inHand(InspectKey k) => k.In == InspectIn.Off && off.Length == 0
                || k.In == InspectIn.Grip && grip.Length == 0;

            // A view track: a scale (or an x/y placement) per time, from the rest value back to it.
            InspectKey[] ViewTrack(JsonElement list, string name, bool fovTrack)
            {
                // Each key sits in the view with an identity turn. A scale goes in Pos.X, an xy
                // pair in Pos.X and Pos.Y.
                if (list.ValueKind != JsonValueKind.Array) throw bad($"{name} is a track");
                var track = new List<InspectKey>();
                string value = fovTrack ? "scale" : "xy";
                foreach (JsonElement key in list.EnumerateArray())
                {
                    if (key.ValueKind != JsonValueKind.Object) throw bad($"{name}: a key is an object");
                    Required(key, name, "t", value);
                    if (!key.TryGetProperty("t", out var t) || !key.TryGetProperty(value, out var v))
                        throw bad($"{name}: a key needs t and {value}");
                    float time = Number(t, $"{name}.t");
                    // Times start at 0, rise strictly and never pass seconds.
                    if (time < 0 || time > seconds || (track.Count == 0 ? time != 0 : time <= track[^1].Time))
                        throw bad($"{name}: times start at 0, go up and stay inside the motion");
                    float scale = fovTrack ? Number(v, $"{name}.scale") : 0f;
                    if (fovTrack && scale <= 0f) throw bad($"{name}: scale must be positive");
                    Vector3 at = fovTrack ? new Vector3(scale, 0f, 0f) : XY(Numbers(v, $"{name}.xy", 2));
                    track.Add(new InspectKey(time, InspectIn.View, -1, at, Quaternion.Identity, true, null, null, false, null));
                }
                Vector3 rest = fovTrack ? Vector3.UnitX : Vector3.Zero;
                // The track must end exactly at seconds, and both ends must be at rest (scale 1 or
                // xy zero), so the view starts and ends as the game's own.
                if (track.Count < 2 || track[^1].Time != seconds || track[0].Pos != rest || track[^1].Pos != rest)
                    throw bad($"{name}: first and last keys cover the motion and equal {(fovTrack ? "1" : "[0, 0]")}");
                return track.ToArray();
            }
        }

        // Builds the FormatException every check throws, prefixed with the motion id.
        FormatException bad(string what) => new($"inspect motion {id}: {what}");

        // Rejects any property not in names. No listed name is demanded, and the message lists the
        // allowed ones.
        void Required(JsonElement e, string where, params string[] names)
        {
            foreach (JsonProperty p in e.EnumerateObject())
                if (Array.IndexOf(names, p.Name) < 0)
                    throw bad($"{where} has no \"{p.Name}\" (it has {string.Join(", ", names)})");
        }

        // Accepts only JSON numbers that read as a finite float; strings, and values too large for
        // a float, fail.
        float Number(JsonElement e, string where)
        {
            if (e.ValueKind != JsonValueKind.Number || !e.TryGetSingle(out var v) || !float.IsFinite(v))
                throw bad(where + " is a number");
            return v;
        }

        // counts lists the allowed lengths: Numbers(e, w, 3, 4) accepts three or four numbers,
        // each checked by Number.
        float[] Numbers(JsonElement e, string where, params int[] counts)
        {
            if (e.ValueKind != JsonValueKind.Array || Array.IndexOf(counts, e.GetArrayLength()) < 0)
                throw bad(where + " is " + string.Join(" or ", counts) + " numbers");
            return e.EnumerateArray().Select(v => Number(v, where)).ToArray();
        }

        // Every entry must be a non-empty string.
        string[] Strings(JsonElement e, string where)
        {
            if (e.ValueKind != JsonValueKind.Array || !e.EnumerateArray().All(
                v => v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0))
                throw bad(where + " is a list of names");
            return e.EnumerateArray().Select(v => v.GetString()!).ToArray();
        }

        uint GearId(JsonElement g)
        {
            // The JSON number route can round large uint32s; decimal guards exact ids.
            if (g.ValueKind != JsonValueKind.Number || !g.TryGetDecimal(out decimal raw)
                || raw < 1 || raw > uint.MaxValue || raw != decimal.Truncate(raw))
                throw bad("gear is a list of positive unsigned 32-bit offline gear ids");
            // The checks above keep raw a whole number from 1 to uint.MaxValue, so the cast is
            // exact.
            return (uint)raw;
        }

        // An FBX reference is a bare file name.
        void FbxFile(JsonElement value, string name)
        {
            // Example: "take.FBX" passes, while ".fbx", "dir/take.fbx" or "C:take.fbx" fails.
            if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 4 } f
                || f.IndexOfAny(['/', '\\', ':']) >= 0 || !f.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
                throw bad("ref." + name + " is an FBX filename");
        }

        // A sampled hand: fifteen joint quaternions and a weight per finger.
        InspectFingerSample Sample(JsonElement fe, JsonElement turns, string at)
        {
            Required(fe, at, "turns", "weights");
            // Exactly fifteen quaternions of four numbers each. Each goes through Rot, so it must
            // not be near zero and is normalised.
            if (turns.ValueKind != JsonValueKind.Array || turns.GetArrayLength() != 15)
                throw bad(at + ".turns is 15 canonical joint quaternions");
            Quaternion[] joints = turns.EnumerateArray()
                .Select(q => Rot(Numbers(q, at + ".turns", 4), at + ".turns")).ToArray();
            if (!fe.TryGetProperty("weights", out var w)) throw bad(at + " has no weights");
            float[] weights = Numbers(w, at + ".weights", 5);
            // Five weights, one per finger, each from 0 to 1.
            if (weights.Any(x => x < 0f || x > 1f)) throw bad(at + ".weights are from 0 to 1");
            return new InspectFingerSample(joints, weights);
        }

        // A turn given as Euler degrees (pitch, yaw, roll) or as a quaternion (x, y, z, w).
        Quaternion Rot(float[]? rot, string at)
        {
            if (rot == null) return Quaternion.Identity;
            // Three numbers are Euler degrees in pitch, yaw, roll order. They are converted to
            // radians and passed to CreateFromYawPitchRoll as yaw, pitch, roll.
            if (rot.Length == 3)
                return Quaternion.CreateFromYawPitchRoll(rot[1] * MathF.PI / 180f, rot[0] * MathF.PI / 180f, rot[2] * MathF.PI / 180f);
            var q = new Quaternion(rot[0], rot[1], rot[2], rot[3]);
            // A quaternion with squared length not above 1e-6 has no direction and is refused; any
            // other is normalised.
            if (!(q.LengthSquared() > 1e-6f)) throw bad(at + ".rot is no turn");
            return Quaternion.Normalize(q);
        }

        // A hand's finger shape: each finger's three joints, the thumb's spread and
        // opposition, the four splays and a weight; slots 22 to 26 mark the fingers written.
        float[] ParseFingers(JsonElement fe, string at)
        {
            if (fe.ValueKind != JsonValueKind.Object) throw bad(at + ".fingers is an object");
            Required(fe, at + ".fingers", [.. FingerNames, "spread", "oppose", "splay", "weight"]);
            // Slot layout: 0 to 14 hold three joints per finger in FingerNames order, 15 spread,
            // 16 oppose, 17 to 20 the splays of index to little, 21 the weight (FingerValues), and
            // 22 to 26 a 1 for each finger the key writes.
            var v = new float[27];
            for (int f = 0; f < FingerNames.Length; f++)
            {
                if (fe.TryGetProperty(FingerNames[f], out var fa))
                {
                    Numbers(fa, $"{at}.fingers.{FingerNames[f]}", 3).CopyTo(v, f * 3);
                    v[22 + f] = 1;
                }
            }
            // At least one finger must be written.
            if (v.Skip(22).All(x => x == 0f))
                throw bad(at + ".fingers names no finger (" + string.Join(", ", FingerNames) + ")");
            v[15] = fe.TryGetProperty("spread", out var sp) ? Number(sp, at + ".fingers.spread") : 0f;
            v[16] = fe.TryGetProperty("oppose", out var op) ? Number(op, at + ".fingers.oppose") : 0f;
            if (fe.TryGetProperty("splay", out var sa)) Numbers(sa, at + ".fingers.splay", 4).CopyTo(v, 17);
            v[FingerValues] = fe.TryGetProperty("weight", out var wt) ? Number(wt, at + ".fingers.weight") : 1f;
            // Spread and oppose are the thumb's; a splay belongs to the finger it turns.
            if (v[22] == 0f && (v[15] != 0 || v[16] != 0))
                throw bad(at + ".fingers: spread and oppose are the thumb's, which the key does not write");
            // The splay at slot 16 + f belongs to finger f, so index (f = 1) owns slot 17. A
            // non-zero splay for an unwritten finger fails.
            for (int f = 1; f < FingerNames.Length; f++)
                if (v[22 + f] == 0f && v[16 + f] != 0)
                    throw bad(at + ".fingers.splay turns the " + FingerNames[f] + " finger, which the key does not write");
            // Checks all 27 slots. Splays lie from -1 to 1; everything else, flags included, lies
            // from 0 to 1. A weight of 1.5 or a joint of -0.1 fails.
            if (v.Where((x, i) => x > 1 || x < (i >= 17 && i < FingerValues ? -1f : 0f)).Any())
                throw bad(at + ".fingers: each joint is 0 (as at rest) to 1 (as far as it bends), and so are spread, oppose and weight; splay is -1 (toward the little finger) to 1 (toward the thumb)");
            return v;
        }

        // An offset: a position, a turn and, for a hand, a finger shape.
        (Vector3 Pos, Quaternion Rot, float[]? Fingers) Offset(JsonElement e, string at, bool hand)
        {
            if (e.ValueKind != JsonValueKind.Object) throw bad(at + " is an object");
            Required(e, at, hand ? ["pos", "rot", "fingers"] : ["pos", "rot"]);
            // A missing pos is zero and a missing rot is identity. Fingers are allowed only in a
            // hand offset.
            float[] pos = e.TryGetProperty("pos", out var pe) ? Numbers(pe, at + ".pos", 3) : new float[3];
            return (new Vector3(pos[0], pos[1], pos[2]),
                Rot(e.TryGetProperty("rot", out var re) ? Numbers(re, at + ".rot", 3, 4) : null, at),
                e.TryGetProperty("fingers", out var fe) ? ParseFingers(fe, at) : null);
        }
    }

    /// <summary>
    /// Poses the clip at every key and between keys, and names the first moment
    /// a hand and a part are written on each other; null when there is none.
    /// </summary>
    public string? Loop(InspectBind bind)
    {
        // Poses against an identity live pose at every key time of the gun, hand and part tracks,
        // and at the midpoint before each one. A sorted set tries a shared time once.
        var pose = new InspectFrame();
        var rest = new InspectLive { Gun = Quaternion.Identity, Grip = Quaternion.Identity, Off = Quaternion.Identity };
        var times = new SortedSet<float>(Gun.Concat(Grip).Concat(Off).Concat(Moves.SelectMany(m => m)).Select(k => k.Time));
        float last = 0f;
        foreach (float time in times)
        {
            // The first time is 0 and its midpoint is 0 as well, so 0 is posed twice.
            foreach (float at in new[] { (last + time) / 2f, time })
            {
                try
                {
                    Pose(at, bind, rest, pose);
                }
                catch (InvalidOperationException e)
                {
                    // The in-progress guards in Hand and Part throw InvalidOperationException on a
                    // cycle. The first such time is returned with the guard's message.
                    return $"at {at:0.###} s {e.Message}";
                }
            }
            last = time;
        }
        return null;
    }

    /// <summary>Where an elbow rests between a shoulder and a hand, pushed outward and down.</summary>
    public static Vector3 ElbowOut(Vector3 shoulder, Vector3 hand, bool right)
        => (shoulder + hand) / 2f + Vector3.Normalize(new Vector3(right ? 1f : -1f, -0.7f, -0.2f)) * 0.4f;

    /// <summary>
    /// Smoothstep 3u² − 2u³: it equals 0 and 1 at the ends, with zero slope there. Smooth(0.25) =
    /// 0.15625 and Smooth(0.5) = 0.5.
    /// </summary>
    private static float Smooth(float u) => u * u * (3f - 2f * u);

    // Moves an elbow from a to b by turning it around the shoulder-to-hand axis.
    private static Vector3 BendToward(Vector3 shoulder, Vector3 hand, Vector3 a, Vector3 b, float s)
    {
        if (s <= 0f) return a;
        if (s >= 1f) return b;
        // The elbow's offset from the shoulder-to-hand axis turns from a's direction to b's by s
        // of the angle between them. Its distance along the axis and its distance from it change
        // linearly. A near-zero axis or offset falls back to a straight lerp.
        Vector3 axis = hand - shoulder;
        if (axis.LengthSquared() < 1e-8f) return Vector3.Lerp(a, b, s);
        axis = Vector3.Normalize(axis);
        Vector3 offA = Radial(a), offB = Radial(b);
        float ra = offA.Length(), rb = offB.Length();
        if (ra < 1e-5f || rb < 1e-5f) return Vector3.Lerp(a, b, s);
        Vector3 da = offA / ra, db = offB / rb;
        // The atan2 of the cross product along the axis and the dot product gives the signed angle
        // from da to db about the axis, from −π to π.
        float angle = MathF.Atan2(Vector3.Dot(Vector3.Cross(da, db), axis), Vector3.Dot(da, db));
        Vector3 dir = Vector3.Transform(da, Quaternion.CreateFromAxisAngle(axis, angle * s));
        float along = Vector3.Dot(a - shoulder, axis) + (Vector3.Dot(b - shoulder, axis) - Vector3.Dot(a - shoulder, axis)) * s;
        return shoulder + axis * along + dir * (ra + (rb - ra) * s);

        Vector3 Radial(Vector3 p) => p - shoulder - axis * Vector3.Dot(p - shoulder, axis);
    }

    /// <summary>
    /// Needs at least two keys. i stops at Length − 2, so keys[i + 1] exists, and u is clamped to
    /// 0..1. Example: with keys at 0, 1, 2, time 1.5 gives i = 1, u = 0.5; time 5 gives i = 1, u =
    /// 1; time −1 gives i = 0, u = 0.
    /// </summary>
    private static void Span(InspectKey[] keys, float time, out int i, out float u)
    {
        i = 0;
        while (i < keys.Length - 2 && time >= keys[i + 1].Time) i++;
        u = Math.Clamp((time - keys[i].Time) / (keys[i + 1].Time - keys[i].Time), 0f, 1f);
    }

    /// <summary>
    /// Two keys share a frame when their anchor and part index match. Only such keys are
    /// interpolated inside one frame.
    /// </summary>
    private static bool Same(in InspectKey a, in InspectKey b) => a.In == b.In && a.Part == b.Part;

    // A monotone slope through three values.
    private static float Slope(float a, float b, float c, float ha, float hb)
    {
        // Opposite or zero neighbouring slopes give 0, so a local extreme stays flat. Same signs
        // give 2 × min(|left|, |right|, |mid|/2). Example: values 0, 1, 3 one second apart give
        // left 1, right 2, mid 1.5 and a slope of 2 × 0.75 = 1.5.
        float left = (b - a) / ha, right = (c - b) / hb;
        float mid = (left * hb + right * ha) / (ha + hb);
        return (MathF.Sign(left) + MathF.Sign(right))
            * MathF.Min(MathF.Min(MathF.Abs(left), MathF.Abs(right)), 0.5f * MathF.Abs(mid));
    }

    // A cubic Hermite segment.
    private static float Cubic(float a, float b, float ma, float mb, float h, float u)
    {
        // Hermite basis over u from 0 to 1, with slopes scaled by the span h. u = 0 returns a and
        // u = 1 returns b.
        float u2 = u * u;
        float u3 = u2 * u;
        return (2f * u3 - 3f * u2 + 1f) * a + (u3 - 2f * u2 + u) * h * ma + (-2f * u3 + 3f * u2) * b + (u3 - u2) * h * mb;
    }

    /// <summary>
    /// An end gets a slope only when its neighbouring key is in the same frame as keys[i];
    /// otherwise that end is flat, so speed is not carried across a frame change.
    /// </summary>
    private static float Run(InspectKey[] keys, int i, float u, Quaternion sign, Func<InspectKey, Quaternion, float> read)
    {
        float h = keys[i + 1].Time - keys[i].Time;
        float a = read(keys[i], sign);
        float b = read(keys[i + 1], sign);
        float ma = i > 0 && Same(keys[i - 1], keys[i])
            ? Slope(read(keys[i - 1], sign), a, b, keys[i].Time - keys[i - 1].Time, h) : 0f;
        float mb = i + 2 < keys.Length && Same(keys[i + 2], keys[i])
            ? Slope(a, b, read(keys[i + 2], sign), h, keys[i + 2].Time - keys[i + 1].Time) : 0f;
        return Cubic(a, b, ma, mb, h, u);
    }

    /// <summary>The item view's scale at a time; 1 when the look names none.</summary>
    public float ItemFovScaleAt(float time)
    {
        // The scale is read from Pos.X of each key.
        if (!HasItemFov) return 1f;
        Span(ItemFov, time, out int i, out float u);
        return ViewValue(ItemFov, i, u, 0);
    }

    /// <summary>The x/y placement at a time; zero when the look names none.</summary>
    public Vector3 PlacementAt(float time)
    {
        if (!HasPlacement) return Vector3.Zero;
        Span(Placement, time, out int i, out float u);
        return new Vector3(ViewValue(Placement, i, u, 0), ViewValue(Placement, i, u, 1), 0f);
    }

    /// <summary>
    /// Key values are returned exactly at u = 0 and 1. Between them the cubic is clamped to the two
    /// key values, so a scale or placement never overshoots, and a non-finite cubic falls back to a
    /// lerp.
    /// </summary>
    private static float ViewValue(InspectKey[] keys, int i, float u, int axis)
    {
        var read = Read[axis];
        float a = read(keys[i], Quaternion.Identity);
        float b = read(keys[i + 1], Quaternion.Identity);
        if (u == 0f || u == 1f) return u == 0f ? a : b;
        float v = Run(keys, i, u, Quaternion.Identity, read);
        if (!float.IsFinite(v)) return (1f - u) * a + u * b;
        return Math.Clamp(v, Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>
    /// Linear mode lerps the position and slerps the turn. Otherwise all seven channels run through
    /// the cubic, with quaternions flipped onto keys[i]'s hemisphere. The result is renormalised,
    /// or replaced by keys[i]'s turn if it collapsed to near zero.
    /// </summary>
    private void LocalPose(InspectKey[] keys, int i, float u, out Vector3 at, out Quaternion turn)
    {
        if (Linear)
        {
            at = Vector3.Lerp(keys[i].Pos, keys[i + 1].Pos, u);
            turn = Quaternion.Slerp(keys[i].Rot, keys[i + 1].Rot, u);
            return;
        }
        Quaternion sign = keys[i].Rot;
        at = new Vector3(Run(keys, i, u, sign, Read[0]), Run(keys, i, u, sign, Read[1]), Run(keys, i, u, sign, Read[2]));
        var q = new Quaternion(Run(keys, i, u, sign, Read[3]), Run(keys, i, u, sign, Read[4]),
            Run(keys, i, u, sign, Read[5]), Run(keys, i, u, sign, Read[6]));
        turn = q.LengthSquared() > 1e-12f ? Quaternion.Normalize(q) : sign;
    }

    /// <summary>How much a hand holds a part at the pose's time.</summary>
    public float Holds(int part, InspectFrame pose, bool right)
    {
        // PartDriver names the part whose track actually moves this part: itself, its follow
        // source or its carrier. Part sets it during Pose, so Holds reads the last Pose. The share
        // of that track written in this hand's frame is scaled by the pose weight.
        InspectKey[] keys = Moves[pose.PartDriver[part]];
        if (keys.Length == 0) return 0f;
        InspectIn hand = right ? InspectIn.Grip : InspectIn.Off;
        return ContactShare(keys, pose.Time, hand, hand) * pose.Weight;
    }

    /// <summary>How much of a track is written in either frame, at a time.</summary>
    private float ContactShare(InspectKey[] keys, float time, InspectIn first, InspectIn second)
    {
        // An empty track counts as fully in the frames. Otherwise each end key scores 1 when in
        // either frame and 0 when not, blended across the span linearly or by smoothstep. Example:
        // a gun key to a grip key at u = 0.25 gives 0.15625 eased, or 0.25 linear.
        if (keys.Length == 0) return 1f;
        Span(keys, time, out int i, out float u);
        float a = keys[i].In == first || keys[i].In == second ? 1f : 0f;
        float b = keys[i + 1].In == first || keys[i + 1].In == second ? 1f : 0f;
        return a + (b - a) * (Linear ? u : Smooth(u));
    }

    // A track's place and turn at a time, each key in its own frame.
    private void At(InspectKey[] keys, float time, InspectFrame pose, int track, out Vector3 at, out Quaternion turn)
    {
        Span(keys, time, out int i, out float u);
        // Both keys share a frame: interpolate inside it, then place the result through keys[i]'s
        // frame.
        if (Same(keys[i], keys[i + 1]))
        {
            LocalPose(keys, i, u, out var local, out var localTurn);
            Frame(keys[i], pose, track, out var origin, out var axes);
            (at, turn) = (origin + Vector3.Transform(local, axes), Quaternion.Normalize(axes * localTurn));
            return;
        }
        // The frames differ: each key is placed through its own frame, and Across eases between
        // the two placed poses.
        Frame(keys[i], pose, track, out var originA, out var axesA);
        Frame(keys[i + 1], pose, track, out var originB, out var axesB);
        Across(keys, i, u,
            originA + Vector3.Transform(keys[i].Pos, axesA), Quaternion.Normalize(axesA * keys[i].Rot),
            originB + Vector3.Transform(keys[i + 1].Pos, axesB), Quaternion.Normalize(axesB * keys[i + 1].Rot),
            axesA, axesB, out at, out turn);
    }

    // An eased travel between two keys written in different frames; a linear
    // motion carries the neighbouring spans' speed into it.
    private void Across(InspectKey[] keys, int i, float u, Vector3 a, Quaternion qa, Vector3 b, Quaternion qb,
        Quaternion axesA, Quaternion axesB, out Vector3 at, out Quaternion turn)
    {
        // Smoothstep is the Hermite cubic with zero end slopes. In linear mode, Lead adds the
        // start and end slope terms u(1−u)²h and u²(u−1)h using the neighbouring same-frame spans.
        // The pose then leaves and enters the keys at the speed of the linear spans beside them.
        float s = Smooth(u);
        (at, turn) = (Vector3.Lerp(a, b, s), Quaternion.Slerp(qa, qb, s));
        if (!Linear) return;
        float h = keys[i + 1].Time - keys[i].Time;
        if (i > 0 && Same(keys[i - 1], keys[i]))
            Lead(keys[i - 1], keys[i], axesA, u * (1f - u) * (1f - u) * h, ref at, ref turn);
        if (i + 2 < keys.Length && Same(keys[i + 2], keys[i + 1]))
            Lead(keys[i + 1], keys[i + 2], axesB, u * u * (u - 1f) * h, ref at, ref turn);
    }

    private static void Lead(in InspectKey from, in InspectKey to, Quaternion axes, float share, ref Vector3 at, ref Quaternion turn)
    {
        // The position gains the span's velocity turned into the frame, times share. The turn
        // gains the span's angular velocity: the step from from.Rot to to.Rot is taken the short
        // way (W ≥ 0), and its angle 2·atan2(sin, W) is divided by h and scaled by share, about
        // its axis turned into the frame. A zero-angle step adds no turn.
        float h = to.Time - from.Time;
        if (h <= 0f || share == 0f) return;
        at += Vector3.Transform((to.Pos - from.Pos) / h, axes) * share;
        Quaternion step = Quaternion.Normalize(to.Rot * Quaternion.Inverse(from.Rot));
        if (step.W < 0f) step = -step;
        float sin = MathF.Sqrt(step.X * step.X + step.Y * step.Y + step.Z * step.Z);
        if (sin < 1e-7f) return;
        Vector3 axis = Vector3.Transform(new Vector3(step.X, step.Y, step.Z) / sin, axes);
        turn = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis, 2f * MathF.Atan2(sin, step.W) / h * share) * turn);
    }

    // The frame a key is written in: for a hand (track below 0) in the view,
    // for a part in its gun's space.
    private void Frame(in InspectKey key, InspectFrame pose, int track, out Vector3 origin, out Quaternion axes)
    {
        // Gives origin and axes so that a key lands at origin + axes·Pos with turn axes·Rot.
        ref InspectLive live = ref pose.Live;
        (origin, axes) = (Vector3.Zero, Quaternion.Identity);
        if (track < 0)
        {
            switch (key.In)
            {
                // A hand key at the hold is an offset from where the game holds that hand.
                case InspectIn.Hold:
                    (origin, axes) = track == GripTrack ? (live.GripAt, live.Grip) : (live.OffAt, live.Off);
                    return;
                // The gun frame is the gun's grip point with the gun's turn.
                case InspectIn.Gun:
                    (origin, axes) = (live.GunAt + Vector3.Transform(pose.Bind.GripIn, live.Gun), live.Gun);
                    return;
                // Solves the part first, then carries its moved pivot into the live gun's space.
                // This recurses into Hand when the part is held by a hand.
                case InspectIn.Part:
                    Part(key.Part, pose);
                    origin = live.GunAt + Vector3.Transform(
                        Vector3.Transform(pose.Bind.Pivot[key.Part], pose.PartTurn[key.Part]) + pose.PartMove[key.Part], live.Gun);
                    axes = Quaternion.Normalize(live.Gun * pose.PartTurn[key.Part]);
                    return;
                // Any other anchor, such as the view, is identity at the origin.
                default:
                    return;
            }
        }
        // Part frames are in the gun's own space. A gun key uses the part's pivot, or that pivot
        // carried by the carrier's turn and shift when Bind.Under names a carrier.
        Vector3 pivot = pose.Bind.Pivot[track];
        if (key.In == InspectIn.Gun)
        {
            origin = pivot;
            int under = pose.Bind.Under[track];
            if (under >= 0)
            {
                Part(under, pose);
                (origin, axes) = (Vector3.Transform(pivot, pose.PartTurn[under]) + pose.PartMove[under], pose.PartTurn[under]);
            }
            return;
        }
        // View and Air use the inverse of the live gun, so a key written in the view lands in gun
        // space.
        Quaternion back = Quaternion.Inverse(live.Gun);
        if (key.In is InspectIn.View or InspectIn.Air)
        {
            (origin, axes) = (Vector3.Transform(-live.GunAt, back), back);
            return;
        }
        // Off and Grip use the solved hand, computed first through Hand, expressed in gun space.
        bool grip = key.In == InspectIn.Grip;
        Hand(grip, pose);
        origin = Vector3.Transform((grip ? pose.GripAt : pose.OffAt) - live.GunAt, back);
        axes = Quaternion.Normalize(back * (grip ? pose.Grip : pose.Off));
    }

    // A hand's place, turn and elbow at the pose's time.
    private void Hand(bool right, InspectFrame pose)
    {
        // State slot 0 is the grip hand and 1 the off hand. Done reuses the stored result; Doing
        // means the hand's own frame chain led back to it.
        int step = right ? 0 : 1;
        if (pose.State[step] == Done) return;
        if (pose.State[step] == Doing) throw new InvalidOperationException(
            "the " + (right ? "grip" : "off") + " hand is written on a part that is written in that hand");
        pose.State[step] = Doing;
        ref InspectLive live = ref pose.Live;
        InspectKey[] keys = right ? Grip : Off;
        var (at, turn, elbow) = right ? (live.GripAt, live.Grip, live.GripElbow) : (live.OffAt, live.Off, live.OffElbow);
        // Keeps the live elbow for the hand-over at the motion's ends.
        Vector3 start = elbow;
        if (keys.Length != 0)
        {
            // GripTrack and OffTrack are negative, which tells Frame this is a hand.
            At(keys, pose.Time, pose, right ? GripTrack : OffTrack, out at, out turn);
            Span(keys, pose.Time, out int i, out float u);
            Vector3 shoulder = right ? live.GripShoulder : live.OffShoulder;
            Quaternion holdTurn = live.HoldTurn == default ? Quaternion.Identity : live.HoldTurn;
            Vector3 was = right ? live.GripAt : live.OffAt;
            // The outward elbow swings from the live elbow toward ElbowOut in proportion to how
            // far the hand has moved from its live place, fully after OutFrom. Example: a hand
            // 0.075 away gives s = 0.5.
            Vector3 outward = BendToward(shoulder, at, elbow, ElbowOut(shoulder, at, right),
                MathF.Min(1f, Vector3.Distance(at, was) / OutFrom));
            // Each key gives an elbow goal. A same-frame span lerps the goals; a frame change
            // eases them, with the linear lead terms as in Across.
            Vector3 from = Goal(keys[i]), to = Goal(keys[i + 1]);
            if (Same(keys[i], keys[i + 1]))
                elbow = Vector3.Lerp(from, to, u);
            else
            {
                Vector3 blend = Vector3.Lerp(from, to, Smooth(u));
                float h = keys[i + 1].Time - keys[i].Time;
                if (Linear && i > 0 && Same(keys[i - 1], keys[i]) && keys[i].Time > keys[i - 1].Time)
                    blend += (from - Goal(keys[i - 1])) / (keys[i].Time - keys[i - 1].Time) * (u * (1f - u) * (1f - u) * h);
                if (Linear && i + 2 < keys.Length && Same(keys[i + 2], keys[i + 1]) && keys[i + 2].Time > keys[i + 1].Time)
                    blend += (Goal(keys[i + 2]) - to) / (keys[i + 2].Time - keys[i + 1].Time) * (u * u * (u - 1f) * h);
                elbow = blend;
            }
            // edge is the time to the nearer end. Within Handover of it, a non-looping look bends
            // back toward the live elbow. Example: at 0.075 s the weight is Smooth(0.5) = 0.5.
            float edge = MathF.Min(pose.Time, Seconds - pose.Time);
            if (!Repeat.HasValue && edge < Handover)
                elbow = BendToward(shoulder, at, start, elbow, Smooth(MathF.Max(edge, 0f) / Handover));

            // Where a key puts the elbow: its own keyed bend, else the game's at
            // the hold and pushed outward elsewhere.
            Vector3 Goal(in InspectKey k)
            {
                // A key without an elbow uses the outward bend away from the hold, and the live
                // elbow at it. A hold-relative key offsets the live elbow by its elbow turned by
                // HoldTurn, which is identity when unset.
                if (k.Elbow is not { } goal) return k.In != InspectIn.Hold ? outward : elbow;
                return k.RelativeHand ? elbow + Vector3.Transform(goal, holdTurn) : goal;
            }
        }
        ref InspectLive native = ref pose.Native;
        var (nativeAt, nativeTurn, nativeElbow) = right
            ? (native.GripAt, native.Grip, native.GripElbow)
            : (native.OffAt, native.Off, native.OffElbow);
        // An undriven hand takes the native pose. A driven one with weight below 1 blends from
        // native, bending the elbow about the blended target.
        if (keys.Length == 0)
            (at, turn, elbow) = (nativeAt, nativeTurn, nativeElbow);
        else if (pose.Weight < 1f)
        {
            Vector3 blended = Vector3.Lerp(nativeAt, at, pose.Weight);
            (at, turn, elbow) = (blended, Quaternion.Slerp(nativeTurn, turn, pose.Weight),
                BendToward(right ? live.GripShoulder : live.OffShoulder, blended, nativeElbow, elbow, pose.Weight));
        }
        float beyond;
        // InspectArm.Reach gets the shoulder, the target, the elbow and the arm lengths. A driven
        // hand takes its returned target, while an undriven one keeps its own and records only the
        // overshoot.
        if (keys.Length != 0)
            at = InspectArm.Reach(right ? live.GripShoulder : live.OffShoulder, at, elbow,
                right ? live.GripLengths : live.OffLengths, out beyond);
        else
            InspectArm.Reach(right ? live.GripShoulder : live.OffShoulder, at, elbow,
                right ? live.GripLengths : live.OffLengths, out beyond);
        if (right)
            (pose.GripAt, pose.Grip, pose.GripElbow, pose.GripBeyond) = (at, turn, elbow, beyond);
        else
            (pose.OffAt, pose.Off, pose.OffElbow, pose.OffBeyond) = (at, turn, elbow, beyond);
        // Set to Done only at the end, so an exception leaves the slot at Doing until the next
        // Pose clears State.
        pose.State[step] = Done;
    }

    /// <summary>A part's turn since rest, then the shift its fixed points depend on.</summary>
    private void Part(int part, InspectFrame pose)
    {
        // State slots from 2 up are the parts, in Parts order.
        int step = 2 + part;
        if (pose.State[step] == Done) return;
        if (pose.State[step] == Doing) throw new InvalidOperationException(
            "part " + Parts[part].Name + " is written in a hand that is written on it");
        pose.State[step] = Doing;
        Quaternion turn = Quaternion.Identity;
        Vector3 shift = Vector3.Zero;
        // Defaults for an unmoved part: no turn, no shift, driven by itself, and shown unless it
        // is the round.
        bool shown = !Parts[part].IsRound;
        int driver = part;
        InspectKey[] keys = Moves[part];
        // A follower takes its source's pose; its own track only shows or hides it.
        if (Parts[part].Follow is >= 0 and var source)
        {
            // A follower copies its source's turn, shift and driver, solving the source first. Its
            // own track only sets shown.
            Part(source, pose);
            (turn, shift) = (pose.PartTurn[source], pose.PartMove[source]);
            driver = pose.PartDriver[source];
            if (keys.Length != 0)
            {
                Span(keys, pose.Time, out int i, out _);
                shown = keys[i].Show;
            }
        }
        else if (keys.Length != 0)
        {
            At(keys, pose.Time, pose, part, out var point, out turn);
            // shift is what remains after turning the rest pivot. A key at rest puts point on the
            // pivot with no turn, so shift is zero.
            shift = point - Vector3.Transform(pose.Bind.Pivot[part], turn);
            Span(keys, pose.Time, out int i, out _);
            // Show steps at keys: it is the span's first key's value, not a blend.
            shown = keys[i].Show;
        }
        else
        {
            // A part the motion does not move hangs under the part it is fixed to.
            int under = pose.Bind.Under[part];
            // An unmoved part without a carrier stays at rest. Otherwise it copies its carrier's
            // motion, solving the carrier first.
            if (under >= 0)
            {
                Part(under, pose);
                (turn, shift) = (pose.PartTurn[under], pose.PartMove[under]);
                driver = pose.PartDriver[under];
            }
        }
        pose.PartDriver[part] = driver;
        (pose.PartTurn[part], pose.PartMove[part], pose.PartShown[part], pose.State[step])
            = (turn, shift, shown, Done);
    }

    /// <summary>The gun's place and turn at a time, carried by the head when the look turns it.</summary>
    public void GunAt(float time, InspectBind bind, Vector3 holdAt, Quaternion hold,
        out Vector3 at, out Quaternion turn)
        => GunAt(time, bind, holdAt, hold, 1f, out at, out turn);

    /// <summary>
    /// With a head track, the gun is re-expressed relative to the head's weighted place and turn:
    /// the eye is subtracted, then the inverse turn applied.
    /// </summary>
    internal void GunAt(float time, InspectBind bind, Vector3 holdAt, Quaternion hold, float headWeight,
        out Vector3 at, out Quaternion turn)
    {
        GunStill(time, bind, holdAt, hold, out at, out turn);
        if (Head.Length == 0) return;
        HeadAt(time, headWeight, out Vector3 eye, out Quaternion look);
        (at, turn) = (Vector3.Transform(at - eye, Quaternion.Inverse(look)),
            Quaternion.Normalize(Quaternion.Inverse(look) * turn));
    }

    /// <summary>
    /// The gun at a time over the game's carried pose: the game's own at the
    /// motion's ends, swayed toward the live hold by <c>sway</c> and blended
    /// back onto it by <c>weight</c>.
    /// </summary>
    public void CarriedGunAt(float time, InspectBind bind,
        (Vector3, Quaternion) steady, (Vector3, Quaternion) live,
        float sway, float weight, out Vector3 at, out Quaternion turn)
    {
        // Outside the motion's open span, or at zero weight, the live hold is returned as is.
        if (time <= 0 || time >= Seconds || weight <= 0)
            (at, turn) = live;
        else
        {
            GunAt(time, bind, steady.Item1, steady.Item2, out at, out turn);
            // The gun solved against the steady hold is swung by sway of the turn from steady to
            // live, about a base moved sway of the way toward live. Sway 0 keeps the steady
            // result; sway 1 rides fully on the live hold.
            if (sway > 0 && (live.Item1, live.Item2) != (steady.Item1, steady.Item2))
            {
                var turned = Quaternion.Normalize(Quaternion.Slerp(steady.Item2, live.Item2, sway)
                    * Quaternion.Inverse(steady.Item2));
                at = Vector3.Lerp(steady.Item1, live.Item1, sway)
                    + Vector3.Transform(at - steady.Item1, turned);
                turn = Quaternion.Normalize(turned * turn);
            }
            // A weight below 1 blends back from the live hold.
            if (weight < 1)
                (at, turn) = (Vector3.Lerp(live.Item1, at, weight), Quaternion.Slerp(live.Item2, turn, weight));
        }
    }

    /// <summary>Carries the hands through the gun's own turn since the stock pose.</summary>
    public static void CarryHands(in InspectLive stock, ref InspectLive live, float weight)
    {
        if (weight <= 0) return;
        // turn is the gun's rotation since the stock pose. Each hand goes to its stock offset from
        // the gun turned by it, blended in by weight. Weight 0 changes nothing.
        var turn = Quaternion.Normalize(live.Gun * Quaternion.Inverse(stock.Gun));
        (live.GripAt, live.OffAt) = (
            Vector3.Lerp(live.GripAt, live.GunAt + Vector3.Transform(stock.GripAt - stock.GunAt, turn), weight),
            Vector3.Lerp(live.OffAt, live.GunAt + Vector3.Transform(stock.OffAt - stock.GunAt, turn), weight));
        (live.Grip, live.Off) = (
            Quaternion.Slerp(live.Grip, turn * stock.Grip, weight),
            Quaternion.Slerp(live.Off, turn * stock.Off, weight));
    }

    /// <summary>
    /// The weight to give the game's live sway: full at the motion's ends,
    /// eased away over its first and last 0.15 s.
    /// </summary>
    public float LiveSwayAt(float time, float motionWeight, float movement)
    {
        float ease(float t)
        {
            t = Math.Clamp(t / Handover, 0f, 1f);
            return t * t * (3f - 2f * t);
        }
        // Example: with movement 0 and weight 1, the result is 1 at either end and 0 once more
        // than 0.15 s from both ends. At 0.075 s it is 1 − Smooth(0.5) = 0.5 when the motion is
        // long enough. Movement 1 keeps it at 1.
        return 1f - (1f - movement) * motionWeight * ease(time) * ease(Seconds - time);
    }

    /// <summary>The head's place and turn at a time; none when the look has no head track.</summary>
    public void HeadAt(float time, out Vector3 at, out Quaternion turn)
    {
        // Without a head track, the head sits at the origin with no turn.
        at = Vector3.Zero;
        turn = Quaternion.Identity;
        if (Head.Length == 0) return;
        Span(Head, time, out int i, out float u);
        LocalPose(Head, i, u, out at, out turn);
    }

    /// <summary>
    /// Scales the head's place and slerps its turn from identity, so weight 0 means no head motion.
    /// </summary>
    internal void HeadAt(float time, float weight, out Vector3 at, out Quaternion turn)
    {
        HeadAt(time, out at, out turn);
        at *= weight;
        turn = Quaternion.Slerp(Quaternion.Identity, turn, weight);
    }

    // The gun from its track alone: keys at the hold ride the hold's grip point.
    private void GunStill(float time, InspectBind bind, Vector3 holdAt, Quaternion hold, out Vector3 at, out Quaternion turn)
    {
        // grip is the hold's grip point. Gun keys say where the grip point goes, and the line
        // after the branch turns that back into the gun's origin. Example: a bare hold key gives
        // grip with the hold's turn, minus GripIn turned by hold, which is holdAt.
        Vector3 grip = holdAt + Vector3.Transform(bind.GripIn, hold);
        Span(Gun, time, out int i, out float u);
        // A view key is absolute. A hold key is an offset from the grip point, with its turn
        // applied before the hold's.
        if (Same(Gun[i], Gun[i + 1]))
        {
            LocalPose(Gun, i, u, out var local, out var localTurn);
            // In relative or follow-hold mode, an exactly resting result returns the hold
            // directly, skipping the grip round trip.
            if ((_relativeGun || FollowHold) && local == Vector3.Zero && localTurn == Quaternion.Identity)
            {
                (at, turn) = (holdAt, hold);
                return;
            }
            (at, turn) = Gun[i].In != InspectIn.Hold
                ? (local, localTurn)
                : (grip + local, Quaternion.Normalize(localTurn * hold));
        }
        else
            Across(Gun, i, u, Place(Gun[i]), Turn(Gun[i]), Place(Gun[i + 1]), Turn(Gun[i + 1]),
                Quaternion.Identity, Quaternion.Identity, out at, out turn);
        at -= Vector3.Transform(bind.GripIn, turn);

        // Places each key for Across the same way as the same-frame branch does.
        Vector3 Place(in InspectKey k) => k.In != InspectIn.Hold ? k.Pos : grip + k.Pos;
        Quaternion Turn(in InspectKey k) => k.In != InspectIn.Hold ? k.Rot : Quaternion.Normalize(k.Rot * hold);
    }

    /// <summary>
    /// Poses the hands and parts at a time over the live pose, written into
    /// <c>pose</c>; with a head track the live pose is taken into the head's
    /// view and the hands brought back out of it.
    /// </summary>
    public void Pose(float time, InspectBind bind, in InspectLive live, InspectFrame pose,
        float weight = 1f, InspectLive? native = null)
    {
        // Arrays are reallocated only when the part count changes, so one InspectFrame can be
        // reused. State is cleared on every call, so every hand and part is solved again.
        if (pose.State.Length != 2 + Parts.Length)
            (pose.State, pose.PartTurn, pose.PartMove, pose.PartShown, pose.PartDriver)
                = (new byte[2 + Parts.Length],
                    new Quaternion[Parts.Length], new Vector3[Parts.Length],
                    new bool[Parts.Length], new int[Parts.Length]);
        Array.Clear(pose.State);

        // The weighted head; at weight 0 it is identity at the origin.
        HeadAt(time, weight, out Vector3 eye, out Quaternion look);
        Quaternion back = Quaternion.Inverse(look);
        // native defaults to live.
        InspectLive hereLive = live, hereNative = native ?? live;
        if (Head.Length != 0)
        {
            // With a head track, the live and native poses are moved by the head's place and turn,
            // and the hands are solved there. The hand results are moved back out at the end; part
            // turns and shifts are left as solved.
            IntoHead(ref hereLive);
            IntoHead(ref hereNative);
        }
        (pose.Live, pose.Native, pose.Bind, pose.Time, pose.Weight) = (hereLive, hereNative, bind, time, weight);
        // Hands go first, then each part in order. Anything a hand or part depends on is solved on
        // demand, guarded by State.
        Hand(true, pose);
        Hand(false, pose);
        for (int i = 0; i < Parts.Length; i++) Part(i, pose);
        // With weight below 1, each part is faded about its driver's pivot by FadePart; weight 0
        // gives no turn and no shift.
        if (weight < 1)
            for (int i = 0; i < Parts.Length; i++)
                (pose.PartTurn[i], pose.PartMove[i]) = InspectPlayback.FadePart(
                    bind.Pivot[pose.PartDriver[i]], pose.PartTurn[i], pose.PartMove[i], weight);
        if (Head.Length == 0) return;
        (pose.GripAt, pose.OffAt, pose.GripElbow, pose.OffElbow) =
            (OutOfHead(pose.GripAt), OutOfHead(pose.OffAt), OutOfHead(pose.GripElbow), OutOfHead(pose.OffElbow));
        (pose.Grip, pose.Off) = (Quaternion.Normalize(back * pose.Grip), Quaternion.Normalize(back * pose.Off));

        Vector3 Onto(Vector3 v) => eye + Vector3.Transform(v, look);

        void IntoHead(ref InspectLive sample)
        {
            (sample.GunAt, sample.GripAt, sample.OffAt, sample.GripShoulder, sample.OffShoulder, sample.GripElbow, sample.OffElbow) =
                (Onto(sample.GunAt), Onto(sample.GripAt), Onto(sample.OffAt), Onto(sample.GripShoulder),
                    Onto(sample.OffShoulder), Onto(sample.GripElbow), Onto(sample.OffElbow));
            (sample.Gun, sample.Grip, sample.Off) = (
                Quaternion.Normalize(look * sample.Gun),
                Quaternion.Normalize(look * sample.Grip),
                Quaternion.Normalize(look * sample.Off));
        }

        Vector3 OutOfHead(Vector3 v) => Vector3.Transform(v - eye, back);
    }

    /// <summary>
    /// What the look's finger track holds at a time: the joints, spread, oppose
    /// and splays into <c>into</c>, and how much each finger is written into <c>shares</c>.
    /// </summary>
    public void Fingers(bool right, float time, Span<float> into, Span<float> shares)
    {
        InspectKey[] keys = right ? Grip : Off;
        // Both outputs are cleared first, so an undriven hand or an unwritten finger reads as zero
        // values with zero share.
        into.Clear(); shares.Clear();
        if (keys.Length == 0) return;
        Span(keys, time, out int j, out float u);
        if (HasFingerSamples(right))
        {
            var from = keys[j].FingerSample;
            var to = keys[j + 1].FingerSample;
            // Weights blend linearly when both keys hold samples or the look is linear, and eased
            // when a sample fades in or out from a key without one. Joint values are left at zero
            // here; FingerPose supplies the sampled turns.
            float g = from != null && to != null || Linear ? u : Smooth(u);
            for (int f = 0; f < 5; f++)
                shares[f] = (from?.Weights[f] ?? 0) * (1 - g) + (to?.Weights[f] ?? 0) * g;
            return;
        }
        float[]? a = keys[j].Fingers, b = keys[j + 1].Fingers;
        float span = keys[j + 1].Time - keys[j].Time;
        float[]? prev = j > 0 ? keys[j - 1].Fingers : null;
        float[]? next = j + 2 < keys.Length ? keys[j + 2].Fingers : null;
        for (int f = 0; f < FingerSlots.Length; f++)
        {
            // Ramp is a key's weight times its written flag for finger f: 0 when the key has no
            // fingers or leaves f out.
            float am = Ramp(a, f), bm = Ramp(b, f);
            if (am <= 0 && bm <= 0) continue;
            // A finger only one key writes keeps that key's shape.
            foreach (int slot in FingerSlots[f])
            {
                // With one side unwritten, the finger keeps the written key's shape and only its
                // share fades.
                if (am <= 0 || bm <= 0)
                    into[slot] = (am > 0 ? a! : b!)[slot];
                else if (Linear)
                    into[slot] = a![slot] + (b![slot] - a[slot]) * u;
                else
                {
                    // The eased path gives an end a slope only when the neighbouring key also
                    // writes that finger. The result is clamped to 0..1, or −1..1 for the splays
                    // from slot 17 up.
                    float slopeA = Ramp(prev, f) > 0
                        ? Slope(prev![slot], a![slot], b![slot], keys[j].Time - keys[j - 1].Time, span) : 0f;
                    float slopeB = Ramp(next, f) > 0
                        ? Slope(a![slot], b![slot], next![slot], span, keys[j + 2].Time - keys[j + 1].Time) : 0f;
                    into[slot] = Math.Clamp(Cubic(a![slot], b![slot], slopeA, slopeB, span, u), slot >= 17 ? -1f : 0f, 1f);
                }
            }
            float g = Linear ? u : Smooth(u);
            // With both written, share lerps between the two ramps by u; with one written, it
            // fades with g. Example: only the start key writes, with ramp 1; at u = 0.5 the share
            // is 1 − Smooth(0.5) = 0.5.
            shares[f] = am > 0 && bm > 0 ? am + (bm - am) * u : am > 0 ? am * (1 - g) : bm * g;
        }

        static float Ramp(float[]? v, int finger) => v == null ? 0f : v[FingerValues] * v[22 + finger];
    }

    /// <summary>What the finger track holds at a time, as the canonical joint turns.</summary>
    public void FingerPose(bool right, float time, Span<Quaternion> turns, Span<float> shares)
    {
        // FingerValues slots: the joints, spread, oppose and splays, without the weight or flags.
        Span<float> values = stackalloc float[FingerValues];
        Fingers(right, time, values, shares);
        if (!HasFingerSamples(right))
        {
            FingerTurns(right, values, turns);
            return;
        }
        InspectKey[] keys = right ? Grip : Off;
        Span(keys, time, out int i, out float u);
        var from = keys[i].FingerSample?.Turns;
        var to = keys[i + 1].FingerSample?.Turns;
        // Sampled turns slerp when both keys hold a sample, use the one present otherwise, and are
        // identity when neither does.
        for (int f = 0; f < 15; f++)
            turns[f] = from != null && to != null ? Quaternion.Slerp(from[f], to[f], u)
                : (from ?? to)?[f] ?? Quaternion.Identity;
    }

    /// <summary>Turns finger values into the canonical joint turns.</summary>
    public static void FingerTurns(bool right, ReadOnlySpan<float> fingers, Span<Quaternion> into)
    {
        // Passes joints 0 to 14, spread at 15, oppose at 16 and the splays at 17 to 20.
        var bend = ForgeVisual.FingerBend.ByJoints(fingers[..15], fingers[15], fingers[16], fingers.Slice(17, 4));
        ForgeVisual.ClipFingers.Turns(right, Quaternion.Identity, ref bend, into);
    }

    /// <summary>The gun's heading and roll at a time, in degrees.</summary>
    public void Intent(float time, out float turn, out float roll)
    {
        // The heading is the gun's forward (+Z) measured from +Z toward +X, and the roll is its up
        // (+Y) measured from +Y toward +X. Example: forward along +X gives a heading of 90.
        GunStill(time, Still, Vector3.Zero, Quaternion.Identity, out _, out var gunTurn);
        var along = Vector3.Transform(Vector3.UnitZ, gunTurn);
        var up = Vector3.Transform(Vector3.UnitY, gunTurn);
        turn = MathF.Atan2(along.X, along.Z) * 180f / MathF.PI;
        roll = MathF.Atan2(up.X, up.Y) * 180f / MathF.PI;
    }

    // A key at the game's hold with no offset.
    private static bool AtHold(in InspectKey k) => k.In == InspectIn.Hold && k.Pos == Vector3.Zero && k.Rot == Quaternion.Identity;

    // A part key at rest in its gun.
    private static bool AtRest(in InspectKey k) => k.In == InspectIn.Gun && k.Pos == Vector3.Zero && k.Rot == Quaternion.Identity;

    // A head key at the game's own view.
    private static bool AtView(in InspectKey k) => k.Pos == Vector3.Zero && k.Rot == Quaternion.Identity;

    /// <summary>
    /// Puts an x/y pair into a Vector3 with z 0.
    /// </summary>
    private static Vector3 XY(float[] xy) => new(xy[0], xy[1], 0f);

    /// <summary>
    /// Blurs the keyed elbows of each run of keys written in the same frame
    /// with a Gaussian of width <c>ElbowBlur</c>, leaving each run's ends as keyed.
    /// </summary>
    private static InspectKey[] BlurElbows(InspectKey[] keys)
    {
        // A run is consecutive keys in one frame that all carry an elbow. A run's first and last
        // keys keep their goals.
        Vector3?[] goals = keys.Select(k => k.Elbow).ToArray();
        for (int i = 0; i < keys.Length;)
        {
            int e = i + 1;
            while (e < keys.Length && keys[i].Elbow.HasValue && keys[e].Elbow.HasValue && Same(keys[i], keys[e])) e++;
            for (int k = i + 1; k < e - 1; k++)
            {
                // Each interior key averages the run's elbows within 3 × ElbowBlur, narrowed to
                // its distance from the nearer run end, with Gaussian weights of width ElbowBlur.
                // The key itself always weighs 1, so the divisor is never zero. Example: keys 0.02
                // s apart give a neighbour weight of exp(−0.125) ≈ 0.88.
                float radius = MathF.Min(3f * ElbowBlur,
                    MathF.Min(keys[k].Time - keys[i].Time, keys[e - 1].Time - keys[k].Time));
                Vector3 blur = Vector3.Zero;
                float weight = 0f;
                for (int j = i; j < e; j++)
                {
                    float gap = keys[j].Time - keys[k].Time;
                    if (MathF.Abs(gap) > radius) continue;
                    float w = MathF.Exp(-0.5f * gap * gap / (ElbowBlur * ElbowBlur));
                    blur += keys[j].Elbow!.Value * w;
                    weight += w;
                }
                goals[k] = blur / weight;
            }
            // The next run starts where this one stopped; a key without an elbow forms a run of
            // one.
            i = e;
        }
        return keys.Select((k, i) => k with { Elbow = goals[i] }).ToArray();
    }
}

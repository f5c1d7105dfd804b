/*
 * Holds one source's inspect data and answers which motions a gun may play and with what feel. Add
 * parses a JSON document into copies of every dictionary and checks them. Only after every check
 * passes does it clear and refill the fields, so an exception leaves the earlier contents in
 * place. Repeated calls merge, and later entries replace earlier ones with the same key. A table
 * built with an owner prefixes its plain motion ids with that owner and rejects fallback, default,
 * feel and sounds sections. Kind, For, Fallback and Default resolve a gun by gear number first and
 * by length second, expanding @kind ids through Expand, and Pick draws one motion from the
 * resulting pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ForgeSkin.Format;

/// <summary>
///     The inspect table of one source: its motions, the kinds that group
///     them, the pools by gear and by length, and the feel and the sounds of
///     each kind. A skin pack's table (one with an owner) adds only motions,
///     kinds and gear entries. A reading that fails leaves the table as it was.
/// </summary>
public sealed class InspectTable
{
    /// <summary>
    /// Motion by full id. In an owned table the id carries the owner prefix that Id in Add writes.
    /// </summary>
    private readonly Dictionary<string, InspectMotion> _motions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Kind name, without @ and without prefix, mapped to the ids it groups. Add checks that each
    /// id is a motion, so a kind never names another kind.
    /// </summary>
    private readonly Dictionary<string, string[]> _kinds =
        new(StringComparer.Ordinal);

    private readonly Dictionary<uint, string[]> _gear = [];
    /// <summary>
    /// Length rules that ByLength tries in array order. The first entry with the matching melee
    /// flag and length &lt;= upTo wins, so an earlier entry with a larger upTo hides later ones.
    /// </summary>
    private (float upTo, string[] motions, bool melee)[] _fallback =
        Array.Empty<(float, string[], bool)>();
    /// <summary>
    /// Ids of the default pool. Add requires every motion they expand to be FromHold.
    /// </summary>
    private string[] _default = [];
    private readonly Dictionary<string, InspectFeel> _feel =
        new(StringComparer.Ordinal);

    private readonly Dictionary<string, InspectSoundRole> _roles =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Cue name mapped to the roles it plays. For an unowned table, Add keeps each role's delay
    /// between 0 and 0.3 seconds.
    /// </summary>
    private readonly Dictionary<string, InspectCueRole[]> _cues =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Null for the plugin's own table. Otherwise it is the pack name that prefixes plain ids and
    /// puts Add under its narrower pack rules.
    /// </summary>
    private readonly string? _owner;

    public InspectTable(string? owner = null)
    {
        _owner = owner;
    }

    public IEnumerable<InspectMotion> Motions => _motions.Values;
    public IEnumerable<string> Kinds => _kinds.Keys;
    public IReadOnlyDictionary<string, InspectSoundRole> Roles => _roles;
    public IReadOnlyDictionary<string, InspectCueRole[]> CueRoles => _cues;

    /// <summary>
    ///     The kind of a gun: the first @kind of its gear entry, else the first
    ///     id of the fallback entry its length falls in; empty when there is none
    /// </summary>
    public string Kind(uint gear, float length, bool melee = false)
    {
        // A gear entry with no @kind id does not decide the kind, and the search falls through to
        // the length rules.
        if (_gear.TryGetValue(gear, out var byNumber))
        {
            var kind = byNumber.FirstOrDefault(i => i.StartsWith('@'));
            if (kind != null)
            {
                return kind[1..];
            }
        }

        // Fallback entries of an unowned table must start with @kind, so TrimStart yields the
        // kind: an entry ["@pistol", "m1"] gives pistol.
        var falls = ByLength(length, melee);
        return falls is { Length: > 0 } ? falls[0].TrimStart('@') : "";
    }
    /// <summary>
    /// Expands the default ids again on each read, through the same Expand that throws
    /// FormatException for an unresolved id.
    /// </summary>
    public IReadOnlyList<InspectMotion> Default =>
        _default.Length == 0 ? [] : Expand(_default, _motions, _kinds, "default");
    /// <summary>
    ///     The first kind the default pool names, or empty
    /// </summary>
    public string DefaultKind =>
        _default.FirstOrDefault(i => i.StartsWith('@'))?[1..] ?? "";

    /// <summary>
    /// Falls back to default(InspectFeel) when the default pool names no kind or that kind has no
    /// feel.
    /// </summary>
    public InspectFeel DefaultFeel =>
        _feel.TryGetValue(DefaultKind, out var feel) ? feel : default;

    /// <summary>
    /// With no matching entry, FirstOrDefault returns the default tuple, and its null motions
    /// becomes an empty array.
    /// </summary>
    private string[] ByLength(float length, bool melee) =>
        _fallback.FirstOrDefault(e => e.melee == melee && length <= e.upTo).motions ?? [];
    public InspectFeel Feel(uint gear, float length, bool melee = false) =>
        _feel.TryGetValue(Kind(gear, length, melee), out var feel) ? feel : default;
    /// <summary>
    /// Each distinct slow factor across all kinds: feels with slow 1, 1 and 1.5 yield 1 and 1.5.
    /// </summary>
    public IEnumerable<float> Slows => _feel.Values.Select(f => f.Slow).Distinct();
    /// <summary>
    /// Every section is built in a local copy seeded from the current fields and then checked. A
    /// FormatException, or a JSON parse or value-type error, is thrown before the commit at the
    /// end.
    /// </summary>
    public void Add(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Prefixes plain ids with the owner: owner camo and id spin give camo/spin. @kind ids, and
        // every id of an unowned table, pass unchanged.
        string Id(string id) =>
            _owner != null && !id.StartsWith('@') ? _owner + "/" + id : id;

        string[] Ids(JsonElement list) =>
            list.EnumerateArray().Select(v => Id(v.GetString() ?? "")).ToArray();

        var motions = new Dictionary<string, InspectMotion>(_motions, StringComparer.Ordinal);
        if (root.TryGetProperty("motions", out var list))
        {
            foreach (var m in list.EnumerateObject())
            {
                // Motion names may not start with @, because Expand reads a leading @ as a kind
                // reference.
                if (m.Name.StartsWith('@'))
                {
                    throw new FormatException($"inspect motion {m.Name}: an id does not start with @");
                }

                motions[Id(m.Name)] = InspectMotion.Read(Id(m.Name), m.Value);
            }
        }

        var kinds = new Dictionary<string, string[]>(_kinds, StringComparer.Ordinal);
        if (root.TryGetProperty("kinds", out var found))
        {
            foreach (var kind in found.EnumerateObject())
            {
                // Kind names stay unprefixed so that a pack kind with the gun's kind name can join
                // the gun's pool in For. Only the listed ids get the prefix.
                kinds[kind.Name] = Ids(kind.Value);
            }
        }

        if (_owner != null && (root.TryGetProperty("fallback", out _) || root.TryGetProperty("default", out _)))
        {
            throw new FormatException("inspect fallback: a skin pack adds to the guns that wear it and has no fallback or default");
        }

        // The local named fallback holds the default pool ids. It keeps the earlier ids when the
        // document has no default.
        var fallback = root.TryGetProperty("default", out var def) ? Ids(def) : _default;
        var gear = new Dictionary<uint, string[]>(_gear);
        if (root.TryGetProperty("gear", out var byGear))
        {
            foreach (var p in byGear.EnumerateObject())
            {
                // Gear keys are JSON property names, so they arrive as strings and must parse as
                // unsigned integers.
                gear[!uint.TryParse(p.Name, out var key)
                    ? throw new FormatException($"inspect gear {p.Name}: not a gear id")
                    : key] = Ids(p.Value);
            }
        }

        var lengths = _fallback;
        if (root.TryGetProperty("fallback", out var rule))
        {
            // A new fallback list replaces the old one whole instead of merging. upTo defaults to
            // positive infinity and melee to false.
            lengths = rule.EnumerateArray().Select(e => (
                e.TryGetProperty("upTo", out var up) ? up.GetSingle() : float.PositiveInfinity,
                Ids(e.GetProperty("motions")),
                e.TryGetProperty("melee", out var mel) && mel.GetBoolean())).ToArray();
            // The last entry of each pool catches every longer length, so it has no upTo
            var last = lengths.Where(e => !e.melee).Select(e => e.upTo)
                .DefaultIfEmpty(0f).Last();
            // With no melee entries, lastMelee is infinity and passes. With no non-melee entries,
            // last is 0 and the check throws, so a fallback list needs at least one non-melee
            // entry.
            var lastMelee = lengths.Where(e => e.melee).Select(e => e.upTo)
                .DefaultIfEmpty(float.PositiveInfinity).Last();
            if (!float.IsPositiveInfinity(last) || !float.IsPositiveInfinity(lastMelee))
            {
                throw new FormatException("inspect fallback: the last entry (and the last melee entry) has no upTo");
            }
        }

        // Kinds kept from earlier reads are checked again against the merged motions.
        foreach (var (by, ids) in kinds)
        {
            if (ids.Length == 0)
            {
                throw new FormatException($"inspect kind {by}: no motion");
            }

            // An @kind id is never a motion key, so a kind that names another kind fails here.
            var unknown = ids.FirstOrDefault(id => !motions.ContainsKey(id));
            if (unknown != null)
            {
                throw new FormatException($"inspect kind {by}: no motion {unknown}");
            }
        }

        // Expands every gear, fallback and default pool against the merged data. Expand throws on
        // an unknown kind, an unknown motion or an empty pool, so this loop checks all of them
        // before anything is committed.
        foreach (var (@where, ids) in gear.Select(e => ($"gear {e.Key}", e.Value))
                                          .Concat(lengths.Select((e, i) => ($"fallback {i}", e.motions)))
                                          .Concat(fallback.Length != 0
                                                      ? new[] { ("default", fallback) }
                                                      : Array.Empty<(string, string[])>()))
        {
            // Only the default pool adds the FromHold rule. For every other pool the predicate is
            // false, and the expansion serves only as a check.
            if (Expand(ids, motions, kinds, where).FirstOrDefault(m => where == "default" && !m.FromHold) is { } strange)
            {
                throw new FormatException($"inspect default: {strange.Id} is not from the hold (an item of any shape is turned from how the game holds it)");
            }
        }

        var feel = new Dictionary<string, InspectFeel>(_feel, StringComparer.Ordinal);
        var roles = new Dictionary<string, InspectSoundRole>(_roles, StringComparer.Ordinal);
        var cues = new Dictionary<string, InspectCueRole[]>(_cues, StringComparer.Ordinal);

        // The feel and the sounds share one file: one read leaves them together, and a
        // reading that stops anywhere leaves the tables as they were
        if (_owner != null && (root.TryGetProperty("feel", out _) || root.TryGetProperty("sounds", out _)))
        {
            throw new FormatException("inspect: a skin pack plays the feel and the sounds of the plugin's table and has none of its own");
        }

        if (root.TryGetProperty("feel", out var felt))
        {
            foreach (var kind in felt.EnumerateObject())
            {
                var value = kind.Value;
                // Reads one number and checks its range. The NaN fallback fails both comparisons,
                // so f, zeta and spin are required, while carry, wind and slow default to 1, 5 and
                // 1.
                float Value(string name, float lo, float hi, float fallback = float.NaN)
                {
                    var v = value.TryGetProperty(name, out var g) ? g.GetSingle() : fallback;
                    return v >= lo && v <= hi
                        ? v
                        : throw new FormatException($"inspect feel {kind.Name}: {name} is {lo}..{hi}");
                }

                var hit = value.TryGetProperty("hit", out var h)
                    ? h.EnumerateArray().Select(e => e.GetSingle()).ToArray()
                    : [0f, 0f];
                // A missing hit counts as [0, 0]. A given hit must hold exactly two numbers.
                if (hit.Length != 2 || hit[0] < 0 || hit[0] > 15 || hit[1] < 0 || hit[1] > .05f)
                {
                    throw new FormatException($"inspect feel {kind.Name}: hit is [degrees 0..15, metres 0..0.05]");
                }

                feel[kind.Name] = new InspectFeel(
                    Value("f", .3f, 10f),
                    Value("zeta", .1f, 1.5f),
                    Value("carry", 0f, 2f, 1f),
                    Value("wind", 0f, 12f, 5f),
                    hit[0],
                    hit[1],
                    Value("spin", 30f, 3000f),
                    Value("slow", .5f, 3f, 1f));
            }
        }

        // The sounds of the feel group: a role picks the events it plays, and a cue
        // names the roles it plays with their delays.
        if (root.TryGetProperty("sounds", out var sounds))
        {
            if (sounds.TryGetProperty("roles", out var byRole))
            {
                foreach (var role in byRole.EnumerateObject())
                {
                    var value = role.Value;
                    var names = value.TryGetProperty("match", out var ways)
                        ? ways.EnumerateArray().Select(e => e.GetString() ?? "").ToArray()
                        : [];
                    // Each match, with leading and trailing * removed, must be non-empty, hold no
                    // other *, and be lower case. So *fire and fire* pass, while fi*re, * and Fire
                    // fail.
                    if (names.Any(m => m.Trim('*').Length == 0 || m != m.ToLowerInvariant() || m.Trim('*').Contains('*')))
                    {
                        throw new FormatException($"inspect sound role {role.Name}: a match is a lower-case event name with * at its start or end");
                    }

                    // A string default is stored under the key *. An object gives one event per
                    // key, and a null value throws.
                    var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
                    if (value.TryGetProperty("default", out var byDefault))
                    {
                        if (byDefault.ValueKind == JsonValueKind.String)
                        {
                            defaults["*"] = byDefault.GetString()!;
                        }
                        else
                        {
                            foreach (var of in byDefault.EnumerateObject())
                            {
                                defaults[of.Name] = of.Value.GetString()
                                    ?? throw new FormatException($"inspect sound role {role.Name}: a default is an event name");
                            }
                        }
                    }

                    // zoom maps in to 1, out to -1 and absence to 0, and any other string throws.
                    var zoom = value.TryGetProperty("zoom", out var z)
                        ? z.GetString() switch
                        {
                            "in" => 1,
                            "out" => -1,
                            _ => throw new FormatException($"inspect sound role {role.Name}: zoom is in or out"),
                        }
                        : 0;

                    roles[role.Name] = new InspectSoundRole(names, defaults, zoom);
                }
            }

            if (sounds.TryGetProperty("cues", out var byCue))
            {
                foreach (var cue in byCue.EnumerateObject())
                {
                    // A cue entry is either a bare role name with no delay, or an object with role
                    // and an optional after in seconds.
                    cues[cue.Name] = cue.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String
                        ? new InspectCueRole(e.GetString(), 0)
                        : new InspectCueRole(e.GetProperty("role").GetString(), e.TryGetProperty("after", out var a) ? a.GetSingle() : 0f)).ToArray();
                }
            }
        }

        // These cross-checks run only for the unowned table. A pack's kinds and motions are not
        // checked here against feel or cues.
        if (_owner == null)
        {
            foreach (var (by, ids) in cues)
            {
                if (ids.Length == 0)
                {
                    throw new FormatException($"inspect cue {by}: plays no role");
                }

                foreach (var role in ids)
                {
                    // A role must exist in the merged roles. A delay of 0.3 passes and 0.31
                    // throws.
                    if (!roles.ContainsKey(role.Role) || role.After < 0 || role.After > .3f)
                    {
                        throw new FormatException($"inspect cue {by}: role {role.Role} is not in sounds.roles, or comes after more than 0.3 s");
                    }
                }
            }

            foreach (var motion in motions.Values)
            {
                // motion.Cues(1f) yields pairs whose second item is a cue name. When every cue is
                // known, FirstOrDefault gives the default pair, whose null second item fails the
                // pattern.
                if (motion.Cues(1f).FirstOrDefault(c => !cues.ContainsKey(c.Item2)).Item2 is { } cue)
                {
                    throw new FormatException($"inspect motion {motion.Id}: cue {cue} is not in sounds.cues");
                }
            }

            // Every kind, including ones from earlier reads, needs a feel, so Feel and DefaultFeel
            // find a value for any kind a pool names first.
            foreach (var kind in kinds.Keys)
            {
                if (!feel.ContainsKey(kind))
                {
                    throw new FormatException($"inspect kind {kind}: no feel");
                }
            }

            // Kind depends on this rule, because it reads the first id of a fallback entry as the
            // kind.
            if (lengths.Any(e => e.motions.Length == 0 || !e.motions[0].StartsWith('@')))
            {
                throw new FormatException("inspect fallback: each entry names its kind (@kind) first");
            }
        }

        // The dictionary fields are readonly, so each is cleared and refilled from its checked
        // copy. No step from here on throws.
        _feel.Clear();
        foreach (var (kind, value) in feel)
        {
            _feel[kind] = value;
        }

        _roles.Clear();
        foreach (var (name, role) in roles)
        {
            _roles[name] = role;
        }

        _cues.Clear();
        foreach (var (name, roleList) in cues)
        {
            _cues[name] = roleList;
        }

        _motions.Clear();
        foreach (var (id, motion) in motions)
        {
            _motions[id] = motion;
        }

        _kinds.Clear();
        foreach (var (kind, ids) in kinds)
        {
            _kinds[kind] = ids;
        }

        _gear.Clear();
        foreach (var (number, ids) in gear)
        {
            _gear[number] = ids;
        }

        // The array fields are swapped whole.
        _fallback = lengths;
        _default = fallback;
    }

    private static InspectMotion[] Expand(
        string[] ids,
        Dictionary<string, InspectMotion> motions,
        Dictionary<string, string[]> kinds,
        string @where)
    {
        var pool = new List<InspectMotion>();
        foreach (var id in ids)
        {
            var names = id.StartsWith('@')
                ? kinds.TryGetValue(id[1..], out var of)
                    ? of
                    : throw new FormatException($"inspect {@where}: no kind {id[1..]}")
                : [id];
            foreach (var name in names)
            {
                var motion = motions.TryGetValue(name, out var found)
                    ? found
                    : throw new FormatException($"inspect {@where}: no motion {name}");
                if (!pool.Contains(motion))
                {
                    pool.Add(motion);
                }
            }
        }

        return pool.Count <= 0 ? throw new FormatException($"inspect {@where}: no motion") : pool.ToArray();
    }

    /// <summary>
    ///     The gun's pool, and whether it came from the fallback rather than
    ///     a gear entry. The pools of the packs that wear the gun join it,
    ///     each motion once
    /// </summary>
    public IReadOnlyList<InspectMotion> For(
        uint gear,
        float length,
        out bool fallback,
        IEnumerable<InspectTable>? packs = null,
        bool melee = false)
    {
        // fallback is true exactly when the gear number has no entry, even if the length rules
        // then find nothing.
        fallback = !_gear.TryGetValue(gear, out var ids);
        ids ??= ByLength(length, melee);
        // The list is empty only when there is no gear entry and no length rule applies. Add's
        // Expand check rejects empty gear pools.
        if (ids!.Length == 0)
        {
            return [];
        }

        var chosen = Expand(ids, _motions, _kinds, fallback ? "fallback" : "gear " + gear);
        if (packs == null)
        {
            return chosen;
        }

        // A pack's pool for the gun joins the gun's own, whether the gun has
        // a gear entry or falls back
        var pool = chosen.ToList();
        foreach (var pack in packs)
        {
            // The gun's own ids with the @ of a kind the pack also names are
            // the pools to add
            var of = ids.Where(id => id.StartsWith('@')
                                     && pack._kinds.ContainsKey(id[1..])).ToList();
            // The pack's own gear entry for this number also joins, already written in the pack's
            // prefixed ids.
            if (pack._gear.TryGetValue(gear, out var frame))
            {
                of.AddRange(frame);
            }

            if (of.Count <= 0)
            {
                continue;
            }

            // Resolved against the pack's motions and kinds, not this table's, and new motions go
            // after the gun's own. Gun ids [@rifle] and a camo pack with kind rifle = [camo/a] add
            // camo/a.
            foreach (var motion in Expand(of.ToArray(), pack._motions, pack._kinds, $"pack {pack._owner}"))
            {
                if (!pool.Contains(motion))
                {
                    pool.Add(motion);
                }
            }
        }

        return pool;
    }

    /// <summary>
    ///     The pool by length alone, whatever the gun; empty when no fallback
    ///     entry covers the length
    /// </summary>
    public IReadOnlyList<InspectMotion> Fallback(float length, bool melee = false)
    {
        var ids = ByLength(length, melee);
        return ids is { Length: > 0 }
            ? Expand(ids, _motions, _kinds, "fallback")
            : [];
    }

    /// <summary>
    ///     One motion of the pool, uniformly among the ones not last played;
    ///     the pool's only one when there is no other
    /// </summary>
    public static InspectMotion Pick(
        IReadOnlyList<InspectMotion> pool,
        uint last,
        Random random)
    {
        // Counts the motions other than the last one played. The pool must hold at least one
        // motion, because pool[0] is read when no candidate is left.
        var candidates = pool.Count(m => m.Number != last);
        if (candidates == 0)
        {
            // Every motion has the last number, so repeating is the only choice.
            return pool[0];
        }

        // Draws an index among the candidates, then walks the pool skipping the last one. With
        // numbers [3, 5, 7], last 5 and pick 1, motion 3 uses up the count, 5 is skipped and 7 is
        // returned.
        var pick = random.Next(candidates);
        foreach (var motion in pool)
        {
            if (motion.Number == last)
            {
                continue;
            }

            if (pick-- == 0)
            {
                return motion;
            }
        }

        return pool[0];
    }
}

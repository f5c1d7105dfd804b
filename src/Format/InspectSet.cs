using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ForgeCore;

namespace ForgeSkin.Format;

/// <summary>An inspect set: motions by id and by number, each read from its source when first asked for, checked against the table's gun kinds, looks, pace and sound cues, and filtered by a player's settings.</summary>
public sealed class InspectSet
{
    private readonly Dictionary<string, Entry> _clips = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, Entry> _numbers = [];
    /// <summary>The gun kind of each gear, from the table.</summary>
    private readonly Dictionary<uint, string> _kinds = [];
    private readonly Dictionary<string, InspectSoundRole> _roles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, InspectCueRole[]> _cues = new(StringComparer.Ordinal);
    /// <summary><c>looks</c>: the look clip for each kind, or under <c>default</c> for a gun of no kind.</summary>
    private readonly Dictionary<string, string> _looks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _disabled = new(StringComparer.Ordinal);
    /// <summary>Playback multipliers by gun kind, from the table or a player's settings.</summary>
    private readonly Dictionary<string, float> _pace = new(StringComparer.Ordinal);

    /// <summary>A motion, its source read when first asked for.</summary>
    private sealed class Entry
    {
        /// <summary>The motion's library key.</summary>
        public readonly string Id;
        public readonly uint Number;
        public readonly string[] Kinds;
        public readonly uint[] Gears;
        /// <summary>
        /// A null source marks a clip stored at once. Equip never drops such a clip.
        /// </summary>
        public readonly Func<string>? Source;
        public InspectClip? Clip;
        /// <summary>
        /// Once set, this is never cleared, so the source is not called again.
        /// </summary>
        public bool Failed;

        public Entry(string id, string[] kinds, uint[] gears, Func<string>? source)
        {
            Id = id;
            // The number is derived from the id, so renaming a motion changes the number that Pick
            // compares against last.
            Number = Fnv.Hash32(id);
            Kinds = kinds;
            Gears = gears;
            Source = source;
        }
    }

    /// <summary>The kind every gun is of, besides its own.</summary>
    public const string Item = "item";

    /// <summary>The motions read so far.</summary>
    public IEnumerable<InspectClip> Clips => _clips.Values.Where(e => e.Clip is not null).Select(e => e.Clip!);
    /// <summary>How to say, to the skin's maker, that one of them cannot play.</summary>
    public Action<string>? Failed { get; set; }
    /// <summary>How many motions have been read from their source.</summary>
    public int Reads { get; private set; }
    /// <summary>Whether a motion is in the set, without reading it.</summary>
    public bool Has(string id) => _clips.ContainsKey(id);

    /// <summary>The sound roles, by name.</summary>
    public IReadOnlyDictionary<string, InspectSoundRole> Roles => _roles;
    /// <summary>Which roles each cue event sounds over, at the delay given it, in the order written.</summary>
    public IReadOnlyDictionary<string, InspectCueRole[]> CueRoles => _cues;

    /// <summary>The look for a gun's kind, or the default look when no kind is given, as its per-gear variant where the set has one. None when there is no look or it is disabled.</summary>
    public InspectClip? Look(uint gear, string? kind)
    {
        if (!_looks.TryGetValue(kind ?? "default", out var generic)) return null;
        // A per-gear variant is named with the gear appended: look "spin" on gear 7 uses "spin-7"
        // when the set has that id. Gear 0 never gets a variant. The disabled check is made on the
        // chosen id, so disabling "spin" leaves "spin-7" playable.
        var own = gear is not 0 && _clips.ContainsKey($"{generic}-{gear}") ? $"{generic}-{gear}" : generic;
        return _disabled.Contains(own) ? null : Find(own);
    }

    /// <summary>The playback multiplier for a gun kind; 1 for a kind that has none.</summary>
    public float Pace(string kind) => _pace.GetValueOrDefault(kind, 1);

    /// <summary>Apply a player's settings: <c>disabled</c>, an array of motion ids that are never played, and <c>pace</c>, an object mapping a gun's kind to its playback multiplier (<c>2</c> is twice as fast). Returns what was applied.</summary>
    public string Override(string json)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException ex) { throw new FormatException("not JSON: " + ex.Message); }
        using (document)
        {
            var root = document.RootElement;
            // Unknown keys are rejected before anything is applied. After that, entries are stored
            // as they are read, so a bad pace entry throws after the disabled ids and earlier pace
            // entries are already stored.
            if (root.ValueKind is not JsonValueKind.Object || root.EnumerateObject().Any(p => p.Name is not ("disabled" or "pace")))
                throw new FormatException("it is an object of \"disabled\" and \"pace\"");
            var did = new List<string>();
            if (root.TryGetProperty("disabled", out var disabled))
            {
                if (disabled.ValueKind is not JsonValueKind.Array) throw new FormatException("disabled is a list of motion ids");
                foreach (var entry in disabled.EnumerateArray())
                {
                    // A JSON null is rejected here. Ids are not checked against the set, so an id
                    // the set lacks is still stored.
                    _disabled.Add(entry.GetString() ?? throw new FormatException("disabled is a list of motion ids"));
                    did.Add("disabled " + entry.GetString());
                }
            }
            if (root.TryGetProperty("pace", out var pace)) did.AddRange(ReadPace(pace));
            return string.Join(", ", did);
        }
    }

    /// <summary>A pace object of kinds to playback multipliers: each kind must be the item's or one the table knows, and each speed positive with a finite playback clock. Each is stored as it is read.</summary>
    private List<string> ReadPace(JsonElement pace)
    {
        var did = new List<string>();
        if (pace.ValueKind is not JsonValueKind.Object) throw new FormatException("pace is an object of kinds");
        foreach (var entry in pace.EnumerateObject())
        {
            // Kinds are taken from the table's values. Until ReadTable has run, only the item kind
            // passes.
            if (entry.Name != Item && !_kinds.ContainsValue(entry.Name))
                throw new FormatException($"pace: no gun is of kind {entry.Name}");
            // The reciprocal check rejects speeds too small to invert. For example, 1e-39 is
            // positive and finite, but 1/1e-39 is above the float maximum of about 3.4e38 and
            // becomes infinity.
            if (entry.Value.ValueKind is not JsonValueKind.Number || !entry.Value.TryGetSingle(out var speed) || speed <= 0 || !float.IsFinite(speed) || !float.IsFinite(1 / speed))
                throw new FormatException($"pace.{entry.Name} must be a positive speed with a representable playback clock");
            // Player pace and table pace share this dictionary, so a later entry for the same kind
            // replaces the earlier one.
            _pace[entry.Name] = entry.Value.GetSingle();
            did.Add(FormattableString.Invariant($"pace {entry.Name} {entry.Value.GetSingle():0.##}"));
        }
        return did;
    }

    /// <summary>One motion by id, read when first asked for.</summary>
    public InspectClip? Find(string id)
    {
        if (!_clips.TryGetValue(id, out var e)) return null;
        return Read(e);
    }

    /// <summary>By number, where the name would not do.</summary>
    public InspectClip? Find(uint number)
    {
        if (!_numbers.TryGetValue(number, out var e)) return null;
        return Read(e);
    }

    private InspectClip? Read(Entry e)
    {
        // An entry is read at most once per load. Entries from Add have no source and always keep
        // their clip, and a failed entry returns null here without calling its source again, even
        // after Equip drops other clips.
        if (e.Clip is not null || e.Source is null || e.Failed) return e.Clip!;
        try
        {
            e.Clip = Check(e.Id, InspectClip.Parse(e.Id, e.Source()));
            // Counts successful reads only. A clip dropped by Equip and read again counts a second
            // time.
            Reads++;
        }
        catch (FormatException ex)
        {
            // A motion that cannot be read is a motion that is not played.
            e.Failed = true;
            Failed?.Invoke($"{ex.Message}; that motion is not played");
        }
        return e.Clip;
    }

    /// <summary>Drop the read clips of source-backed motions that this gun does not hold, so they are read again when next asked for.</summary>
    public void Equip(uint gear, string? kind)
    {
        // Load reads every held clip before the loop, so the held clips stay loaded while the
        // others are dropped.
        var held = Load(gear, kind);
        foreach (var e in _clips.Values)
            if (e.Source is not null && !held.Contains(e.Id)) e.Clip = null;
    }

    /// <summary>The ids a gun holds: its pool when it has a kind, and the default look.</summary>
    public HashSet<string> Load(uint gear, string? kind)
    {
        var held = new HashSet<string>(StringComparer.Ordinal);
        if (kind is not null) foreach (var clip in For(gear, kind)) held.Add(clip.Id);
        // The default look takes no gear variant and is held for every gun, including one of no
        // kind.
        var look = Look(0, null);
        if (look is not null) held.Add(look.Id);
        return held;
    }

    /// <summary>The kind the table gives a gear, or null for a gear it does not name.</summary>
    public string? Kind(uint gear) => _kinds.GetValueOrDefault(gear);

    /// <summary>Every motion this gun can show, in id order: its look, and every motion aimed at its gear, its kind or, for a kind the table lists, the item kind, other than the kind's generic look. Disabled motions and those that cannot be read are left out.</summary>
    public List<InspectClip> For(uint gear, string? kind)
    {
        var look = Look(gear, kind);
        var generic = _looks.GetValueOrDefault(kind ?? "default");
        // The chosen look, which may be a per-gear variant, is kept. The kind's generic look is
        // left out unless it is the chosen one. Sorting by ordinal id keeps the pool order fixed,
        // and Read may fetch sources here; entries that fail come back null and are dropped by
        // OfType.
        return _clips.Values
            .Where(e => !_disabled.Contains(e.Id) && (e.Id == look?.Id || (e.Id != generic && (Array.IndexOf(e.Gears, gear) >= 0 || Array.IndexOf(e.Kinds, kind) >= 0 || (Array.IndexOf(e.Kinds, Item) >= 0 && _kinds.ContainsValue(kind!))))))
            .OrderBy(e => e.Id, StringComparer.Ordinal)
            .Select(Read)
            .OfType<InspectClip>()
            .ToList();
    }

    /// <summary>The set's table (<c>Core/inspect-table.json</c>): the gun kinds by gear, the looks, the pace, and the sound roles and cues. Read before any motion, so clips can be checked against it.</summary>
    public void ReadTable(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A gear listed twice throws, even when both listings are under the same kind.
        foreach (var kind in root.GetProperty("kinds").EnumerateObject())
            foreach (var gear in kind.Value.EnumerateArray())
                if (!_kinds.TryAdd(gear.GetUInt32(), kind.Name))
                    throw new FormatException($"inspect table: gear {gear.GetUInt32()} is of two kinds");
        if (root.TryGetProperty("looks", out var looks))
            foreach (var look in looks.EnumerateObject())
            {
                if (!new[] { Item, "default" }.Contains(look.Name) && !_kinds.ContainsValue(look.Name))
                    throw new FormatException($"inspect looks: no item is of kind {look.Name}");
                _looks.Add(look.Name, look.Value.GetString() is { Length: > 0 } name ? name : throw new FormatException($"inspect looks: {look.Name} names a clip"));
            }
        // Pace is validated against kinds, so it must be read after them.
        if (root.TryGetProperty("pace", out var pace)) ReadPace(pace);
        var sounds = root.GetProperty("sounds");
        foreach (var role in sounds.GetProperty("roles").EnumerateObject())
        {
            var match = role.Value.TryGetProperty("match", out var m) ? m.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : Array.Empty<string>();
            // Accepted matches are "spin", "*spin" and "spin*". Rejected ones are "*", "sp*in" and
            // "Spin".
            if (match.Any(m => m.Trim('*').Length is 0 || m != m.ToLowerInvariant() || m.Trim('*').Contains('*')))
                throw new FormatException($"inspect sound role {role.Name}: a match is a lower-case event name with * at its start or end");
            var fallback = new Dictionary<string, string>(StringComparer.Ordinal);
            if (role.Value.TryGetProperty("default", out var bank))
            {
                // A single string default is stored under "*".
                if (bank.ValueKind is JsonValueKind.String) fallback["*"] = bank.GetString()!;
                else foreach (var e in bank.EnumerateObject())
                        fallback[e.Name] = e.Value.GetString() ?? throw new FormatException($"inspect sound role {role.Name}: a default is an event name");
            }
            // A missing zoom means 0.
            var zoom = role.Value.TryGetProperty("zoom", out var z) ? z.GetString() switch { "in" => 1, "out" => -1, _ => throw new FormatException($"inspect sound role {role.Name}: zoom is in or out") } : 0;
            _roles[role.Name] = new InspectSoundRole(match, fallback, zoom);
        }
        // Cues are read after roles so that each step's role can be looked up. A step written as a
        // plain string has a delay of 0, and an empty step list is rejected.
        foreach (var cue in sounds.GetProperty("cues").EnumerateObject())
        {
            var steps = _cues[cue.Name] = cue.Value.EnumerateArray().Select(e => e.ValueKind is not JsonValueKind.String
                    ? new InspectCueRole(e.GetProperty("role").GetString()!, e.TryGetProperty("after", out var d) ? d.GetSingle() : 0)
                    : new InspectCueRole(e.GetString()!, 0))
                .ToArray();
            if (steps.Length is 0 || steps.Any(r => !_roles.ContainsKey(r.Role) || r.After < 0 || !float.IsFinite(r.After)))
                throw new FormatException($"inspect cue {cue.Name}: each role needs a finite, nonnegative delay");
        }
    }

    /// <summary>The kinds and gears a motion's file leads with, read from its head without parsing the rest of the file.</summary>
    private static (string[] Kinds, uint[] Gears) ReadHead(string id, string head)
    {
        var kinds = new List<string>();
        var gears = new List<uint>();
        // The final-block flag is false because head may be only a prefix of the file. A token cut
        // off at its end makes Read return false instead of throwing, which lets the loop end and
        // reach the error below.
        var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(head), false, default);
        try
        {
            if (!(reader.Read() && reader.TokenType is JsonTokenType.StartObject)) throw new FormatException("the file is an object");
            while (reader.Read())
            {
                if (reader.TokenType is not JsonTokenType.PropertyName) throw new FormatException("a key is expected");
                var key = reader.GetString();
                // The first key other than kinds or gear ends the head. Either key may be missing,
                // may come in either order, and a repeated key adds to its list. Because of this,
                // head must reach past both keys into the next one; if it ends first, the throw at
                // the end of this method applies.
                if (key is not ("kinds" or "gear")) return (kinds.ToArray(), gears.ToArray());
                if (!(reader.Read() && reader.TokenType is JsonTokenType.StartArray)) throw new FormatException($"{key} is a list");
                while (reader.Read() && reader.TokenType is not JsonTokenType.EndArray)
                    if (key is "kinds") kinds.Add(reader.GetString()!);
                    else gears.Add(reader.GetUInt32());
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { throw new FormatException($"inspect motion {id}: {ex.Message}"); }
        throw new FormatException($"inspect motion {id}: \"kinds\" and \"gear\" lead the file, before every other key");
    }

    /// <summary>Check then store a motion read at once, under the id given.</summary>
    public InspectClip Add(string id, string json)
    {
        var clip = Check(id, InspectClip.Parse(id, json));
        // Re-adding an id replaces its entry. Check has already rejected a number held by a
        // different id.
        return (_numbers[clip.Number] = _clips[id] = new Entry(id, clip.Kinds, clip.Gears, null) { Clip = clip }).Clip!;
    }

    /// <summary>Store a motion whose clip is read when first asked for, checking the kinds its head names and its number against the set.</summary>
    public void AddLazy(string id, string head, Func<string> source)
    {
        var (kinds, gears) = ReadHead(id, head);
        if (kinds.FirstOrDefault(k => k != Item && !_kinds.ContainsValue(k)) is { } unknown)
            throw new FormatException($"inspect motion {id}: no gun is of kind {unknown} (Core/inspect-table.json)");
        var entry = new Entry(id, kinds, gears, source);
        // Numbers are 32-bit hashes of ids, so two different ids can share one; that case is
        // rejected here.
        if (_numbers.TryGetValue(entry.Number, out var other) && other.Id != id) throw new FormatException($"inspect motion {id}: its number is {other.Id}'s; rename one");
        _numbers[entry.Number] = _clips[id] = entry;
    }

    /// <summary>Checks one clip against the table the set has read: each kind it names is the item's or the table's own, each cued event is in the table, and its number is no other motion's.</summary>
    private InspectClip Check(string id, InspectClip clip)
    {
        if (clip.Kinds.FirstOrDefault(k => k != Item && !_kinds.ContainsValue(k)) is { } unknown)
            throw new FormatException($"inspect motion {id}: no gun is of kind {unknown} (Core/inspect-table.json)");
        if (clip.Cues.FirstOrDefault(c => !_cues.ContainsKey(c.Cue)).Cue is { } unknownEvent)
            throw new FormatException($"inspect motion {id}: cue {unknownEvent} is not in the table's sounds.cues");
        // When a lazy entry is read, its own id is already stored under this number, so the
        // other.Id comparison stops it from colliding with itself.
        if (_numbers.TryGetValue(clip.Number, out var other) && other.Id != id) throw new FormatException($"inspect motion {id}: its number is {other.Id}'s; rename one");
        return clip;
    }

    /// <summary>Pick a clip from the pool at random, never the last one unless the pool holds no other.</summary>
    public static InspectClip Pick(IReadOnlyList<InspectClip> pool, uint last, Random random)
    {
        // For example, with pool A, B, C and last equal to B's number, the pick is made from A and
        // C. A pool of one clip returns that clip again. The pool must not be empty, because
        // pool[0] is used.
        var others = pool.Where(c => c.Number != last).ToList();
        return others.Count is 0 ? pool[0] : others[random.Next(others.Count)];
    }
}

/// <summary>A sound role: the event names it matches, its default events, and its zoom: 1 in, -1 out, 0 none.</summary>
public sealed record InspectSoundRole(string[] Match, IReadOnlyDictionary<string, string> Default, int Zoom);

/// <summary>One step a cue's sound uses: a role held by name, and how long after its cue.</summary>
public readonly record struct InspectCueRole(string Role, float After);
